/*
 * Holds the settings for an iterative calibration run on a tower's cut products: per-property
 * weight factors, a twelve-value starting guess per cut, a convergence tolerance, an iteration cap
 * and creep-step settings. When built from an input table, the constructor derives both
 * dictionaries from the heavy stream's cut list through GetDefaultWeightFactors and
 * GetInitialGuess. When built empty, they stay empty until Restore fills them or the InitialGuess
 * getter retries. Save and Restore write and read one binary layout in a fixed field order, so the
 * two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelneLia.TorroRex.Infrastructure;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMCutCrudesSCDCalibConfg: IAfamCutCrudesSCDCalibConfg
    {
        /// <summary>
        /// Written first by Save; Restore reads the initial-guess section only when the stored
        /// value is above 1, so a version-1 stream loads with an empty guess dictionary.
        /// </summary>
        private const int _internalVersion = 2;
        /// <summary>
        /// Keys look like "&lt;cut&gt;:Yield" and "&lt;cut&gt;:T&lt;pct&gt;", one per cut and
        /// temperature fraction; values start as 1.0 or 0.0 from defaultFactorVal.
        /// </summary>
        private Dictionary<string, double> _weightFactors;
        /// <summary>
        /// Keyed by cut name; each array has twelve slots, in the order of the names listed in
        /// ChangeInitialGuess.
        /// </summary>
        private Dictionary<string, double[]> _initialGuess;
        private double _convTol;
        private int _maxIter;
        private bool _creepOn;
        private int _creepMaxIter;
        private double _creepStepSize;
        private IAfamCutCrudesSCDCalibTowerInput _inputTable;
        private Guid _ident = Guid.NewGuid();
        /// <summary>
        /// Marker stored in the three ECP slots of a fresh initial guess.
        /// </summary>
        private static readonly double FEMPTY = -32767.0;

        /// <summary>
        /// Leaves the input table null, so both dictionaries stay empty until Restore supplies
        /// them.
        /// </summary>
        public AFAMCutCrudesSCDCalibConfg()
        {
            _weightFactors = new Dictionary<string, double>();
            _initialGuess = new Dictionary<string, double[]>();
            //tolerance to stop
            _convTol = 0.0001;
            //Maximum number of iterations
            _maxIter = 1500;
            //Creep algorithm
            _creepOn = true;
            _creepMaxIter = 50;
            _creepStepSize = 0.1;
        }
        /// <summary>
        /// Uses the same defaults as the parameterless constructor, then fills the weight and guess
        /// dictionaries from the table's cuts. The two fill calls must come after _inputTable is
        /// assigned, or they return false and add nothing.
        /// </summary>
        public AFAMCutCrudesSCDCalibConfg(AFAMCutCrudesSCDCalibTowerInput inputTable)
        {
            _weightFactors = new Dictionary<string, double>();
            _initialGuess = new Dictionary<string, double[]>();
            //tolerance to stop
            _convTol = 0.0001;
            //Maximum number of iterations
            _maxIter = 1500;
            //Creep algorithm
            _creepOn = true;
            _creepMaxIter = 50;
            _creepStepSize = 0.1;
            _inputTable = inputTable;
      
            GetDefaultWeightFactors();
            GetInitialGuess();
        }
        /// <summary>
        /// Layout: version, then weight count and name/value pairs, then the five solver settings
        /// in field order, then guess count with each cut's name, array length and values.
        /// BinaryWriter length-prefixes each string. The writer is not disposed, so the caller's
        /// stream stays open.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter sw = new BinaryWriter(saveStream);
            sw.Write(_internalVersion);
            sw.Flush();
            sw.Write(_weightFactors.Count());
            for (int i = 0; i < _weightFactors.Count(); i++)
            {
                sw.Write(_weightFactors.ElementAt(i).Key);
                sw.Write(_weightFactors.ElementAt(i).Value);
            }
            sw.Flush();
            sw.Write(_convTol);
            sw.Write(_maxIter);
            sw.Write(_creepOn);
            sw.Write(_creepMaxIter);
            sw.Write(_creepStepSize);
            sw.Flush();
        
            if (_initialGuess != null)
            {
                sw.Write(_initialGuess.Count());
                for (int i = 0; i < _initialGuess.Count(); i++)
                {
                    sw.Write(_initialGuess.ElementAt(i).Key);
                    double[] data = _initialGuess.ElementAt(i).Value;
                    sw.Write(data.Count());
                    for (int j = 0; j < data.Count(); j++)
                    {
                        sw.Write(data[j]);
                    }                  
                }        
            }
        }

        /// <summary>
        /// Reads fields in exactly the order Save writes them; a stream that ends early makes
        /// BinaryReader throw EndOfStreamException. Both dictionaries are replaced rather than
        /// merged, and _inputTable is left as it was.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader sr = new BinaryReader(saveStream);
            int iver = sr.ReadInt32();
            Int32 count = sr.ReadInt32();
            _weightFactors = new Dictionary<string, double>();
            for (int i = 0; i < count; i++)
            {
                string name = sr.ReadString();

                double value = sr.ReadDouble();

                // A repeated name keeps its first value; later copies are read past and dropped.
                if (!_weightFactors.ContainsKey(name))
                {
                    _weightFactors.Add(name, value);
                }
            }
            _convTol = sr.ReadDouble();
            _maxIter = sr.ReadInt32();
            _creepOn = sr.ReadBoolean();
            _creepMaxIter = sr.ReadInt32();
            _creepStepSize = sr.ReadDouble();

            _initialGuess = new Dictionary<string, double[]>();
            // A version-1 stream ends after the solver settings. In that case the guess stays
            // empty here, and the InitialGuess getter can rebuild it from the input table.
            if (iver > 1)
            {
                count = sr.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string name = sr.ReadString();
                    Int32 datacount = sr.ReadInt32();
                    double[] data = new double[datacount];
                    for (int j = 0; j < datacount; j++)
                    {
                        data[j] = sr.ReadDouble();
                    }
                    if (!_initialGuess.ContainsKey(name))
                    {
                        _initialGuess.Add(name, data);
                    }
                }
            }
        }
        /// <summary>
        /// Updates only a factor that already exists, so the key must come from
        /// GetDefaultWeightFactors or Restore; an unknown name returns false and adds nothing.
        /// </summary>
        public bool ChangeWeightFactor(string ParamName, double value)
        {

            bool rbool = true;

            if (_weightFactors == null)
            {
                return false;
            }
            if (!_weightFactors.ContainsKey(ParamName))
            {
                return false;
            }
            _weightFactors[ParamName] = value;

            return rbool;

        }
        /// <summary>
        /// Adds one yield key per cut, then nine temperature keys per cut, so a cut named Naphtha
        /// gives "Naphtha:Yield" and "Naphtha:T1" through "Naphtha:T99". Existing keys are skipped,
        /// so a second call never overwrites values set through ChangeWeightFactor. Returns false
        /// when the table, its heavy stream or that stream's Cuts is null.
        /// </summary>
        public bool GetDefaultWeightFactors()
        {
            bool rbool = true;
            
            if (_inputTable == null)
            {
                return false;
            }
            if (_inputTable.HeavyStreamInput == null)
            {
                return false;
            }
            if (_inputTable.HeavyStreamInput.Cuts == null)
            {
                return false;
            }                
            if (_inputTable.HeavyStreamInput.Cuts.Cuts.Count() < 0)
            {
                return false;
            }
            
            for (int i = 0; i < _inputTable.HeavyStreamInput.Cuts.Cuts.Count(); i++)
            {
                string Cutname = _inputTable.HeavyStreamInput.Cuts.Cuts.ElementAt(i).Name;
                //because of the current structure of the input table do the yields individually
                    string prodprpname = string.Empty;                    
                    prodprpname += Cutname;
                    prodprpname += ":"; 
                    prodprpname += "Yield"; ;
                    double val = defaultFactorVal(prodprpname);
                    if (!_weightFactors.ContainsKey(prodprpname))
                    {
                        _weightFactors.Add(prodprpname, val);
                    }                
            }
  
            for (int i = 0; i < _inputTable.HeavyStreamInput.Cuts.Cuts.Count(); i++)
            {
                string Cutname = _inputTable.HeavyStreamInput.Cuts.Cuts.ElementAt(i).Name;
                //get the temperature fractions properties
                double[] TEMPFRACT = new double[]{1,5,10,30,50,70,90,95,99};
                for (int j = 0; j < TEMPFRACT.Count(); j++)
                {
                    string prppname = string.Empty;                    
                    prppname += Cutname;
                    prppname += ":";
                    prppname += "T";
                    prppname += TEMPFRACT[j].ToString();
                    double val = defaultFactorVal(prppname);
                    if (!_weightFactors.ContainsKey(prppname))
                    {
                        _weightFactors.Add(prppname, val);
                    }
                }
            }


            return rbool;
        }
        /// <summary>
        /// Picks the starting weight by substring tests on the whole key, and the first match wins:
        /// T5 and T95 give 1.0, Yield gives 1, and everything else gives 0.0. "Cut:T50" also
        /// contains "T5", so the T5 branch excludes "T50" and that key falls through to the T50
        /// branch. Because the cut name is part of the key, a name containing one of these
        /// substrings also steers the choice.
        /// </summary>
        private double defaultFactorVal(string propName)
        {
            double rval = 0.0;
            if (propName.Contains("T1"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("T5") && !propName.Contains("T50"))
            {
                rval = 1.0;
            }
            else if (propName.Contains("T10"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("T30"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("T50"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("T70"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("T90"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("T95"))
            {
                rval = 1.0;
            }
            else if (propName.Contains("T99"))
            {
                rval = 0.0;
            }
            else if (propName.Contains("Yield"))
            {
                rval = 1;
            }
            else
            {
                rval = 0.0;
            }
                        
            return rval;
        }
        /// <summary>
        /// Adds a new twelve-slot array for each cut not yet present, while existing cuts keep
        /// their arrays. Returns false on the same null checks as GetDefaultWeightFactors, and true
        /// otherwise, even when there are no cuts.
        /// </summary>
        public bool GetInitialGuess()
        {
            if (_inputTable == null)
            {
                return false;
            }
            if (_inputTable.HeavyStreamInput == null)
            {
                return false;
            }
            if (_inputTable.HeavyStreamInput.Cuts == null)
            {
                return false;
            }
            if (_inputTable.HeavyStreamInput.Cuts.Cuts.Count() < 0)
            {
                return false;
            }
                        
            for (int i = 0; i < _inputTable.HeavyStreamInput.Cuts.Cuts.Count(); i++)
            {
                string Cutname = _inputTable.HeavyStreamInput.Cuts.Cuts.ElementAt(i).Name;
                // The slots are ECP with its min and max, then SITOP at 20 with range 1 to 100,
                // then SIBOT the same, then ECPOFFSET with all three values at 0.0.
                double[] arr = new double[] { 0.0, 0.0, 0.0, 20, 1.0, 100, 20, 1.0, 100, 0.0, 0.0, 0.0 };
                //currently all of them are empty
                arr[0] = FEMPTY;
                arr[1] = FEMPTY;
                arr[2] = FEMPTY;
                if (!_initialGuess.ContainsKey(Cutname))
                {
                    _initialGuess.Add(Cutname, arr);
                }               
            }
            return true;
        }
        /// <summary>
        /// Upper-cases the parameter name to find its slot, so "sitop min" maps to index 4. The
        /// value is written into the stored array itself. Returns false for a missing cut or an
        /// unknown name.
        /// </summary>
        public bool ChangeInitialGuess(string ProdName, string ParamName, double value)
        {
            bool rbool = true;
            string[] paramnames = new string[] { "ECP", "ECP MIN", "ECP MAX", "SITOP", "SITOP MIN", "SITOP MAX", "SIBOT", "SIBOT MIN", "SIBOT MAX", "ECPOFFSET", "ECPOFFSET MIN", "ECPOFFSET MAX" };
            if (_initialGuess == null)
            {
                return false;
            }
            if (!_initialGuess.ContainsKey(ProdName))
            {
                return false;
            }
            double[] arr = _initialGuess[ProdName];
            int index = paramnames.ToList().IndexOf(ParamName.ToUpperInvariant());
            if (index > -1)
            {
                arr[index] = value;
            }
            else
            {
                return false;
            }
        

            return rbool;
        }
        /// <summary>
        /// Returns the live dictionary, so changes made through it reach Save.
        /// </summary>
        public Dictionary<string, double> WeightFactors
        {
            get
            {
                return _weightFactors;
            }
        }
        public double ConvTol
        {
            get
            {
                return _convTol;
            }
            set
            {
                _convTol = value;
            }
        }
        public int MaxIteration
        {
            get
            {
                return _maxIter;
            }
            set
            {
                _maxIter = value;
            }
        }
        public bool CreepStepParamOn
        {
            get
            {
                return _creepOn;
            }
            set
            {
                _creepOn = value;
            }
        }
        public int CreepMaxIter
        {
            get
            {
                return _creepMaxIter;
            }
            set
            {
                _creepMaxIter = value;
            }
        }
        public double CreepStepSize
        {
            get
            {
                return _creepStepSize;
            }
            set
            {
                _creepStepSize = value;
            }
        }       
        /// <summary>
        /// Refills from the input table when the dictionary is empty, for example after a version-1
        /// Restore; with no table, the result stays empty.
        /// </summary>
        public Dictionary<string, double[]> InitialGuess
        {
            get
            {
                if (_initialGuess == null || _initialGuess.Count() == 0)
                {
                    GetInitialGuess();
                }
                return _initialGuess;
            }
        }

        #region IAfamObject Members

        /// <summary>
        /// Created fresh for each instance and not saved, so a restored object keeps the identity
        /// it was created with.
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
