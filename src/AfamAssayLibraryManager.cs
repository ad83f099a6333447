/*
 * Loads assay library files (.aal) and keeps them in memory. Built-in libraries are read-only and
 * come from the executing assembly's folder: two named files are loaded lazily through properties,
 * and LoadAllBuiltInLibrary reads every .aal file in a folder into a dictionary keyed by full
 * path. The default user library sits under AfamCaseManager.LocalFileLocation and is created empty
 * if missing. Other user libraries go into a second dictionary keyed by the full path
 * Path\FileName.aal. Most operations first call FileInUse and return false or null instead of
 * throwing, and most load or store a library and then close it; CreateLibrary and OpenLibrary
 * return it still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.IO;
using System.Reflection;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamAssayLibraryManager : IAfamAssayLibraryManager
    {
        /// <summary>
        /// Passed to every AfamAssayLibrary built here.
        /// </summary>
        AfamCaseManager _manager;
        AfamAssayLibrary _builtInLibrary;
        AfamAssayLibrary _userLibrary;
        /// <summary>
        /// Cache for the second named built-in file, filled by BuiltInLibOGJ2013.
        /// </summary>
        AfamAssayLibrary _builtInLibOGJ2013;
        /// <summary>
        /// Keyed by the full path that Directory.GetFiles returns, and filled only by the
        /// LoadAllBuiltInLibrary overloads.
        /// </summary>
        Dictionary<string, AfamAssayLibrary> _builtInLibDic;
        /// <summary>
        /// Keyed by the full path Path + "\\" + FileName + ".aal". SetUserLibraryPrivilege and
        /// GetUserLibraryPrivilege expect that same full path as LibraryName.
        /// </summary>
        Dictionary<string, AfamAssayLibrary> _userLibraries;

        /// <summary>
        /// Constructor
        /// </summary>
        public AfamAssayLibraryManager(AfamCaseManager manager)
        {
            _manager = manager;
            _builtInLibrary = null;
            _userLibrary = null;
            _builtInLibOGJ2013 = null;
            _builtInLibDic = new Dictionary<string, AfamAssayLibrary>();
            _userLibraries = new Dictionary<string, AfamAssayLibrary>();
        }

        /// <summary>
        /// BuiltInLibrary
        /// </summary>
        public IAfamAssayLibrary BuiltInLibrary
        {
            get
            {
                // Loaded once, on first access, from SystemAssayLibrary.aal beside the executing
                // assembly. The file is opened for reading, the library is flagged read-only by
                // the third constructor argument, and it is closed after Load; later calls return
                // the cached object.
                if (_builtInLibrary == null)
                {
                    AfamRandomFile file = new AfamRandomFile();
                    string fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "SystemAssayLibrary.aal";
                    file.Open(fileName, FileMode.Open, FileAccess.Read);
                    _builtInLibrary = new AfamAssayLibrary(_manager, file, true);
                    _builtInLibrary.Load();
                    _builtInLibrary.Close();
                }
                return _builtInLibrary;
            }
        }
        /// <summary>
        /// BuiltInLibrary for OGJ2013
        /// </summary>
        public IAfamAssayLibrary BuiltInLibOGJ2013
        {
            get
            {
                // Same load-once pattern as BuiltInLibrary, using the second built-in file in the
                // assembly folder.
                if (_builtInLibOGJ2013 == null)
                {
                    AfamRandomFile file = new AfamRandomFile();
                    string fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "AspenAssayLibrary.aal";
                    file.Open(fileName, FileMode.Open, FileAccess.Read);
                    _builtInLibOGJ2013 = new AfamAssayLibrary(_manager, file, true);
                    _builtInLibOGJ2013.Load();
                    _builtInLibOGJ2013.Close();
                }
                return _builtInLibOGJ2013;
            }
        }

        /// <summary>
        /// UserLibrary
        /// </summary>
        public IAfamAssayLibrary UserLibrary
        {
            get
            {
                if (_userLibrary == null)
                {
                    AfamRandomFile file = new AfamRandomFile();
                    string fileName = AfamCaseManager.LocalFileLocation + "\\" + "UserAssayLibrary.aal";
                    // Returns null, not an exception, when another process holds the file or it
                    // fails to load. Callers must handle null on this path.
                    if (FileInUse(fileName))
                    {
                        return null;
                    }
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            file.Open(fileName, FileMode.Open, FileAccess.Read);
                            _userLibrary = new AfamAssayLibrary(_manager, file, false);
                            _userLibrary.Load();
                        }
                        catch (Exception ex)
                        {
                            // The user's file is kept: a failure to open or load it gives null, as
                            // a file in use does, rather than an empty library written over it.
                            file.Close(false);
                            _userLibrary = null;
                            return null;
                        }
                    }
                    else
                    {
                        // No user file yet, so one is created, and an empty library is pointed at
                        // it with LastFileName, marked dirty and stored.
                        file.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
                        _userLibrary = new AfamAssayLibrary(_manager, file, false);
                        _userLibrary.LastFileName = fileName;
                        _userLibrary.SetDirty();
                        _userLibrary.Store();
                    }
                    // Reached on both the load path and the create path. After this the cached
                    // object is returned on every call, and the disk is not read again.
                    _userLibrary.Close();
                }
                return _userLibrary;
            }
        }

        /// <summary>
        /// UserLibraries
        /// </summary>
        public Dictionary<string, IAfamAssayLibrary> UserLibraries
        {
            get
            {
                // A new dictionary is built on each call, so callers who add or remove entries do
                // not change _userLibraries; the library objects themselves are shared.
                Dictionary<string, IAfamAssayLibrary> userLibs = new Dictionary<string, IAfamAssayLibrary>();
                if (_userLibraries != null && _userLibraries.Count() > 0)
                {
                    for (int i = 0; i < _userLibraries.Count(); i++)
                    {
                        AfamAssayLibrary l = _userLibraries.ElementAt(i).Value;
                        userLibs.Add(_userLibraries.ElementAt(i).Key, l);
                    }
                }
                return userLibs;
            }
        }

        /// <summary>
        /// ResetUserLibrary.
        /// </summary>
        public Boolean ResetUserLibrary()
        {
            // Same open-or-create logic as UserLibrary, but it always reloads from disk even if
            // a copy is already cached. It returns false when the file is in use or fails to load.
            AfamRandomFile file = new AfamRandomFile();
            string fileName = AfamCaseManager.LocalFileLocation + "\\" + "UserAssayLibrary.aal";
            if (FileInUse(fileName))
            {
                return false;
            }
            if (File.Exists(fileName))
            {
                try
                {
                    file.Open(fileName, FileMode.Open, FileAccess.Read);
                    _userLibrary = new AfamAssayLibrary(_manager, file, false);
                    _userLibrary.Load();
                }
                catch (Exception ex)
                {
                    file.Close(false);
                    _userLibrary = null;
                    return false;
                }
            }
            else
            {
                file.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
                _userLibrary = new AfamAssayLibrary(_manager, file, false);
                _userLibrary.LastFileName = fileName;
                _userLibrary.SetDirty();
                _userLibrary.Store();
            }
            _userLibrary.Close();
            return true;
        }
        /// <summary>
        /// LoadUserLibraryReadOnly.
        /// </summary>
        public Boolean LoadUserLibraryReadOnly(string Path, string FileName)
        {
            // The only difference from LoadUserLibrary is the true passed as the library's
            // read-only flag.
            return LoadUserLibrary(Path, FileName, true);
        }

        /// <summary>
        /// LoadUserLibrary.
        /// </summary>
        public Boolean LoadUserLibrary(string Path, string FileName)
        {
            return LoadUserLibrary(Path, FileName, false);
        }

        /// <summary>
        /// LoadUserLibrary.
        /// </summary>
        public Boolean LoadUserLibrary(string Path, string FileName, bool isReadOnly)
        {
            AfamRandomFile file = new AfamRandomFile();
            // FileName is given without its extension. For example, Path "C:\Libs" and FileName
            // "Crudes" give "C:\Libs\Crudes.aal", which is both the file that is opened and the
            // dictionary key.
            string fileName = Path + "\\" + FileName + ".aal";
            if (FileInUse(fileName))
            {
                return false;
            }
            if (File.Exists(fileName))
            {
                try
                {
                    AfamAssayLibrary _newlibrary = new AfamAssayLibrary(_manager, file, isReadOnly);
                    FileInfo fi = new FileInfo(fileName);
                    // A zero-length file is never opened or loaded, yet its empty library object
                    // is still registered below.
                    if (fi.Length > 0)
                    {
                        file.Open(fileName, FileMode.Open, FileAccess.Read);
                        _newlibrary.Load();
                        _newlibrary.LastFileName = fileName;
                        _newlibrary.Close();
                    }
                    // If the path is already registered, the first object stays in the dictionary,
                    // this newly loaded one is dropped, and the method still returns true.
                    if (!_userLibraries.Keys.Contains(fileName))
                    {
                        _userLibraries.Add(fileName, _newlibrary);
                    }

                }
                catch
                {
                    // Any exception while building, opening or loading is reported only as false.
                    return false;
                }
            }
            else
            {
                // A missing file gives false; only CreateUserLibrary creates a new file.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Remove from user library.
        /// </summary>
        public Boolean RemoveUserLibrary(string Path, string FileName)
        {
            // Only the in-memory entry is removed and the file on disk is left alone. The method
            // returns false if the file is in use or missing, even when an entry for it is
            // registered.
            string fileName = Path + "\\" + FileName + ".aal";
            if (FileInUse(fileName))
            {
                return false;
            }
            if (File.Exists(fileName))
            {
                try
                {
                    if (_userLibraries.Keys.Contains(fileName))
                    {
                        _userLibraries.Remove(fileName);
                    }

                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// CreateUserLibrary.
        /// </summary>
        public Boolean CreateUserLibrary(string Path, string FileName)
        {
            AfamRandomFile file = new AfamRandomFile();
            string fileName = Path + "\\" + FileName + ".aal";
            if (FileInUse(fileName))
            {
                return false;
            }
            // Unlike CreateLibrary, which deletes an existing file, this refuses an existing path
            // and returns false.
            if (File.Exists(fileName))
            {
                return false;
            }

            file.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
            AfamAssayLibrary _newlibrary = new AfamAssayLibrary(_manager, file, false);
            _newlibrary.LastFileName = fileName;
            _newlibrary.SetDirty();
            _newlibrary.Store();
            // The new library is stored, registered under its full path and then closed, so the
            // cached entry does not hold the file open.
            if (!_userLibraries.Keys.Contains(fileName))
            {
                _userLibraries.Add(fileName, _newlibrary);
            }
            _newlibrary.Close();

            return true;
        }
        /// <summary>
        /// SetUserLibraryPrivilege.
        /// </summary>
        public Boolean SetUserLibraryPrivilege(string LibraryName, string xmlPrivilege)
        {
            // Each failed lookup returns false before any file is touched.
            if (_userLibraries == null)
            {
                return false;
            }
            if (!_userLibraries.ContainsKey(LibraryName))
            {
                return false;
            }
            AfamAssayLibrary _newlibrary = _userLibraries[LibraryName];
            if (_newlibrary == null)
            {
                return false;
            }
            // The cached entry's LastFileName gives the path of the file that is reopened for read
            // and write.
            String fileName = _newlibrary.LastFileName;
            AfamRandomFile file = new AfamRandomFile();
            // A fresh copy is loaded from disk, changed and stored. The cached entry is then
            // given the same value, so GetUserLibraryPrivilege returns it.
            file.Open(fileName, FileMode.Open, FileAccess.ReadWrite);
            AfamAssayLibrary library = new AfamAssayLibrary(_manager, file, false);
            library.Load();
            library.XmlPrivilege = xmlPrivilege;
            library.SetDirty();
            library.Store();
            library.Close();
            _newlibrary.XmlPrivilege = xmlPrivilege;
            return true;
        }
        /// <summary>
        /// GetUserLibraryPrivilege.
        /// </summary>
        public String GetUserLibraryPrivilege(string LibraryName)
        {
            // String.Empty is returned when the dictionary, the key or the entry is missing, so
            // callers cannot tell those cases apart from an empty privilege.
            String xmlPrivilege = String.Empty; ;
            if (_userLibraries == null)
            {
                return xmlPrivilege;
            }
            if (!_userLibraries.ContainsKey(LibraryName))
            {
                return xmlPrivilege;
            }
            AfamAssayLibrary _newlibrary = _userLibraries[LibraryName];
            if (_newlibrary == null)
            {
                return xmlPrivilege;
            }
            xmlPrivilege = _newlibrary.XmlPrivilege;
            return xmlPrivilege;
        }

        /// <summary>
        /// LoadAllBuiltInLibrary.
        /// </summary>
        public Boolean LoadAllBuiltInLibrary()
        {
            AfamRandomFile file = new AfamRandomFile();
            // Every .aal file in the assembly folder is loaded into its own object, including the
            // files the named properties load. The dictionary is cleared first, and a failure
            // stops the loop with false, leaving only the files read before it.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string[] fileName = Directory.GetFiles(folder, "*.aal");
            _builtInLibDic.Clear();
            for (int i = 0; i < fileName.Count(); i++)
            {
                try
                {
                    file.Open(fileName[i], FileMode.Open, FileAccess.Read);
                    AfamAssayLibrary _newlibrary = new AfamAssayLibrary(_manager, file, true);
                    _newlibrary.Load();
                    _newlibrary.Close();
                    if (!_builtInLibDic.Keys.Contains(fileName[i]))
                    {
                        _builtInLibDic.Add(fileName[i], _newlibrary);
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// LoadAllBuiltInLibrary.
        /// </summary>
        public Boolean LoadAllBuiltInLibrary(string path)
        {
            AfamRandomFile file = new AfamRandomFile();
            // Same as the parameterless overload, but it scans the caller's folder instead of the
            // assembly folder.
            string folder = path;
            string[] fileName = Directory.GetFiles(folder, "*.aal");
            _builtInLibDic.Clear();
            for (int i = 0; i < fileName.Count(); i++)
            {
                try
                {
                    file.Open(fileName[i], FileMode.Open, FileAccess.Read);
                    AfamAssayLibrary _newlibrary = new AfamAssayLibrary(_manager, file, true);
                    _newlibrary.Load();
                    _newlibrary.Close();
                    if (!_builtInLibDic.Keys.Contains(fileName[i]))
                    {
                        _builtInLibDic.Add(fileName[i], _newlibrary);
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Get .aal library by GetBuiltInLibraryByName.
        /// </summary>
        public IAfamAssayLibrary GetBuiltInLibraryByName(string filename)
        {
            for (int i = 0; i < _builtInLibDic.Count(); i++)
            {
                // The key is rebuilt from the assembly folder and compared ignoring case. For
                // example, "SystemAssayLibrary" matches a key ending in "\systemassaylibrary.aal"
                // in that folder, but libraries loaded from another folder by
                // LoadAllBuiltInLibrary(path) never match. The method gives null when nothing
                // matches.
                if ((Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + filename + ".aal").ToUpperInvariant() == _builtInLibDic.ElementAt(i).Key.ToUpperInvariant())
                {
                    return _builtInLibDic.ElementAt(i).Value;
                }
            }
            return null;
        }

        /// <summary>
        /// FileInUse
        /// </summary>
        private static bool FileInUse(string path)
        {
            // A missing file counts as not in use.
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                // A file that is not read-only is probed by opening it with FileMode.OpenOrCreate
                // and the FileStream defaults, which ask for read and write access, and the stream
                // is closed at once. A read-only file skips the probe and counts as not in use.
                if (!new FileInfo(path).IsReadOnly)
                    using (new FileStream(path, FileMode.OpenOrCreate))
                    {
                    }

                return false;
            }
            catch (IOException)
            {
                // Only an IOException means in use; other exceptions, such as
                // UnauthorizedAccessException, reach the caller.
                return true;
            }
        }


        /// <summary>
        /// CreateLibrary
        /// </summary>
        internal AfamAssayLibrary CreateLibrary(string fileName)
        {
            // Any existing file at this path is deleted first, so its old contents are lost. The
            // new library is returned still open.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            AfamRandomFile file = new AfamRandomFile();
            file.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
            AfamAssayLibrary library = new AfamAssayLibrary(_manager, file, false);
            library.LastFileName = fileName;
            library.SetDirty();
            library.Store();
            return library;
        }

        /// <summary>
        /// OpenLibrary
        /// </summary>
        internal AfamAssayLibrary OpenLibrary(string fileName)
        {
            AfamAssayLibrary library = null;
            AfamRandomFile file = new AfamRandomFile();
            // A missing file is created as an empty library, and an existing one is opened for
            // read and write and loaded. Either way the library is returned without Close, unlike
            // the user-library paths above.
            if (!File.Exists(fileName))
            {
                file.Open(fileName, FileMode.Create, FileAccess.ReadWrite);
                library = new AfamAssayLibrary(_manager, file, false);
                library.LastFileName = fileName;
                library.SetDirty();
                library.Store();
            }
            else
            {
                file.Open(fileName, FileMode.Open, FileAccess.ReadWrite);
                library = new AfamAssayLibrary(_manager, file, false);
                library.Load();
            }
            return (library);
        }

        /// <summary>
        /// ExternalOpenLibrary
        /// </summary>
        public IAfamAssayLibrary ExternalOpenLibrary(string fileName)
        {
            // Public wrapper that gives the internal open-or-create result as the interface type.
            return OpenLibrary(fileName);
        }

        /// <summary>
        /// ExternalCreateLibrary
        /// </summary>
        public IAfamAssayLibrary ExternalCreateLibrary(string fileName)
        {
            // Public wrapper over CreateLibrary, which deletes and recreates the file.
            return CreateLibrary(fileName);
        }
    }
}
