/*
 * Holds one row of a property cut table: a checked state, an optional formula, a map from strings
 * to strings and an optional numeric adjustment. It serializes them to a binary record. Optional
 * values are written behind a true/false presence marker, so null survives a save and restore,
 * unlike an empty string. Restore reads in the same order Save writes and fills the existing map
 * instead of replacing it.
 */
#region Using directives

using BelneLia.TorroRex.Infrastructure;
using SysIO = System.IO;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    ///  AfamPropertyCutTableInfo class
    /// </summary>
    internal class AfamPropertyCutTableInfo : IAfamPropertyCutTableInfo
    {
        #region Constants
        public const double FEMPTY = -32767.0;
        /// <summary>
        /// Written first, and Restore reads it, but no field depends on its value.
        /// </summary>
        private const int _internalVersion = 0;
        #endregion

        /// <summary>
        /// Not saved or copied, so every instance, restored or copied, has its own identifier.
        /// </summary>
        private System.Guid _ident = System.Guid.NewGuid();

        #region Internal members
        private bool _isChecked;
        private string _adjustmentFormula;
        private Dictionary<string, string> _indepPropInstDic;
        /// <summary>
        /// Null means no adjustment; Save records this with a false marker rather than a number.
        /// </summary>
        private double? _adjustValue;
        #endregion

        #region Internal Constructor  

        /// <summary>
        /// Initializes a new instance of the AfamPropertyCutTableInfo class.
        /// </summary>
        public AfamPropertyCutTableInfo()
        {
            _isChecked = false;
            _adjustmentFormula = null;
            _indepPropInstDic = new Dictionary<string,string>();           
            _adjustValue = null; 
        }

        /// <summary>
        /// Initializes a new copy instance of the AfamPropertyCutTableInfo class.
        /// </summary>
        /// <param name="other">AfamPropertyCutTableInfo object to be cloned</param>
        public AfamPropertyCutTableInfo(AfamPropertyCutTableInfo other)
        {
            _isChecked = other._isChecked;
            _adjustmentFormula = other._adjustmentFormula;
            // The copy gets its own map with the same pairs, and a null source map becomes an
            // empty map.
            _indepPropInstDic = new Dictionary<string, string>();
            if (other._indepPropInstDic != null)
            {
                for (int i = 0; i < other._indepPropInstDic.Count(); ++i)
                {
                    _indepPropInstDic.Add(other._indepPropInstDic.ElementAt(i).Key,other._indepPropInstDic.ElementAt(i).Value);
                }
            }
            _adjustValue = other._adjustValue;
        }
        #endregion

        #region IAfamObject members
        public System.Guid uuid
        {
            get
            {
                return _ident;
            }
        }
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new System.NotImplementedException();
        }
        public System.Guid ObjectType
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }
        public void Save(SysIO.Stream saveStream, double dver = -1)
        {
            SysIO.BinaryWriter writer = new SysIO.BinaryWriter(saveStream);
            // The writer is not disposed, so the caller's stream stays open.
            writer.Write(_internalVersion);
            writer.Flush();

            // start write data
            writer.Write(_isChecked);
            // The marker keeps a null formula apart from an empty one; a null formula writes only
            // false, while "" writes true and then an empty string.
            if (_adjustmentFormula == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                writer.Write(_adjustmentFormula);
            }
            writer.Flush();

            // write Indep-PropertyInstance dic
            writer.Write(_indepPropInstDic.Count());
            // The map must be non-null here, because Count() is called on it above. For example,
            // {"a": "b"} writes the count 1, then "a", "b".
            if (_indepPropInstDic.Count() > 0)
            {
                for (int i = 0; i < _indepPropInstDic.Count(); ++i)
                {
                    writer.Write(_indepPropInstDic.ElementAt(i).Key);
                    writer.Write(_indepPropInstDic.ElementAt(i).Value);
                }
            }

            // write custom adjust value
            if (_adjustValue == null)
            {
                // For example, AdjustmentValue 1.5 ends the record with true, then 1.5; null ends
                // it with false alone.
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                writer.Write(_adjustValue.Value);
            }
        }
        public void Restore(SysIO.Stream saveStream)
        {
            SysIO.BinaryReader reader = new SysIO.BinaryReader(saveStream);
            // The version value is read to keep the stream aligned but is not otherwise consulted.
            var ver = reader.ReadInt32();

            // start read data
            _isChecked = reader.ReadBoolean();
            // A false marker leaves the formula unchanged, so restoring into a used instance keeps
            // any earlier formula.
            if(reader.ReadBoolean())
            {
                _adjustmentFormula = reader.ReadString();
            }

            // read Indep-PropertyInstance dic
            int indepPropInstCount = reader.ReadInt32();
            // The pairs are added to the current map, so entries already present stay. A key that
            // is already present makes Add throw.
            if (indepPropInstCount > 0)
            {
                for (int i = 0; i < indepPropInstCount; ++i)
                {
                    string indep = reader.ReadString();
                    string inst = reader.ReadString();
                    _indepPropInstDic.Add(indep, inst);
                }
            }

            // read custom adjust value
            if (reader.ReadBoolean())
            {
                // As with the formula, a false marker keeps the current value instead of clearing
                // it to null.
                _adjustValue = reader.ReadDouble();
            }
        }
        #endregion

        #region Public properties

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
            }
        }
        public string AdjustmentFormula
        {
            get
            {
                return _adjustmentFormula;
            }
            set
            {
                _adjustmentFormula = value;
            }
        }
        /// <summary>
        /// Exposes the live map; setting it to null makes a later Save or Restore throw, since both
        /// use the map directly.
        /// </summary>
        public Dictionary<string,string> IndependentPropertyInstanceDic
        {
            get
            {
                return _indepPropInstDic;
            }
            set
            {
                _indepPropInstDic = value;
            }
        }
        public double? AdjustmentValue
        {
            get
            {
                return _adjustValue;
            }
            set
            {
                _adjustValue = value;
            }
        }
        #endregion
    }

}
