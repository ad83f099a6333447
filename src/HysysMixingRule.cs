/*
 * Stores the settings of one mixing rule: a rule index, a list of numeric parameters, an integer
 * UseEmpty value and a minimum threshold. These are written and read as a versioned binary record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace BelneLia.TorroRex.AfamData
{
    public class HysysMixingRule
    {
        private List<double> _params;
        private int _ruleIndex;
        private int _useEmpty;
        private double _minThresh;

        /// <summary>
        /// Maps a caller-supplied version number to the record version to write; Save consults it
        /// only when dver is above -1 and the map has an entry.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>();
        private int _internalVersion = 1;

        public HysysMixingRule()
        {
            // Defaults are rule index 1, five parameters (1, 1, 0, 1, 1), UseEmpty 0 and threshold
            // 0.75.
            _ruleIndex = 1;
            _params = new List<double>();
            _params.Add(1.0);
            _params.Add(1.0);
            _params.Add(0.0);
            _params.Add(1.0);
            _params.Add(1.0);
            _useEmpty = 0;
            _minThresh = 0.75;
        }

        public HysysMixingRule(HysysMixingRule other)
        {
            _ruleIndex = other._ruleIndex;
            // The list is copied, so changing one rule's parameters leaves the other's unchanged.
            _params = new List<double>(other._params);
            _useEmpty = other._useEmpty;
            _minThresh = other._minThresh;
        }

        public List<double> FParams
        {
            // Returns the live list, so edits made through it change this rule directly.
            get { return _params; }
        }

        public int RuleIndex
        {
            get { return _ruleIndex; }
            set { _ruleIndex = value; }
        }

        public int UseEmpty
        {
            get { return _useEmpty; }
            set { _useEmpty = value; }
        }

        public double MinThreshold
        {
            get { return _minThresh; }
            set { _minThresh = value; }
        }

        /// <summary>
        /// Record layout: version int, rule index, parameter count, each parameter as a double,
        /// UseEmpty, then the threshold.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);

            if (dver > -1)
            {
                if (_versionMap.ContainsKey(dver))
                {
                    bw.Write(_versionMap[dver]);
                }
                else
                {
                    bw.Write(_internalVersion);
                }
            }
            else
            {
                bw.Write(_internalVersion);
            }
            bw.Flush();
            bw.Write(_ruleIndex);
            bw.Write(_params.Count);
            foreach(double val in _params)
            {
                bw.Write(val);
            }
            bw.Write(_useEmpty);
            bw.Flush();
            bw.Write(_minThresh);
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);

            int ver = br.ReadInt32();
            _ruleIndex = br.ReadInt32();
            // Values are written into existing slots, so count must not exceed the entries already
            // in the list, which is five after the default constructor.
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                _params[i] = br.ReadDouble();
            }
            _useEmpty = br.ReadInt32();

            // Version 0 records end after UseEmpty, so the threshold keeps its current value.
            if (ver > 0)
            {
                _minThresh = br.ReadDouble();
            }
        }
    }
}
