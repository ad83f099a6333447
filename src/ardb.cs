/*
 * Stores numbered blocks ("beads") in one file, each rewritable on its own, with its own space
 * allocation. The first 100 bytes hold a boot record: a pattern, a schema number, the boot size,
 * and the location and length of bead 0, which holds the bead table followed by the free-space
 * table. Other beads sit on disk deflate-compressed: Reader decompresses one into a cached memory
 * image, and Writer releases its file range and gives a writer over an emptied image. Save and
 * SaveCloseFile write each released image into space taken from the free table, then bead 0, then
 * the boot record. Unused bead numbers are chained through their Length fields; free byte ranges
 * are kept in location order and merged when they touch.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;

namespace BelneLia.TorroRex.AfamData
{
    public class AfamRandomFile
    {
        /// <summary>
        /// Written first in the boot record; Restore rejects a file whose first Int32 differs.
        /// </summary>
        static int sPattern = 0x04b496a4;
        /// <summary>
        /// Bytes reserved at the start of a new file; the boot record uses 32 of them (two Int32
        /// and three Int64), and free space begins after them.
        /// </summary>
        static int sBootSize = 100;
        int _schemaNumber;
        string _fileName;

        /// <summary>
        /// The boot size read from the file, or sBootSize for a new one; ChangeFile starts its new
        /// free table here.
        /// </summary>
        long _fileBootSize;

        AfamRBeadTable _beadTable;
        AfamRFreeSpaceTable _freeTable;
        FileStream _file;

        public string FileName { get { return _fileName; } }
        
        public AfamRandomFile()
        {
        }

        /// <summary>
        /// Write-only access is rejected, and read access requires FileMode.Open. An existing file
        /// (Open, or OpenOrCreate on a file that exists) is restored from its boot record;
        /// otherwise new tables start with ten bead numbers, 0 and 1 taken, and free space from
        /// byte 100 up to 1,000,000,000. A null or empty name opens no file. Returns true whenever
        /// no exception is thrown.
        /// </summary>
        public bool Open(string fileName, FileMode mode, FileAccess access)
        {
            if (access == FileAccess.Write)
            {
                throw new ArgumentException("Access must be Read or ReadWrite");
            }
            if (access == FileAccess.Read && mode != FileMode.Open)
            {
                throw new ArgumentException("Mode must be Open if access is Read");
            }
            bool restoreNeeded = false;
            if (fileName != null && (!fileName.Equals("")))
            {
                if (mode == FileMode.Open || (mode == FileMode.OpenOrCreate && File.Exists(fileName)))
                {
                    restoreNeeded = true;
                }
                _file = File.Open(fileName, mode, access);
            }
            else
            {
                _file = null;
            }
            if (restoreNeeded)
            {
                Restore(_file);
            }
            else
            {
                _beadTable = new AfamRBeadTable(10, true);
                // The free table tracks a logical size of 1,000,000,000 bytes, not the real file
                // length; writing past the end grows the file.
                _freeTable = new AfamRFreeSpaceTable(sBootSize, 1000000000);
                _fileBootSize = sBootSize;
            }
            _fileName = fileName;
            return true;
        }

        /// <summary>
        /// If the new name is a different existing file it is deleted first, and a failed delete
        /// returns false with nothing changed; with no current file, a new empty file is created
        /// and the tables are kept.
        /// </summary>
        internal bool ChangeFile(string newfilename)
        {
            if (_file != null)
            {
                if ( (newfilename!=_fileName) && File.Exists(newfilename))
                {
                    try
                    { 
                        File.Delete(newfilename);
                    }
                    catch
                    {
                        return false;
                    }
                }
                if (!_file.CanRead) {
                    // A file that SaveCloseFile closed is opened again, as Reader does, so its
                    // beads can still be loaded for the new file.
                    _file = File.Open(_file.Name, FileMode.Open, FileAccess.Read);
                }
                // Every bead image is loaded into memory before the old file is closed,
                // because the old file cannot be read after that. The free table starts over
                // for the new file, to which Save writes every loaded image.
                _beadTable.ReadBeads(_file);
                _freeTable = new AfamRFreeSpaceTable(_fileBootSize, 1000000000);
                _file.Close();
                // OpenOrCreate does not truncate, so when the name is unchanged the old bytes
                // remain, while the new free table treats everything past the boot area as free.
                _file = File.Open(newfilename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
            else
            {
                // FileMode.Create truncates an existing file.
                _file = File.Open(newfilename, FileMode.Create, FileAccess.ReadWrite);
            }
            _fileName = newfilename;
            return true;
        }

        /// <summary>
        /// Order matters: data beads first, because WriteData takes free space and changes the
        /// tables; then bead 0, which records those tables; then the boot record, which points to
        /// bead 0's new place.
        /// </summary>
        internal void Save()
        {
            if (!_file.CanWrite) {
                // The read handle is closed first: it is not shared, so the file could not be
                // opened again for writing while it is held.
                _file.Close();
                // Opened with FileMode.Open and no access argument, which gives read-write access.
                _file = File.Open(_file.Name, FileMode.Open);
            }
            _beadTable.WriteBeads(_file, _freeTable);
            _beadTable.WriteBead0(_file, _freeTable);          // save the bead table as bead 0
            BinaryWriter writer = new BinaryWriter(_file);
            // The boot record overwrites the start of the file, inside the reserved boot area.
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write(sPattern);
            writer.Write(_schemaNumber);
            writer.Write(_fileBootSize);
            writer.Write(_beadTable.BeadDesc(0).Location);
            writer.Write(_beadTable.BeadDesc(0).Length);
            writer.Flush();
            _file.Close();
            // Reopened so later Reader and Writer calls work; this uses _fileName, which after
            // ChangeFile is the new path.
            _file = File.Open(_fileName, FileMode.Open, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Allow the actual file name to be different from the
        /// one used internally.  Useful when Saving As to 
        /// a new name, or Exporting.
        /// </summary>
        internal void SaveCloseFile(string filename)
        {
            // Writes the same things in the same order as Save but leaves the file closed; Reader
            // and ChangeFile reopen it when needed.
            _beadTable.WriteBeads(_file, _freeTable);
            _beadTable.WriteBead0(_file, _freeTable);          // save the bead table as bead 0
            BinaryWriter writer = new BinaryWriter(_file);
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write(sPattern);
            writer.Write(_schemaNumber);
            writer.Write(_fileBootSize);
            writer.Write(_beadTable.BeadDesc(0).Location);
            writer.Write(_beadTable.BeadDesc(0).Length);
            writer.Flush();
            _file.Close();
        }

        protected void Restore(Stream inputStream)
        {
            // Reads the boot record fields in the order Save writes them, after checking the
            // pattern.
            inputStream.Seek(0, SeekOrigin.Begin);
            BinaryReader reader = new BinaryReader(inputStream);
            if (reader.ReadInt32() != sPattern)
            {
                throw new FileNotFoundException("File is corrupt or not proper file type");
            }
            int schemaNumber = reader.ReadInt32();
            _fileBootSize = reader.ReadInt64();
            long beadTableLocation = reader.ReadInt64();
            long beadTableLength = reader.ReadInt64();
            // Keeps the bead-table range inside the stream, e.g. location 200 with length 10,000
            // in a 1,000-byte file is rejected before any seek.
            if (beadTableLocation < 0 || beadTableLength < 0 || beadTableLocation > inputStream.Length
                || beadTableLength > inputStream.Length - beadTableLocation)
            {
                throw new FileNotFoundException("File is corrupt or not proper file type");
            }
            reader.BaseStream.Seek(beadTableLocation, SeekOrigin.Begin);
            _beadTable = AfamRBeadTable.Restore(reader, schemaNumber);
            _freeTable = AfamRFreeSpaceTable.Restore(reader, schemaNumber);
            // The old bead 0 range becomes free because every save writes bead 0 to newly taken
            // space.
            _freeTable.ReturnSpaceToFree(beadTableLocation, beadTableLength);      // put the original bead table back into the free pool
            _beadTable.BeadDesc(0).Location = 0;           // after restoring it lies within free space but shouldn't
            _beadTable.BeadDesc(0).Length = 0;
        }

        public void Close(bool save)
        {
            // Save closes and reopens the file read-write, so this close always has an open stream
            // to release.
            if (save)
            {
                Save();
            }
            if( _file != null ) {
                _file.Close();
            }
        }

        public int AllocateBead()
        {
            // Only a number is taken; the bead has no file space until it is written and the file
            // saved.
            return _beadTable.CreateBead();
        }

        public void FreeAllocatedSpace(int handle)
        {
            // Location and length are read before the release, because ReleaseBeadNumber replaces
            // the descriptor that holds them.
            long location = _beadTable.BeadLocation(handle);
            long length = _beadTable.BeadLength(handle);
            _beadTable.ReleaseBeadNumber(handle);
            _freeTable.ReturnSpaceToFree(location, length);
        }

        public BinaryReader Reader(int handle)
        {
            // A stream closed by SaveCloseFile reports CanRead false and is reopened read-only
            // here.
            if (!_file.CanRead) {
                _file = File.Open(_file.Name, FileMode.Open, FileAccess.Read);
            }
            // The returned reader sits on the cached image, and its Close and Dispose leave that
            // image open for the next call.
            return _beadTable.BeadDesc(handle).GetReader(_file);
        }

        public BinaryWriter Writer(int handle)
        {
            // Nothing is written to the file here; the file stream is only passed through.
            return _beadTable.BeadDesc(handle).GetWriter(_file, _freeTable);
        }
    }

    /// <summary>
    /// One bead's compressed range in the file plus an optional cached uncompressed image. In the
    /// bead table an unused number has Location -1, and its Length holds the next unused number.
    /// </summary>
    public class AfamRBeadDescriptor
    {
        MemoryStream _image;

        public long Location { get; set; }
        public long Length { get; set; }

        public AfamRBeadDescriptor()
        {
        }

        public AfamRBeadDescriptor(long location, long length)
        {
            Location = location;
            Length = length;
        }

        /// <summary>
        /// Two Int64 values, Location and Length.
        /// </summary>
        public static long sSaveLength { get { return 16; } }

        public void Save(BinaryWriter outstrm)
        {
            outstrm.Write(Location);
            outstrm.Write(Length);
        }

        public void WriteData(Stream outputStream, AfamRFreeSpaceTable ftable)
        {
            // Length is 0 only after GetWriter has released the bead's space, after ChangeFile has
            // loaded the bead for a new file, or for a bead that was never written. So a bead that
            // was only read keeps its place and is not rewritten.
            if (_image != null && Length==0)      // only an image whose file space has been released is written
            {
                // The compressed bytes are copied to the file in 32 KB chunks.
                byte[] buffer = new byte[32768];
                int bufLen = buffer.Length;
                int nread;

                // first compress to a memory stream
                MemoryStream cstream = new MemoryStream();
                _image.Seek(0, SeekOrigin.Begin);
                // leaveOpen is true so that closing the deflate stream writes its final block into
                // cstream while cstream stays usable.
                DeflateStream dstrm = new DeflateStream(cstream, CompressionMode.Compress, true);
                _image.CopyTo(dstrm);
                dstrm.Flush();
                dstrm.Close();
                _image.Flush();
                cstream.Flush();
                Length = cstream.Length;
                // TakeFreeSpace prefers a range of exactly this length, else the first larger one.
                Location = ftable.TakeFreeSpace(Length);
                outputStream.Seek(Location, SeekOrigin.Begin);
                cstream.Seek(0, SeekOrigin.Begin);
                while ((nread = cstream.Read(buffer, 0, bufLen)) > 0)
                {
                    outputStream.Write(buffer, 0, nread);
                }
                outputStream.Flush();
                // Dropping the image makes the next Reader decompress again from the newly written
                // range.
                _image = null;
            }
        }

        public BinaryReader GetReader(FileStream baseStream)
        {
            // The image is decompressed only once; a bead with Length 0 (new, or already released
            // by GetWriter) gives an empty image.
            if (_image == null)
            {
                _image = new MemoryStream();
                if (Length != 0)
                {
                    baseStream.Seek(Location, SeekOrigin.Begin);
                    // leaveOpen keeps the file stream open after the deflate reader is disposed.
                    using (DeflateStream dstrm = new DeflateStream(baseStream, CompressionMode.Decompress, true)) {
                        dstrm.CopyTo(_image);
                        dstrm.Flush();
                    }
                }
            }
            _image.Seek(0, SeekOrigin.Begin);
            return new AfamRBinaryReader(_image);
        }

        public BinaryWriter GetWriter(FileStream baseStream, AfamRFreeSpaceTable ftable)
        {
            // The old range is released because the new content will be written elsewhere on save;
            // Length 0 then marks the image for WriteData.
            if (Length != 0)
            {
                // A Location of -1, as in an unused table entry, has no file range to return.
                if (Location != -1)
                {
                    ftable.ReturnSpaceToFree(Location, Length);
                }
                Location = 0;
                Length = 0;
            }
            if (_image == null)
            {
                _image = new MemoryStream();
            }
            else
            {
                // An existing image is emptied and reused rather than replaced.
                _image.Seek(0, SeekOrigin.Begin);
                _image.SetLength(0);
            }
            return new AfamRBinaryWriter(_image);
        }

        public static AfamRBeadDescriptor Restore(BinaryReader instrm, int fileSchema)
        {
            // Reads two Int64 values in the order Save writes them.
            return new AfamRBeadDescriptor(instrm.ReadInt64(), instrm.ReadInt64());
        }
    }

    /// <summary>
    /// Bead descriptors indexed by bead number; entry 0 describes bead 0, which holds the tables,
    /// and _firstFree heads the chain of unused numbers, with -1 for none.
    /// </summary>
    public class AfamRBeadTable
    {
        int _numEntries;
        int _firstFree;
        List<AfamRBeadDescriptor> _table;


        /// <summary>
        /// With initialize, each entry links to the next number and the last to -1, then 0 and 1
        /// are taken: with 10 entries the chain runs 2, 3, ... 9, then -1. Without it the list
        /// stays empty for Restore to fill.
        /// </summary>
        public AfamRBeadTable(int numEntries, bool initialize)
        {
            _table = new List<AfamRBeadDescriptor>(numEntries);
            if (initialize)
            {
                int i = 0;
                for (; i < numEntries; i++)
                {
                    _table.Add(new AfamRBeadDescriptor(-1, i + 1));
                }
                _table[i - 1].Length = -1;  // terminates list
                _table[0].Length = 0;
                _table[1].Length = 0;
                _firstFree = 2;
            }
            _numEntries = numEntries;
        }

        public int CreateBead()
        {

            return GetNewBeadNumber();
        }

        public void ReleaseBeadNumber(int beadno)
        {
            // The released number becomes the head of the free list, linking to the previous head.
            // A fresh descriptor drops the cached image, so the number's next owner does not read
            // the old bead.
            _table[beadno] = new AfamRBeadDescriptor(-1, _firstFree);
            _firstFree = beadno;
        }

        public long BeadLocation(int beadno)
        {
            return _table[beadno].Location;
        }

        public long BeadLength(int beadno)
        {
            return _table[beadno].Length;
        }

        public void SetBeadInfo(int beadno, long location, long length)
        {
            _table[beadno].Location = location;
            _table[beadno].Length = length;
        }

        /// <summary>
        /// New entries link upward, and the last one links to the old chain head, which is -1 when
        /// called from GetNewBeadNumber: growing 10 to 20 chains 10 through 19, then -1, with the
        /// head at 10.
        /// </summary>
        void ExtendTable(int newLength)
        {
            int i = _numEntries;
            for (; i < newLength; i++)
            {
                _table.Add(new AfamRBeadDescriptor(-1, i + 1));
            }
            _table[i - 1].Length = _firstFree;
            _firstFree = _numEntries;
            _numEntries = newLength;
        }

        /// <summary>
        /// Pops the head of the unused chain, doubling the table first when the chain is empty.
        /// </summary>
        int GetNewBeadNumber()
        {
            if (_firstFree == -1)
            {
                ExtendTable(_numEntries * 2);
            }
            int beadno = _firstFree;
            _firstFree = (int)_table[_firstFree].Length;
            // The taken number holds nothing yet (Location and Length 0, not -1 and the link), so
            // reading it gives an empty stream and freeing it returns an empty range, not a bogus one.
            SetBeadInfo(beadno, 0, 0);
            return beadno;
        }

        /// <summary>
        /// Two Int32 values plus 16 bytes per entry, e.g. 10 entries take 8 + 160 = 168 bytes.
        /// </summary>
        public long SaveLength { get { return 8 + _numEntries * AfamRBeadDescriptor.sSaveLength; } }

        public void Save(BinaryWriter outstrm)
        {
            outstrm.Write(_numEntries);
            outstrm.Write(_firstFree);
            for (int i = 0; i < _numEntries; i++)
            {
                _table[i].Save(outstrm);
            }
        }

        public static AfamRBeadTable Restore(BinaryReader instrm, int fileSchema)
        {
            // Counts are checked against the bytes left: at least one entry, no more entries than
            // fit at 16 bytes each (100 bytes left allows 6), and a first free number from -1 up
            // to numEntries - 1.
            int numEntries = instrm.ReadInt32();
            int firstFree = instrm.ReadInt32();
            long remaining = instrm.BaseStream.Length - instrm.BaseStream.Position;
            if (numEntries < 1 || numEntries > remaining / AfamRBeadDescriptor.sSaveLength
                || firstFree < -1 || firstFree >= numEntries)
            {
                throw new FileNotFoundException("File is corrupt or not proper file type");
            }
            AfamRBeadTable tab = new AfamRBeadTable(numEntries, false);
            tab._firstFree = firstFree;
            for (int i = 0; i < numEntries; i++)
            {
                tab._table.Add(AfamRBeadDescriptor.Restore(instrm, fileSchema));
            }
            return tab;
        }

        /// <summary>
        /// Bead 0 is skipped because Save writes it again; a Location above -1 selects numbers in
        /// use, since unused entries hold -1.
        /// </summary>
        public void ReadBeads(FileStream file)
        {
            for (int i = 1; i < _numEntries; i++)
            {
                if (_table[i].Location > -1)
                {
                    _table[i].GetReader(file);
                    // Length 0 marks the loaded image as not yet written, so WriteData writes it.
                    SetBeadInfo(i, 0, 0);
                }
            }
        }

        public void WriteBeads(Stream outputStream, AfamRFreeSpaceTable ftable)
        {
            // Starts at 1; each descriptor writes itself only when its image has been released.
            for (int i = 1; i < _numEntries; i++)
            {
                _table[i].WriteData(outputStream, ftable);
            }
        }

        /// <summary>
        /// Bead 0 is stored uncompressed, sized as the bead table plus the free table (10 entries
        /// and 3 free ranges: 168 + 12 + 48 = 228 bytes). Its space is taken and its own descriptor
        /// set before the tables are written, so the saved bead table records where bead 0 lies and
        /// the saved free table no longer lists that range.
        /// </summary>
        public void WriteBead0(Stream outputStream, AfamRFreeSpaceTable ftable)
        {
            long saveLen = SaveLength + ftable.SaveLength;
            long location = ftable.TakeFreeSpace(saveLen);
            _table[0].Length = saveLen;
            _table[0].Location = location;
            outputStream.Seek(location, SeekOrigin.Begin);
            BinaryWriter writer = new BinaryWriter(outputStream);
            Save(writer);
            ftable.Save(writer);
            writer.Flush();
        }

        public AfamRBeadDescriptor BeadDesc(int handle)
        {
            return _table[handle];
        }
    }

    /// <summary>
    /// Reader over a cached bead image whose Close does nothing, so the image stays usable.
    /// </summary>
    class AfamRBinaryReader : BinaryReader
    {
        public AfamRBinaryReader(Stream strm)
            : base(strm)
        {
        }

        public override void Close()
        {
        }

        // Dispose, which a using block calls instead of Close, also leaves the cached image open.
        protected override void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Writer over a cached bead image whose Close only flushes, so the image stays open until
    /// WriteData copies it to the file.
    /// </summary>
    class AfamRBinaryWriter : BinaryWriter
    {
        public AfamRBinaryWriter(Stream strm)
            : base(strm)
        {
        }

        public override void Close()
        {
            Flush();
        }

        // Dispose, like Close, only flushes, so the cached image stays open.
        protected override void Dispose(bool disposing)
        {
            Flush();
        }
    }

    public class AfamRandomFileException : Exception
    {
        public eAfamRFError ecode { get; set; }
        public string estring { get; set; }

        public AfamRandomFileException()
        {
        }
    }

    /// <summary>
    /// Free byte ranges kept in location order, with _fileSize as the logical end of the file.
    /// </summary>
    public class AfamRFreeSpaceTable
    {
        long _fileSize;
        LinkedList<AfamRSpaceDescriptor> _freeList = new LinkedList<AfamRSpaceDescriptor>();

        public AfamRFreeSpaceTable(long bootSize, long fileSize)
        {
            _fileSize = fileSize;
            _freeList.AddFirst(new AfamRSpaceDescriptor(bootSize, fileSize - bootSize));
        }

        public void ExtendFile(long newSize)
        {
            // Only growth counts: the range from the old size to the new one becomes free, e.g.
            // 1,000,000,000 to 1,500,000,000 frees 500,000,000 bytes starting at 1,000,000,000.
            long added = newSize - _fileSize;
            if (added > 0)
            {
                ReturnSpaceToFree(_fileSize, added);
                _fileSize = newSize;
            }
        }

        /// <summary>
        /// An exact fit removes the range; otherwise the front of the range is cut off, e.g. taking
        /// 200 from (100, 900) returns 100 and leaves (300, 700). Returns -1 when no range is large
        /// enough.
        /// </summary>
        public long TakeFreeSpace(long length)
        {
            long location = -1;
            LinkedListNode<AfamRSpaceDescriptor> bfit = FindBestFreeSpace(length);
            if (bfit != null)
            {
                location = bfit.Value.Location;
                if (length == bfit.Value.Length)
                {
                    _freeList.Remove(bfit);
                }
                else
                {
                    bfit.Value.Length -= length;
                    bfit.Value.Location += length;
                }
            }
            return location;
        }

        public void ReturnSpaceToFree(long location, long length)
        {
            AddFreeDescriptor(location, length);
        }

        public long SaveLength
        {
            get
            {
                // Int64 file size, Int32 count, and 16 bytes per range.
                return 12 + _freeList.Count * AfamRSpaceDescriptor.sSaveLength;
            }
        }

        public void Save(BinaryWriter outstrm)
        {
            outstrm.Write(_fileSize);
            outstrm.Write(_freeList.Count);
            for (LinkedListNode<AfamRSpaceDescriptor> ept = _freeList.First; ept != null; ept = ept.Next)
            {
                ept.Value.Save(outstrm);
            }
        }

        public static AfamRFreeSpaceTable Restore(BinaryReader instrm, int fileSchema)
        {
            AfamRFreeSpaceTable newTable = new AfamRFreeSpaceTable();
            newTable._fileSize = instrm.ReadInt64();
            int nelems = instrm.ReadInt32();
            long remaining = instrm.BaseStream.Length - instrm.BaseStream.Position;
            // The count must be non-negative and its ranges must fit in the bytes left; nodes are
            // appended in stored order, which keeps the location order.
            if (nelems < 0 || nelems > remaining / AfamRSpaceDescriptor.sSaveLength)
            {
                throw new FileNotFoundException("File is corrupt or not proper file type");
            }
            LinkedListNode<AfamRSpaceDescriptor> nw = null;
            for (int i = 0; i < nelems; i++)
            {
                LinkedListNode<AfamRSpaceDescriptor> newinode = new LinkedListNode<AfamRSpaceDescriptor>(AfamRSpaceDescriptor.Restore(instrm, fileSchema));
                if (nw == null)
                {
                    newTable._freeList.AddFirst(newinode);
                }
                else
                {
                    newTable._freeList.AddAfter(nw, newinode);
                }
                nw = newinode;
            }
            return newTable;
        }

        public AfamRFreeSpaceTable()
        {
        }

        public int NumFree { get { return _freeList.Count; } }

        public long TotFree
        {
            get
            {
                long totsize = 0;
                foreach (AfamRSpaceDescriptor dsc in _freeList)
                {
                    totsize += dsc.Length;
                }
                return totsize;
            }
        }

        /// <summary>
        /// An exact length match returns at once; otherwise the first larger range is kept, not the
        /// smallest, e.g. with lengths 500, 300, 200 a request for 200 gets the third and a request
        /// for 250 gets the first.
        /// </summary>
        internal LinkedListNode<AfamRSpaceDescriptor> FindBestFreeSpace(long length)
        {
            LinkedListNode<AfamRSpaceDescriptor> r = null;
            for (LinkedListNode<AfamRSpaceDescriptor> ent = _freeList.First; ent != null; ent = ent.Next)
            {
                if (ent.Value.Length == length)
                {
                    return ent;
                }
                else if (r == null && ent.Value.Length > length)
                {
                    r = ent;
                }
            }
            return r;
        }

        /// <summary>
        /// This returns the two nodes in the free list that are after and before the node represented by
        /// newdsc.  By checking the existing node against these, it can be decided whether to merge
        /// the nodes.
        /// </summary>
        internal void FindPrevAndNext(AfamRSpaceDescriptor newdsc, out LinkedListNode<AfamRSpaceDescriptor> prevdsc, out LinkedListNode<AfamRSpaceDescriptor> nextdsc)
        {
            prevdsc = null;
            nextdsc = null;
            LinkedListNode<AfamRSpaceDescriptor> prevnode = null;
            // A range starting at the same location as newdsc becomes prevdsc; when none starts
            // later, nextdsc stays null and prevdsc is the last range.
            for (LinkedListNode<AfamRSpaceDescriptor> dsc = _freeList.First; dsc != null; dsc = dsc.Next)
            {
                if (dsc.Value.Location > newdsc.Location)
                {
                    prevdsc = prevnode;
                    nextdsc = dsc;
                    return;
                }
                prevnode = dsc;
            }
            prevdsc = prevnode;
        }

        /// <summary>
        /// The new range is inserted in location order, then merged with a neighbour it touches on
        /// either side, e.g. with (100, 50) and (200, 30) free, returning (150, 50) leaves one
        /// range (100, 130).
        /// </summary>
        internal void AddFreeDescriptor(long location, long length)
        {
            AfamRSpaceDescriptor newdsc = new AfamRSpaceDescriptor(location, length);
            LinkedListNode<AfamRSpaceDescriptor> pdsc;
            LinkedListNode<AfamRSpaceDescriptor> ndsc;
            FindPrevAndNext(newdsc, out pdsc, out ndsc);
            if (pdsc != null)
            {
                _freeList.AddAfter(pdsc, newdsc);
            }
            else
            {
                _freeList.AddFirst(newdsc);
            }
            if (pdsc != null)
            {
                AfamRSpaceDescriptor prev = pdsc.Value;
                if (prev.Location + prev.Length == newdsc.Location)
                {
                    newdsc.Merge(prev);
                    _freeList.Remove(prev);
                }
            }
            if (ndsc != null)
            {
                AfamRSpaceDescriptor next = ndsc.Value;
                if (newdsc.Location + newdsc.Length == next.Location)
                {
                    newdsc.Merge(next);
                    _freeList.Remove(next);
                }
            }
        }
    }

    /// <summary>
    /// Error codes that an AfamRandomFileException carries.
    /// </summary>
    public enum eAfamRFError
    {
    }

    /// <summary>
    /// One free byte range of the file: where it starts and how long it is.
    /// </summary>
    public class AfamRSpaceDescriptor
    {
        public long Location { get; set; }
        public long Length { get; set; }

        public AfamRSpaceDescriptor(long location, long length)
        {
            Location = location;
            Length = length;
        }

        public static long sSaveLength { get { return 16; } }

        public void Save(BinaryWriter outstrm)
        {
            outstrm.Write(Location);
            outstrm.Write(Length);
        }

        public static AfamRSpaceDescriptor Restore(BinaryReader instrm, int fileSchema)
        {
            return new AfamRSpaceDescriptor(instrm.ReadInt64(), instrm.ReadInt64());
        }

        /// <summary>
        /// Takes in a touching range, so that this one covers both.
        /// </summary>
        public void Merge(AfamRSpaceDescriptor other)
        {
            // The result runs from the lower start to the higher end, e.g. (100, 50) merged with
            // (150, 50) gives (100, 100).
            long end = Math.Max(Location + Length, other.Location + other.Length);
            Location = Math.Min(Location, other.Location);
            Length = end - Location;
        }
    }
}
