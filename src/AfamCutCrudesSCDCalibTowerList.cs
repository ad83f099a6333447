using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMCutCrudesSCDCalibTowerList : IAfamCutCrudesSCDCalibTowerList
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public AFAMCutCrudesSCDCalibTowerList()
        {
            _towers = new Dictionary<string, IAfamCutCrudesSCDCalibTower>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theAfamCase">An instance of IAfamCase</param>
        /// <param name="theCutCrudes">An instance of IAfamCutCrudes</param>
        public AFAMCutCrudesSCDCalibTowerList(IAfamCase theAfamCase, IAfamCutCrudes theCutCrudes)
        {
            _thecase = theAfamCase;
            _theCutCrudes = theCutCrudes;
            _towers = new Dictionary<string, IAfamCutCrudesSCDCalibTower>();

            // Without a cut-crudes object or its tower list, the calibration list is left empty.
            if (_theCutCrudes == null)
                return;
            if (_theCutCrudes.TowerList == null)
                return;

            for (int i = 0; i < _theCutCrudes.TowerList.Towers.Count(); i++)
            {
                IAfamCutCrudesTower tower = _theCutCrudes.TowerList.Towers.ElementAt(i);
                CreateTower(tower);
            }            
        }

        #endregion

        #region Interface

        /// <summary>
        /// Returns all the calibration scd tower objects
        /// </summary>
        public Dictionary<string, IAfamCutCrudesSCDCalibTower> Towers
        {
            get { return _towers; }
        }

        /// <summary>
        /// Create a calibration scd tower object, the corresponding tower based on tower instance
        /// should exist in IAfamCutCrudes tower list.
        /// </summary>
        /// <param name="tower">Instance of IAfamCutCrudesTower, input tower, only name, the column cuts
        /// of the tower will be used.
        /// </param>
        /// <returns>Instance of IAfamCutCrudesSCDCalibTower, corresponding calibration scd tower</returns>
        public IAfamCutCrudesSCDCalibTower CreateTower(IAfamCutCrudesTower tower)
        {
            // Returns null without a case, so the list built from an empty constructor cannot
            // create towers.
            if (_thecase == null)
                return null;

            IAfamCutCrudesSCDCalibTower calibtower = new AFAMCutCrudesSCDCalibTower(_thecase, _theCutCrudes,
                 tower);
            // An existing entry with the same name is kept, but a new calibration tower is still
            // built and returned; that returned tower is not the one stored in the list.
            if (!_towers.ContainsKey(tower.Name))
            {
                _towers.Add(tower.Name, calibtower);
            }

            return calibtower;
        }

        /// <summary>
        /// Remove a calibration tower by tower name
        /// </summary>
        /// <param name="towername">Tower name</param>
        /// <returns>true, if successful, false, otherwise</returns>
        public bool RemoveTower(string towername)
        {
            if (!_towers.ContainsKey(towername))
                return false;

            _towers.Remove(towername);

            return true;
        }

        /// <summary>
        /// Update tower list
        /// </summary>
        /// <param name="towername">Tower name</param>
        /// <param name="tower">New tower</param>
        /// <returns>true if successful, false, otherwise</returns>
        public bool UpdateTower(string towername, IAfamCutCrudesSCDCalibTower tower)
        {
            if (!_towers.ContainsKey(towername))
                return false;

            _towers[towername] = tower;

            return true;
        }

        /// <summary>
        /// unique identifier
        /// </summary>
        public Guid uuid { get { return _ident; } }

        /// <summary>
        /// Interface implementation, save data into stream
        /// </summary>
        public void Save(System.IO.Stream saveStream, double dver = -1)
        {
            BinaryWriter saveWriter = new BinaryWriter(saveStream);

            saveWriter.Write(_internalVersion);
            if (_towers != null)
            {
                 int count = _towers.Count();
                 saveWriter.Write(count);

                 for (int i = 0; i < count; ++i)
                 {
                     // Each entry is written as its name followed by the tower data, which is the
                     // order Restore reads them back in.
                     saveWriter.Write(_towers.ElementAt(i).Key);
                     _towers.ElementAt(i).Value.Save(saveStream, dver);
                 }
            }
            else
            {
                saveWriter.Write(0);
            }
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

            int count = saveReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = saveReader.ReadString();
                // The source tower is looked up by the saved name in the cut-crudes tower list.
                IAfamCutCrudesTower tower = _theCutCrudes.TowerList.Towers.FirstOrDefault(t => t.Name == name);
                // A new tower is built from the case and cut-crudes given to this list, so both
                // must be set before Restore is called. A saved tower no longer in that list is
                // read through a stand-in tower of the same name, so the stream stays in step,
                // and is then left out.
                IAfamCutCrudesSCDCalibTower calibtower = new AFAMCutCrudesSCDCalibTower(_thecase, _theCutCrudes,
                     tower ?? new AFAMCutCrudesTower(name));
                calibtower.Restore(saveStream);
                if (tower == null)
                    continue;
                // A restored tower replaces any entry already stored under the same name.
                if (_towers.ContainsKey(name))
                {
                    _towers[name] = calibtower;
                }
                else
                {
                    _towers.Add(name, calibtower);
                }
            }

        }
        #endregion

        #region Internal data

        private const int _internalVersion = 1;

        private IAfamCase _thecase;
        private IAfamCutCrudes _theCutCrudes;
        private Dictionary<string, IAfamCutCrudesSCDCalibTower> _towers = new Dictionary<string, IAfamCutCrudesSCDCalibTower>();
        private System.Guid _ident = System.Guid.NewGuid();

        #endregion

        #region IAfamObject Interface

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
