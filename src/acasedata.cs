/*
 * Keeps the assays of one case by name, each through a wrapper that records which bead of the
 * shared random file holds the assay's data. Save writes a count, then for each assay its name,
 * its description and its bead number; Restore reads that back into wrappers that hold only the
 * description and the bead. The assay itself is read from its bead the first time a wrapper's
 * Assay property is used. SaveData writes each loaded assay that reports itself dirty into its
 * bead, and removing an assay returns its bead to the file.
 */
using System;
using System.Collections;
using System.IO;
using BelneLia.TorroRex.Infrastructure;
using System.Collections.Generic;

namespace BelneLia.TorroRex.AfamData
{
    class AfamAssaysInCase
    {
        /// <summary>
        /// The file whose beads hold assay data; each wrapper made by Restore gets it.
        /// </summary>
        AfamRandomFile _file;
        AfamCase _case;
        /// <summary>
        /// Keyed by assay name; AddWrapper and the rename methods keep each key equal to the
        /// wrapper's current name.
        /// </summary>
        Dictionary<string, AfamAssayWrapper> _assayWrappers = new Dictionary<string, AfamAssayWrapper>();

        public AfamAssaysInCase(AfamRandomFile file, AfamCase acase)
        {
            _file = file;
            _case = acase;
        }

        public IEnumerable<IAfamAssayDescription> AssayDescriptions
        {
            get
            {
                foreach (var wrapkvp in _assayWrappers )
                {
                    yield return wrapkvp.Value.Description;
                }
            }
        }

        /// <summary>
        /// Reading Assay on each wrapper loads from the file every assay not yet loaded.
        /// </summary>
        public IEnumerable<IAfamAssay> Assays
        {
            get
            {
                foreach (var wrapkvp in _assayWrappers)
                {
                    yield return wrapkvp.Value.Assay;
                }
            }
        }

        public bool HasAssay(string name)
        {
            // Checks the key only, so no assay is loaded.
            return _assayWrappers.ContainsKey(name);
        }

        /// <summary>
        /// Loads the assay from its bead if needed; returns null for an unknown name.
        /// </summary>
        public AfamAssay FindAssay(string name)
        {
            if (_assayWrappers.ContainsKey(name))
            {
                return _assayWrappers[name].Assay;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reading the name goes through Assay; a wrapper under a name already present replaces the
        /// earlier one.
        /// </summary>
        public void AddWrapper(AfamAssayWrapper wrapper)
        {
            _assayWrappers[wrapper.Assay.Name] = wrapper;
        }

        /// <summary>
        /// Each wrapper skips itself unless its assay is loaded and dirty.
        /// </summary>
        public void SaveData(double dver)
        {
            foreach (var awrapper in _assayWrappers.Values)
            {
                awrapper.SaveData(dver);
            }
        }

        /// <summary>
        /// Matching a wrapper's name reads Assay, so every assay in the case is loaded from its
        /// bead during this call; the matching ones are saved with the default version.
        /// </summary>
        public void SaveData(List<string> export)
        {
            foreach (var awrapper in _assayWrappers.Values)
            {
                if (export.Contains(awrapper.Assay.Name))
                {
                    awrapper.SaveData();
                }
            }
        }

        public bool RemoveAssay(IAfamAssay assay)
        {
            return RemoveAssay(assay.Name);
        }

        /// <summary>
        /// Delete frees the bead before the entry leaves the dictionary; an unknown name returns
        /// false and changes nothing.
        /// </summary>
        public bool RemoveAssay(string name)
        {
            bool result = false;
            if (_assayWrappers.ContainsKey(name))
            {
                _assayWrappers[name].Delete();
                _assayWrappers.Remove(name);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns false and changes nothing when newName is already a key, including renaming to
        /// the current name; the old key is read from assay.Name before the wrapper renames it.
        /// </summary>
        public bool RenameAssay(IAfamAssay assay, string newName)
        {
            bool result = false;
            string oldName = assay.Name;
            if (_assayWrappers.ContainsKey(newName))
            {
                //already exists
            }
            else
            {
                AfamAssayWrapper wrapper = _assayWrappers[oldName];
                wrapper.Rename(newName);
                _assayWrappers.Remove(oldName);
                _assayWrappers[newName] = wrapper;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// oldName must be a key when newName is free, because the dictionary indexer throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        public bool RenameAssay(string oldName, string newName)
        {
            bool result = false;
            if (_assayWrappers.ContainsKey(newName))
            {
                //already exists
            }
            else
            {
                AfamAssayWrapper wrapper = _assayWrappers[oldName];
                wrapper.Rename(newName);
                _assayWrappers.Remove(oldName);
                _assayWrappers[newName] = wrapper;
                result = true;
            }
            return result;
        }

        internal void Save(Stream outStream, double dver = -1)
        {
            // Layout: an Int32 count, then for each entry its name string followed by the
            // wrapper's record.
            BinaryWriter writer = new BinaryWriter(outStream);
            writer.Write(_assayWrappers.Count);
            foreach (var kvp in _assayWrappers)
            {
                writer.Write(kvp.Key);
                // Flushed so the name is in the stream before the wrapper writes through its own
                // writer on the same stream.
                writer.Flush();
                kvp.Value.Save(outStream, dver);
            }
        }

        internal void Save(Stream outStream, List<string> exportAssays, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(outStream);
            // The count is written before the entries, so it is found first by counting this case's
            // assays whose names are in the export list, as the loop below writes them.
            int nc = 0;
            foreach (string assName in _assayWrappers.Keys)
            {
                if (exportAssays.Contains(assName))
                {
                    nc++;
                }
            }
            writer.Write(nc);
            foreach (var kvp in _assayWrappers)
            {
                if (exportAssays.Contains(kvp.Key))
                {
                    writer.Write(kvp.Key);
                    writer.Flush();
                    kvp.Value.Save(outStream, dver);
                }
            }
        }

        /// <summary>
        /// Wrappers made here hold no assay and allocate no bead; they take the bead number stored
        /// in the stream, and a name read twice keeps the later wrapper.
        /// </summary>
        internal void Restore(Stream inStream)
        {
            BinaryReader reader = new BinaryReader(inStream);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                AfamAssayWrapper wrapper = new AfamAssayWrapper(_file, _case, name);
                wrapper.Restore(inStream);
                _assayWrappers[name] = wrapper;
            }
        }
    }

    /// <summary>
    /// Links one assay to its description and the bead that stores the assay's data, loading the
    /// assay lazily when built from a saved record.
    /// </summary>
    public class AfamAssayWrapper
    {
        int _beadno;
        AfamAssay _assay;
        AfamRandomFile _file;
        AfamAssayDescription _description;
        AfamCase _case;
        string _name;

        /// <summary>
        /// Used by Restore; the name is later passed to AfamAssay.RestoreAssay when Assay first
        /// loads.
        /// </summary>
        internal AfamAssayWrapper(AfamRandomFile file, AfamCase acase, string name)
        {
            _case = acase;
            _file = file;
            _name = name;
        }

        /// <summary>
        /// A new assay gets a fresh bead number; nothing reaches the file until SaveData and a file
        /// save.
        /// </summary>
        internal AfamAssayWrapper(AfamRandomFile file, AfamCase acase, AfamAssay assay)
        {
            _assay = assay;
            _file = file;
            _case = acase;
            _description = (AfamAssayDescription)assay.Description;
            _beadno = _file.AllocateBead();
        }

        internal AfamAssayWrapper(AfamRandomFile file, AfamCase acase, AfamAssay assay, AfamAssayDescription description)
        {
            _assay = assay;
            _file = file;
            _case = acase;
            _beadno = _file.AllocateBead();
            _description = description;
        }

        /// <summary>
        /// The description comes first and the Int32 bead number after it, the order Restore reads
        /// them.
        /// </summary>
        internal void Save(Stream outStream, double dver = -1.0)
        {
            _description.Save(outStream, dver);
            BinaryWriter writer = new BinaryWriter(outStream);
            writer.Write(_beadno);
            writer.Flush();
        }

        internal void Restore( Stream inStream )
        {
            _description = new AfamAssayDescription(_case);
            _description.Restore( inStream );
            BinaryReader reader = new BinaryReader(inStream);
            _beadno = reader.ReadInt32();
        }

        internal AfamAssayDescription Description { get { return _description; } }

        internal AfamAssay Assay
        {
            // On first use the case is flagged as restoring while the assay is read from the
            // bead's decompressed image, and unflagged afterwards; wrappers built from an assay
            // already hold it and skip this.
            get
            {
                if (_assay == null)
                {
                    _case.SetRestoring(true);
                    Stream inStream = _file.Reader(_beadno).BaseStream;
                    _assay = AfamAssay.RestoreAssay(inStream, _case, _description, _name );
                    _case.SetRestoring(false);
                }
                return _assay;
            }
        }

        public void Rename(string newName)
        {
            // Both names change, so a later load and the saved description carry the new name.
            _description.Name = newName;
            _name = newName;
        }

        /// <summary>
        /// The bead's file range and number return to the file, and the references are cleared, so
        /// the wrapper cannot be used afterwards.
        /// </summary>
        public void Delete()
        {
            _file.FreeAllocatedSpace(_beadno);
            _description = null;
            _assay = null;
            _case = null;
            _file = null;
        }

        /// <summary>
        /// Writer drops the bead's old file range and gives a writer over an empty in-memory image;
        /// the compressed bytes reach disk only when the random file is saved.
        /// </summary>
        public void SaveData(double dver = -1.0)
        {
            if ((_assay != null && _assay.Dirty))
            {
                Stream outStream = _file.Writer(_beadno).BaseStream;
                _assay.Save(outStream, dver);
            }
        }
    }
}
