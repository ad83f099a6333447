/*
 * Holds the outcome of a calibration run: a list of cut codes, tuned parameter arrays and table
 * results keyed by product name, and plot data stored as lists of arrays per product. Save and
 * Restore share one binary layout written in a fixed section order, and Restore replaces every
 * collection rather than merging into it. The getters hand out the live collections, so whatever
 * callers put in them is what Save writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelneLia.TorroRex.Infrastructure;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMCutCrudesSCDCalibResults: IAfamCutCrudesSCDCalibResults
    {
        /// <summary>
        /// Written at the head of each stream; Restore reads it but then follows the same layout
        /// for any value.
        /// </summary>
        private const int _internalVersion = 1;
        private List<string> _pIMSCutCodes;
        private Dictionary<string, double[]> _tunedParam;
        private Dictionary<string, double[]> _tableResults;
        /// <summary>
        /// Each product maps to a list of arrays whose lengths may differ; Save records each length
        /// separately.
        /// </summary>
        private Dictionary<string, List<double[]>> _plotResults;
        private static readonly double FEMPTY = -32767.0;
        private IAfamCutCrudesSCDCalibTowerInput _inputTable;
        private Guid _ident = Guid.NewGuid();

        public AFAMCutCrudesSCDCalibResults()
        {
            _pIMSCutCodes = new List<string>();
            _tunedParam = new Dictionary<string, double[]>();                  
            _tableResults = new Dictionary<string, double[]>();
            _plotResults = new Dictionary<string, List<double[]>>();

        }
        /// <summary>
        /// Keeps the table reference alongside empty collections; none of the collections are built
        /// from the table.
        /// </summary>
        public AFAMCutCrudesSCDCalibResults(AFAMCutCrudesSCDCalibTowerInput  inputTable)
        {
            _pIMSCutCodes = new List<string>();
            _tunedParam = new Dictionary<string, double[]>();
            _tableResults = new Dictionary<string, double[]>();
            _plotResults = new Dictionary<string, List<double[]>>();
            _inputTable = inputTable;                    
        }
        /// <summary>
        /// Layout: version, then code count and codes, then tuned parameters and table results,
        /// each as a count followed by name, array length and values. Plot results come last, as
        /// count and name, then array count, then each array's length and values. The writer is not
        /// disposed, so the caller's stream stays open.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter sw = new BinaryWriter(saveStream);
            sw.Write(_internalVersion);
            sw.Flush();
            sw.Write(_pIMSCutCodes.Count());
            for (int i = 0; i < _pIMSCutCodes.Count(); i++)
            {
                sw.Write(_pIMSCutCodes[i]);
            }
            sw.Flush();
            sw.Write(_tunedParam.Count());
            for (int i = 0; i < _tunedParam.Count(); i++)
            {
                sw.Write(_tunedParam.ElementAt(i).Key);
                double[] _arr = _tunedParam.ElementAt(i).Value;
                sw.Write(_arr.Count());
                for (int j = 0 ; j < _arr.Count(); j++)
                {
                    sw.Write(_arr[j]);
                }
            }
            sw.Write(_tableResults.Count());
            for (int i = 0; i < _tableResults.Count(); i++)
            {
                sw.Write(_tableResults.ElementAt(i).Key);
                double[] _arr = _tableResults.ElementAt(i).Value;
                sw.Write(_arr.Count());
                for (int j = 0; j < _arr.Count(); j++)
                {
                    sw.Write(_arr[j]);
                }
            }
            sw.Write(_plotResults.Count());
            for (int i = 0; i < _plotResults.Count(); i++)
            {
                sw.Write(_plotResults.ElementAt(i).Key);
                List<double[]> _arr = _plotResults.ElementAt(i).Value;
                sw.Write(_arr.Count());
                for (int j = 0; j < _arr.Count(); j++)
                {
                    // Writing a length per array lets Restore size each array of a list whose
                    // arrays differ in length.
                    sw.Write(_arr[j].Count());
                    for (int k = 0; k < _arr[j].Count(); k++)
                    {
                        sw.Write(_arr[j][k]);
                    }
                }
            }
            sw.Flush();
        }

        /// <summary>
        /// Mirrors Save section by section, so any change to Save's order must be matched here.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader sr = new BinaryReader(saveStream);
            int iver = sr.ReadInt32();
            Int32 count = sr.ReadInt32();
            _pIMSCutCodes = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string _code = sr.ReadString();

                // Codes are de-duplicated on load, so a repeated code appears once, at the
                // position where it was first seen.
                if (!_pIMSCutCodes.Contains(_code))
                {
                    _pIMSCutCodes.Add(_code);
                }
            }

            count = sr.ReadInt32();
            _tunedParam = new Dictionary<string, double[]>();
            for (int i = 0; i < count; i++)
            {
                string _prodname = sr.ReadString();
                Int32 _numpnames = sr.ReadInt32();
                double[] _arr = new double[_numpnames];
                for (int j = 0; j < _numpnames; j++)
                {
                    _arr[j] = sr.ReadDouble();
                }
                
                // A repeated product name keeps its first array; later copies are read and dropped
                // so the stream position stays correct.
                if (!_tunedParam.ContainsKey(_prodname))
                {
                    _tunedParam.Add(_prodname, _arr);
                }
            }

            count = sr.ReadInt32();
            _tableResults = new Dictionary<string, double[]>();
            for (int i = 0; i < count; i++)
            {
                string _prodname = sr.ReadString();
                Int32 _numpnames = sr.ReadInt32();
                double[] _arr = new double[_numpnames];
                for (int j = 0; j < _numpnames; j++)
                {
                    _arr[j] = sr.ReadDouble();
                }
                
                if (!_tableResults.ContainsKey(_prodname))
                {
                    _tableResults.Add(_prodname, _arr);
                }
            }

            count = sr.ReadInt32();
            _plotResults = new Dictionary<string, List<double[]>>();
            for (int i = 0; i < count; i++)
            {
                string _prodname = sr.ReadString();
                Int32 _numparr = sr.ReadInt32();
                List<double[]> _alst = new List<double[]>();
                
                for (int j = 0; j < _numparr; j++)
                {
                    Int32 _arrsize = sr.ReadInt32();
                    double[] _arr = new double[_arrsize];
                    for (int k = 0; k < _arrsize; k++)
                    {
                        _arr[k] = sr.ReadDouble();
                    }
                    _alst.Add(_arr);
                }                                

                // As above, a duplicate product keeps its first list, but every array is still
                // read to stay aligned with the stream.
                if (!_plotResults.ContainsKey(_prodname))
                {
                    _plotResults.Add(_prodname, _alst);
                }
            }
        }
        /// <summary>
        /// The setter swaps in the caller's list, which Save then writes as is.
        /// </summary>
        public List<string> PIMSCutCodes
        {
            get
            {
                return _pIMSCutCodes;
            }
            set
            {
                _pIMSCutCodes = value;
            }
        }
        /// <summary>
        /// There is no setter, so callers fill the returned dictionary directly.
        /// </summary>
        public Dictionary<string, double[]> TunedParam
        {
            get
            {
                return _tunedParam;
            }
        }

        public Dictionary<string, double[]> TableResults
        {
            get
            {
                return _tableResults;
            }
        }

        public Dictionary<string, List<double[]>> PlotResults
        {
            get
            {
                return _plotResults;
            }
        }

        #region IAfamObject Members

        /// <summary>
        /// Created fresh for each instance and not part of the saved data.
        /// </summary>
        public Guid uuid
        {
            get { return _ident; }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            return new IAfamObjectDifference[0];
        }

        public Guid ObjectType
        {
            get { return new Guid(); }
        }

        #endregion
    }
}
