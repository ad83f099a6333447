/*
 * Keeps a bulk table and a distillation table of properties for cuts for one assay. Each is built
 * with default contents the first time its getter is read, deep-copied by the copy constructor,
 * and written to or read from a binary stream. The getters seed a table only while its field is
 * null, so a table that was restored or copied keeps its contents and is not seeded again. Save
 * and Restore share one layout: an Int32 version, then for each table a presence flag followed by
 * that table's own data. Both constructors need the owning case and assay, and every table is
 * built with them.
 */
using System;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamAssayFlashAssay : IAfamAssayFlashAssay
    {
        /// <summary>
        /// Written as the first Int32 of every Save, and read back first by Restore.
        /// </summary>
        const int _internalVersion = 1;
        protected AfamCase _case;
        protected AfamAssay _assay;
        protected AfamPropertiesForCutsTable _bulkTable;
        protected AfamPropertiesForCutsTable _distTable;

        /// <summary>
        /// Copied by the copy constructor, but neither written by Save nor set by Restore.
        /// </summary>
        protected Boolean _bFlashAssayInputExist;

        /// <summary>
        /// Set by a field initializer, so each instance, including one made by the copy
        /// constructor, gets its own Guid rather than the source's.
        /// </summary>
        private Guid _ident = Guid.NewGuid();

        /// <summary>
        /// Constructor
        /// </summary>
        public AfamAssayFlashAssay(AfamCase afamCase, AfamAssay assay)
        {
            _bulkTable = null;
            _distTable = null;

            _case = afamCase;
            _assay = assay;

            _bFlashAssayInputExist = false;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public AfamAssayFlashAssay(AfamAssayFlashAssay other, AfamCase afamCase, AfamAssay assay)
        {
            _case = afamCase;
            _assay = assay;
            // Each present table is rebuilt against the new case and assay, not the source's. A
            // null table stays null and is seeded with defaults the first time the copy's getter
            // reads it.
            if (other._bulkTable == null)
            {
                _bulkTable = null;
            }
            else
            {
                _bulkTable = new AfamPropertiesForCutsTable(other._bulkTable, _assay, _case);
            }
            if (other._distTable == null)
            {
                _distTable = null;
            }
            else
            {
                _distTable = new AfamPropertiesForCutsTable(other._distTable, _assay, _case);
            }
            _bFlashAssayInputExist = other._bFlashAssayInputExist;
        }

        /// <summary>
        /// BulkTable
        /// </summary>
        public IAfamPropertiesForCutsTable BulkTable
        {
            get
            {
                // Lazy creation: the first read builds and seeds the table, and later reads return
                // the same object.
                if (_bulkTable == null)
                {
                    CreateBulkTable();
                }
                return _bulkTable;
            }
        }
        public Boolean bFlashAssayInputExist
        {
            get
            {
                return _bFlashAssayInputExist;
            }
            set
            {
                if (_bFlashAssayInputExist != value)
                {
                    _bFlashAssayInputExist = value;
                }
            }
        }
        /// <summary>
        /// Create Bulk Table
        /// </summary>
        private void CreateBulkTable()
        {
            // Reached only through BulkTable while the field is null, so the defaults are added
            // once to a fresh table.
            if (_bulkTable == null)
            {
                _bulkTable = new AfamPropertiesForCutsTable(_case, _assay);
            }
            // Two properties and one cut named WholeCrude are seeded. The distillation table gets
            // the same cut name and the same lower and upper temperature values.
            _bulkTable.Properties.CreatePropertyInstance("StdLiquidDensity");
            _bulkTable.Properties.CreatePropertyInstance("SulfurByWt");           
            IAfamCutDescription cut1 = _bulkTable.Cuts.CreateCut();
            cut1.Name = "WholeCrude";
            cut1.LowerTemperature.ValueSI = -12345F;
            cut1.UpperTemperature.ValueSI = 12345F;
        }
        /// <summary>
        /// DistillatonTable
        /// </summary>
        public IAfamPropertiesForCutsTable DistillationTable
        {
            get
            {
                if (_distTable == null)
                {
                    CreateDistillationTable();
                }
                return _distTable;
            }
        }
        /// <summary>
        /// Create Distilaltion Table
        /// </summary>
        private void CreateDistillationTable()
        {
            if (_distTable == null)
            {
                _distTable = new AfamPropertiesForCutsTable(_case, _assay);
            }
            IAfamCutDescription cut1 = _distTable.Cuts.CreateCut();
            cut1.Name = "WholeCrude";
            cut1.LowerTemperature.ValueSI = -12345F;
            cut1.UpperTemperature.ValueSI = 12345F;

            // Nine instances of one property name are added, all with method TBP. They differ only
            // in Parameter, which takes the values 0, 5, 10, 30, 50, 70, 90, 95 and 100, in that
            // order.
            IAfamPropertyInstance propertyInstance1 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance1.Method = "TBP";
            propertyInstance1.Parameter.ValueSI = 0;
            IAfamPropertyInstance propertyInstance2 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance2.Method = "TBP";
            propertyInstance2.Parameter.ValueSI = 5;
            IAfamPropertyInstance propertyInstance3 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance3.Method = "TBP";
            propertyInstance3.Parameter.ValueSI = 10;
            IAfamPropertyInstance propertyInstance4 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance4.Method = "TBP";
            propertyInstance4.Parameter.ValueSI = 30;
            IAfamPropertyInstance propertyInstance5 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance5.Method = "TBP";
            propertyInstance5.Parameter.ValueSI = 50;
            IAfamPropertyInstance propertyInstance6 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance6.Method = "TBP";
            propertyInstance6.Parameter.ValueSI = 70;
            IAfamPropertyInstance propertyInstance7 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance7.Method = "TBP";
            propertyInstance7.Parameter.ValueSI = 90;
            IAfamPropertyInstance propertyInstance8 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance8.Method = "TBP";
            propertyInstance8.Parameter.ValueSI = 95;
            IAfamPropertyInstance propertyInstance9 = _distTable.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
            propertyInstance9.Method = "TBP";
            propertyInstance9.Parameter.ValueSI = 100;
        }
        /// <summary>
        /// Save 
        /// </summary>
        public void Save(Stream saveStream, Double dver = -1)
        {
            // The writer is not disposed. Disposing a BinaryWriter closes the stream under it, and
            // saveStream belongs to the caller and is also written to by the tables.
            BinaryWriter writer = new BinaryWriter(saveStream);

            // Stream layout: Int32 version, bool, the bulk table's data only if that bool is true,
            // bool, the distillation table's data only if that bool is true.
            writer.Write(_internalVersion);
            writer.Flush();
            if (_bulkTable == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                // The table writes straight to saveStream, and dver is passed through to it
                // unchanged.
                _bulkTable.Save(saveStream, dver);
            }
            writer.Flush();
            if (_distTable == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                _distTable.Save(saveStream, dver);
            }
            writer.Flush();
        }
        /// <summary>
        /// Restore
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            // Reading this Int32 moves past the version written by Save, so the two flag reads
            // that follow line up with the stream.
            Int32 version = reader.ReadInt32();

            // A true flag gives a new empty table that is filled from the stream. A false flag
            // sets the field to null, so the next getter call seeds that table with defaults.
            if (reader.ReadBoolean() == true)
            {
                // The table is built with the constructor rather than CreateBulkTable, so the
                // stored contents are not mixed with default cuts or properties.
                _bulkTable = new AfamPropertiesForCutsTable(_case, _assay);
                _bulkTable.Restore(saveStream);
            }
            else
            {
                _bulkTable = null;
            }
            if (reader.ReadBoolean() == true)
            {
                _distTable = new AfamPropertiesForCutsTable(_case, _assay);
                _distTable.Restore(saveStream);
            }
            else
            {
                _distTable = null;
            }
        }
        /// <summary>
        /// Indentifier
        /// </summary>
        public Guid uuid
        {
            get
            {
                return _ident;
            }
        }

        /// <summary>
        /// Compare
        /// </summary>
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// ObjectType
        /// </summary>
        public Guid ObjectType
        {
            get { throw new NotImplementedException(); }
        }

    }
}
