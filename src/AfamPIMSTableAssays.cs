/*
 * Stores a named set of PIMS table data: a map of Excel sheet names to integers, a map of names to
 * timestamps, and an owned cut-crudes collection tied to a case. The data can be copied into
 * another case or written to a binary stream and read back. Save writes a version number, the
 * name, the sheet map, a flag with the cut-crude block, and then the time map. Restore must read
 * these in that same order, and the cut crudes read their own block from the shared stream in
 * between.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Represents a collection of PIMS Table assays.
    /// </summary>
    class AfamPIMSTableAssays : IAfamPIMSTableAssays
    {
        public const double FEMPTY = -32767.0;

        /// <summary>
        /// Timestamps are written and parsed with the invariant culture, so a stream saved under
        /// one regional setting reads back the same under another.
        /// </summary>
        private CultureInfo InvC = CultureInfo.InvariantCulture;

        /// <summary>
        /// This is not saved. Every construction, copies and restored objects included, gets a new
        /// Guid.
        /// </summary>
        private Guid _ident = Guid.NewGuid();
        /// <summary>
        /// Written first by Save. Restore reads the time map only when the stored version is above
        /// 1.
        /// </summary>
        private const int _internalVersion = 2;

        protected string _pIMSTableAssayName;
        protected Dictionary<string, int> _pIMSTableExcelSheets;
        protected Dictionary<string, DateTime> _pIMSTableExcelTime;

        protected IAfamCutCrudes _cutCrudes;
        protected AfamCase _case;

        /// <summary>
        /// Starts with a null name, empty maps and an empty cut-crudes collection bound to the
        /// given case.
        /// </summary>
        public AfamPIMSTableAssays(AfamCase thisCase)
        {
            _pIMSTableAssayName = null;
            _pIMSTableExcelSheets = new Dictionary<string, int>();
            _pIMSTableExcelTime = new Dictionary<string, DateTime>();

            _cutCrudes = new AfamCutCrudes(thisCase);
            _case = thisCase;
        }

        /// <summary>
        /// The two maps are copied entry by entry, so later edits to either object's maps do not
        /// affect the other. The cut crudes are rebuilt for thisCase instead of shared.
        /// </summary>
        public AfamPIMSTableAssays(AfamCase thisCase, AfamPIMSTableAssays other)
        {
            _pIMSTableAssayName = other._pIMSTableAssayName;

            _pIMSTableExcelSheets = new Dictionary<string, int>();
            if (other._pIMSTableExcelSheets != null)
            {
                foreach (var v in other._pIMSTableExcelSheets)
                {
                    _pIMSTableExcelSheets.Add(v.Key, v.Value);
                }
            }

            _pIMSTableExcelTime = new Dictionary<string, DateTime>();
            if (other._pIMSTableExcelTime != null)
            {
                foreach (var v in other._pIMSTableExcelTime)
                {
                    _pIMSTableExcelTime.Add(v.Key, v.Value);
                }
            }

            if (other._cutCrudes != null)
            {
                _cutCrudes = new AfamCutCrudes(thisCase, other._cutCrudes as AfamCutCrudes);
            }
            else
            {
                _cutCrudes = new AfamCutCrudes(thisCase);
            }
            _case = thisCase;
        }

        /// <summary>
        /// The layout is: int version, string name, int count with (string, int) pairs, bool flag
        /// with the cut-crude block, and int count with (string, string) pairs. The dver argument
        /// is only passed on to the cut crudes.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            System.IO.BinaryWriter b = new System.IO.BinaryWriter(saveStream);

            b.Write(_internalVersion);

            // A null name is saved as an empty string, so Restore returns "" rather than null.
            if (_pIMSTableAssayName != null)
            {
                b.Write(_pIMSTableAssayName);
            }
            else
            {
                b.Write("");
            }
            if (_pIMSTableExcelSheets != null)
            {
                b.Write(_pIMSTableExcelSheets.Count());
                for (int i = 0; i < _pIMSTableExcelSheets.Count(); i++)
                {
                    b.Write(_pIMSTableExcelSheets.ElementAt(i).Key);
                    b.Write(_pIMSTableExcelSheets.ElementAt(i).Value);
                    b.Flush();
                }
            }
            else
            {
                // A null map is saved as count 0, which Restore reads back as an empty map.
                b.Write(0);
            }
            // Flushes before the cut crudes write to the same stream directly, so this writer's
            // bytes are already out ahead of theirs.
            b.Flush();

            if (_cutCrudes != null)
            {
                // This flag tells Restore whether a cut-crude block follows. Without it the reader
                // could not tell that block from the time count.
                b.Write(true);
                _cutCrudes.Save(saveStream, dver);
            }
            else
            {
                b.Write(false);
            }
            b.Flush();

            if (_pIMSTableExcelTime != null)
            {
                b.Write(_pIMSTableExcelTime.Count());
                for (int i = 0; i < _pIMSTableExcelTime.Count(); i++)
                {
                    b.Write(_pIMSTableExcelTime.ElementAt(i).Key);
                    // Each time is stored as invariant text. For example, a value becomes
                    // "01/02/2020 00:00:00", which DateTime.Parse with InvC turns back into the
                    // same date.
                    b.Write(_pIMSTableExcelTime.ElementAt(i).Value.ToString(InvC));
                    b.Flush();
                }
            }
            else
            {
                b.Write(0);
            }
            b.Flush();
        }

        /// <summary>
        /// Overwrites the name, the sheet map and the cut crudes. On a version 1 stream it leaves
        /// the time map as it was, because such a stream ends after the cut-crude block.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            System.IO.BinaryReader b = new System.IO.BinaryReader(saveStream);

            var version = b.ReadInt32();

            _pIMSTableAssayName = b.ReadString();
            int length = b.ReadInt32();

            if (length > 0)
            {
                _pIMSTableExcelSheets = new Dictionary<string, int>();
                for (int i = 0; i < length; i++)
                {
                    var key = b.ReadString();
                    var value = b.ReadInt32();

                    _pIMSTableExcelSheets.Add(key, value);
                }
            }
            else
            {
                _pIMSTableExcelSheets = new Dictionary<string, int>();
            }

            var isCutCrude = b.ReadBoolean();
            if (isCutCrude)
            {
                // The new collection is bound to this object's current case and reads its block
                // from the stream where this reader stopped, just before the time map.
                _cutCrudes = new AfamCutCrudes(_case);
                _cutCrudes.Restore(saveStream);
            }
            else
            {
                _cutCrudes = null;
            }

            if (version > 1)
            {
                length = b.ReadInt32();
                if (length > 0)
                {
                    _pIMSTableExcelTime = new Dictionary<string, DateTime>();
                    for (int i = 0; i < length; i++)
                    {
                        var key = b.ReadString();
                        var value = b.ReadString();
                        DateTime value1;
                        // An empty stored string becomes DateTime.MinValue instead of being passed
                        // to Parse.
                        if (value.Length > 0)
                        {
                            value1 = DateTime.Parse(value, InvC);
                        }
                        else
                        {
                            value1 = DateTime.MinValue;
                        }
                        _pIMSTableExcelTime.Add(key, value1);
                    }
                }
                else
                {
                    _pIMSTableExcelTime = new Dictionary<string, DateTime>();
                }
            }
        }

        public Guid uuid
        {
            get { return _ident; }
        }

        public string PIMSTableAssayName
        {
            get { return _pIMSTableAssayName; }
            set { _pIMSTableAssayName = value; }
        }

        /// <summary>
        /// The setters replace the map reference. Save writes a null map as count 0.
        /// </summary>
        public Dictionary<string, int> PIMSTableExcelSheets
        {
            get { return _pIMSTableExcelSheets; }
            set { _pIMSTableExcelSheets = value; }
        }

        public Dictionary<string, DateTime> PIMSTableExcelTime
        {
            get { return _pIMSTableExcelTime; }
            set { _pIMSTableExcelTime = value; }
        }

        public IAfamCutCrudes CutCrudes
        {
            get { return _cutCrudes; }
            set { _cutCrudes = value; }
        }
    }
}
