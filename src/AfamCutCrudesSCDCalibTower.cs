using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMCutCrudesSCDCalibTower : IAfamCutCrudesSCDCalibTower
    {
        #region Constructor
        /// <summary>
        /// Construct empty tower config, input, calibration config and calibration results
        /// </summary>
        public AFAMCutCrudesSCDCalibTower()
        {
            _towerConfg = new AFAMCutCrudesSCDCalibTowerConfg();
            _input = new AFAMCutCrudesSCDCalibTowerInput();
            _calibConfg = new AFAMCutCrudesSCDCalibConfg();
            _calibResults = new AFAMCutCrudesSCDCalibResults();
        }

        /// <summary>
        /// Construct interior pointer to the name, config, input and calibration config
        /// </summary>
        /// <param name="afamcase">Instance of IAfamCase</param>
        /// <param name="cutcrudes">Instance of IAfamCutCrudes</param>
        /// <param name="thetower">Instance of IAfamCutCrudesTower</param>
        public AFAMCutCrudesSCDCalibTower(IAfamCase afamcase, IAfamCutCrudes cutcrudes,
            IAfamCutCrudesTower thetower)
        {
            _thecase = afamcase;
            _thecutcrudes = cutcrudes;
            _name = thetower.Name;

            _towerConfg = new AFAMCutCrudesSCDCalibTowerConfg(cutcrudes, thetower);
            // The case is cast to AfamCase, so passing any other IAfamCase implementation throws
            // an InvalidCastException.
            _input = new AFAMCutCrudesSCDCalibTowerInput((IAfamCase)(AfamCase)afamcase, _towerConfg);
            _calibConfg = new AFAMCutCrudesSCDCalibConfg((AFAMCutCrudesSCDCalibTowerInput)_input);
            _calibResults = new AFAMCutCrudesSCDCalibResults((AFAMCutCrudesSCDCalibTowerInput)_input);

            // assume this is the first tower, change as feed stream is defined
            _isFirstTower = true;
            _feedStreamName = string.Empty;

            // Check the cuts to see if a feed stream is defined, if so,
            // this tower is not the first tower
            for (int j = 0; j < thetower.CutList.Cuts.Count(); j++)
            {
                IAfamCutCrudesTowerCut Cut = thetower.CutList.Cuts.ElementAt(j);

                if (Cut.Type == AFAMCutCrudesTowerCutType.FeedStreamCut)
                {
                    _isFirstTower = false;
                    _feedStreamName = Cut.Name;
                    break;
                }
            }

            // A flow of -1 marks the feed stream flow as not yet set.
            _feedStreamFlow = -1;
            _feedStreamDist = new Dictionary<double, double>();
        }

        #endregion

        #region Interface

        /// <summary>
        /// Get/set name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Returns the tower input object
        /// </summary>
        public IAfamCutCrudesSCDCalibTowerInput TowerInput
        {
            get { return _input; }
        }

        /// <summary>
        /// Returns the calibration configuration object
        /// </summary>
        public IAfamCutCrudesSCDCalibConfg TowerCalibConfiguration
        {
            get { return _calibConfg; }
        }

        /// <summary>
        /// Returns the tower configuration object
        /// </summary>
        public IAfamCutCrudesSCDCalibTowerConfg TowerConfiguration
        {
            get { return _towerConfg; }
        }

        /// <summary>
        /// Returns the tower calibration object
        /// </summary>
        public IAfamCutCrudesSCDCalibResults TowerCalibResults
        {
            get 
            {
                return _calibResults; 
            }
        }

        /// <summary>
        /// Testing if this tower is the first tower in the tower configuration by front feed
        /// </summary>
        public bool IsFirstTower
        {
            get { return _isFirstTower; }
            set { _isFirstTower = value; }
        }

        /// <summary>
        /// Get/Set the name of the tower's feed stream
        /// </summary>
        public string FeedStreamName
        {
            get { return _feedStreamName; }
            set { _feedStreamName = value; }
        }

        /// <summary>
        /// Get/Set the flow of the tower's feed stream
        /// </summary>
        public double FeedStreamFlow
        {
            get { return _feedStreamFlow; }
            set { _feedStreamFlow = value; }
        }

        /// <summary>
        /// Get/Set the true boiling point curve of the tower's feed stream
        /// </summary>
        public Dictionary<double, double> FeedStreamDist
        {
            get { return _feedStreamDist; }
            set { _feedStreamDist = value; }
        }

        /// <summary>
        /// Interface implementation, save data into stream
        /// </summary>
        public void Save(System.IO.Stream saveStream, double dver = -1)
        {
            BinaryWriter saveWriter = new BinaryWriter(saveStream);

            saveWriter.Write(_internalVersion);
            saveWriter.Flush();
            
            // The name is written between the version and the sub-objects, and Restore must read
            // it in the same position.
            saveWriter.Write(_name); //unique id

            _towerConfg.Save(saveStream, dver);
            saveWriter.Flush();
            _input.Save(saveStream, dver);
            saveWriter.Flush();
            _calibConfg.Save(saveStream, dver);
            saveWriter.Flush();
            _calibResults.Save(saveStream, dver);
            saveWriter.Flush();
        }

        /// <summary>
        /// Interface implementation, restore data from stream
        /// </summary>
        /// <param name="saveStream">stream to be restored</param>
        public void Restore(System.IO.Stream saveStream)
        {
            BinaryReader saveReader = new BinaryReader(saveStream);
            int ver = saveReader.ReadInt32();

            _name = saveReader.ReadString();

            _towerConfg.Restore(saveStream);
            _input.Restore(saveStream);
            _calibConfg.Restore(saveStream);

            // Calibration results are only present in version 2 and later streams; for version 1
            // data the results object built in the constructor is kept.
            if ( ver > 1 )
                _calibResults.Restore(saveStream);
        }

        /// <summary>
        /// Generates initial guess for Calib of tuning params
        /// </summary>
        /// <param name="method">Generation method</param>
        /// <returns>boolean indicating success</returns>
        public bool GenerateCalibInitialGuess(int method = 0)
        {
            if (_thecase == null)
                return false;

            // Requires the case to be an AfamCase; any other implementation throws an
            // InvalidCastException here.
            return ((AfamCase)_thecase).Calculator().GenerateSCDCalibInitialGuess(_thecase, this, method);
        }

        /// <summary>
        /// Transfer tuning parameters to distillationinfo
        /// </summary>
        public bool TransferTuningParams()
        {
            if (_thecutcrudes == null)
                return false;

            // The cast requires the AfamCutCrudes implementation and fails for any other
            // IAfamCutCrudes.
            AfamCutCrudes thecutcrudes = (AfamCutCrudes) _thecutcrudes;
            if (_thecutcrudes.CrdFractionationList == null
                || _thecutcrudes.CrdFractionationList.Count() == 0)
                return false;

            for (int i = 0; i < _calibResults.TunedParam.Count(); i++)
            {
                string cutname = _calibResults.TunedParam.ElementAt(i).Key;
                double[] Params = _calibResults.TunedParam.ElementAt(i).Value;

                // Only parameter sets of exactly three values are applied; index 1 becomes the top
                // value and index 2 the bottom value, and index 0 is not used here.
                if (Params != null && Params.Count() == 3)
                {
                    BelneLia.TorroRex.Infrastructure.IAfamCutCrudesFracModelInfo info = 
                        thecutcrudes.FindFracModelInfo(cutname);
                    // Cuts with no matching fractionation model are skipped, and true is still
                    // returned when nothing was updated.
                    if (info != null)
                    {
                        info.SITop = Params[1];
                        info.SIBottom = Params[2];
                    }
                }                
            }            

            return true;
        }
        #endregion

        #region Interior data
        private const int _internalVersion = 2;

        private string _name = string.Empty;
        private BelneLia.TorroRex.Infrastructure.IAfamCutCrudesSCDCalibTowerConfg _towerConfg;
        private BelneLia.TorroRex.Infrastructure.IAfamCutCrudesSCDCalibTowerInput _input;
        private BelneLia.TorroRex.Infrastructure.IAfamCutCrudesSCDCalibConfg _calibConfg;
        private BelneLia.TorroRex.Infrastructure.IAfamCutCrudesSCDCalibResults _calibResults;
        private IAfamCase _thecase;
        private IAfamCutCrudes _thecutcrudes;
        private bool _isFirstTower;
        private string _feedStreamName;
        private double _feedStreamFlow;
        private Dictionary<double, double> _feedStreamDist;
        private System.Guid _ident = System.Guid.NewGuid();

        #endregion

        #region IAfamObject Interface

        /// <summary>
        /// unique identifier
        /// </summary>
        public Guid uuid { get { return _ident; } }

        /// <summary>
        /// Compares the passed object with the current object.
        /// </summary>
        /// <param name="other">The instance to compare.</param>
        /// <param name="currentPath">The 'path' of the current parent object that contains this object.</param>
        /// <returns>The array of difference. In case of passed object is null or of different type this
        /// function returns an array with one element to indicate the difference.</returns>
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Retrieves the GUID that denotes this type of AFAM Object.
        /// </summary>
        public System.Guid ObjectType
        {
            get { throw new NotImplementedException(); }
        }
        #endregion

         
    }
}
