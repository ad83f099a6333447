/*
 * Holds a table of text values indexed by component (row) and property (column), with each name
 * mapped to its position in the order it was added. GetTable builds one shared instance on first
 * use by passing an embedded resource stream to Restore, and ResetTable drops it so the next
 * GetTable reads the resource again. Values are stored as text and parsed on every read with the
 * invariant culture. A null cell reads as a missing-value sentinel, and real values can be
 * converted to SI through the unit table. Save and Restore share one binary layout: a version
 * number, component names, property names, then every cell row by row.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;


namespace BelneLia.TorroRex.AfamData
{
    class ComponentsTable
    {

        /// <summary>
        /// Component names in row order; a name's position here is the row number kept for it in
        /// _componentIndices.
        /// </summary>
        List<string> _components = new List<string>();
        List<string> _properties = new List<string>();
        /// <summary>
        /// Name-to-index maps filled together with the lists by AddComponent, AddProperty and
        /// Restore; Dictionary.Add throws on a repeated name, so names stay unique.
        /// </summary>
        Dictionary<string, int> _componentIndices = new Dictionary<string, int>();
        Dictionary<string, int> _propertyIndices = new Dictionary<string, int>();
        
        
        /// <summary>
        /// Every parse goes through this culture, so stored text such as "1.5" reads as 1.5
        /// whatever the current culture is.
        /// </summary>
        CultureInfo InvC = CultureInfo.InvariantCulture;
        /// <summary>
        /// The unit in which stored values of each dimension are held; getRealValue converts from
        /// this unit to SI, and a dimension not listed here is returned as stored.
        /// </summary>
        Dictionary<string, string> _unitLabels = new Dictionary<string, string>() { { "Length", "m" }, { "Percent", "%" }, { "Pressure", "kPa" }, { "Temperature", "K" } };

        /// <summary>
        /// Written first by Save; Restore reads it and discards it.
        /// </summary>
        const int _internalVersion = 1;
        /// <summary>
        /// Cells indexed [component, property], where null means no value; created by the indexer's
        /// first write, sized from the counts at that moment, or by Restore.
        /// </summary>
        string[,] _values;
        int _numberOfComponents;
        int _numberOfProperties;

        /// <summary>
        /// The shared instance handed out by GetTable.
        /// </summary>
        static ComponentsTable theTable;

        /// <summary>
        /// Sentinels that getRealValue and getIntegerValue return for a cell with no value.
        /// </summary>
        const double rmiss = 1.0e+35;
        const int imiss = 9999999;
          
        /// <summary>
        /// Get the component table.  If it does not exist it is created from
        /// the saved table.  If it already exists, it is returned.
        /// </summary>
        public static ComponentsTable GetTable()
        {
            // theTable is assigned before the resource is looked up, so if the resource is missing
            // this call returns null while theTable stays an empty table, and later calls return
            // that empty table.
            if (theTable == null)
            {
                theTable = new ComponentsTable();

                // Manifest resource name of an embedded table written in the layout Restore reads.
                string tpath = "BelneLia.TorroRex.AfamData.componentTable.dat";
                
                Stream instrm = Assembly.GetExecutingAssembly().GetManifestResourceStream(tpath);
                if (instrm == null)
                {
                    return null;
                }
                theTable.Restore(instrm);
            }
            return theTable;
        }

        public static void ResetTable()
        {
            // The next GetTable builds a new instance from the resource.
            theTable = null;
        }

        public double RealMissing { get { return rmiss; } }
        public int IntegerMissing { get { return imiss; } }

        public int NumberOfComponents
        {
            get { return _numberOfComponents; }
            set { _numberOfComponents = value; }
        }
        public int NumberOfProperties
        {
            get { return _numberOfProperties; }
            set { _numberOfProperties = value; }
        }

        /// <summary>
        /// Write-only cell access: set both counts before the first write, since the array is sized
        /// then; a write at or past a count is ignored, e.g. with 3 components and 2 properties,
        /// this[3, 0] does nothing.
        /// </summary>
        public string this[int iComp, int iProp]
        {
            set
            {
                if (_values == null) { _values = new string[_numberOfComponents, _numberOfProperties]; }
                if (iComp < _numberOfComponents && iProp < _numberOfProperties)
                {
                    _values[iComp, iProp] = value;
                }
            }
        }

        /// <summary>
        /// True only when the array exists, both indices are below their counts and the cell is not
        /// null.
        /// </summary>
        public bool hasValue(int iComp, int iProp)
        {
            if (_values == null) { return false; }
            if (iComp < _numberOfComponents && iProp < _numberOfProperties)
            {
                return _values[iComp, iProp] != null;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Parses the cell, then converts it only when unitDimensionName is non-empty and listed in
        /// _unitLabels, e.g. "Pressure" with stored "101.325" goes through the unit table's kPa
        /// entry to SI; a null or empty name returns the parsed value. It throws
        /// IndexOutOfRangeException when no cells exist or an index reaches its count.
        /// </summary>
        public double getRealValue(int iComp, int iProp, string unitDimensionName)
        {
            if (_values == null) { throw new IndexOutOfRangeException(); }
            if (iComp < _numberOfComponents && iProp < _numberOfProperties)
            {
                string s = _values[iComp, iProp];
                if (s == null)
                {
                    // A missing cell returns the sentinel without any unit conversion.
                    return rmiss;
                }
                double result = double.Parse(s, InvC);

                double converted = result;
                if (unitDimensionName != null)
                {
                    if (unitDimensionName.Length > 0)
                    {
                        Infrastructure.IAfamUnitDimension d = AfamUnitTable.GetTable().FindDimension(unitDimensionName);
                        if (_unitLabels.ContainsKey(unitDimensionName))
                        {
                            converted = d.FindValue(_unitLabels[unitDimensionName]).ConvertToSI(result);
                        }
                        else
                        {
                            converted = result;
                        }
                    }
                }
                return converted;
            } else {
                throw new IndexOutOfRangeException();
            }
        }

        public string getStringValue(int iComp, int iProp)
        {
            if (_values == null) { throw new IndexOutOfRangeException(); }
            if (iComp < _numberOfComponents && iProp < _numberOfProperties)
            {
                return _values[iComp, iProp];
            } else {
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Same index rules as getRealValue; the cell text must be an integer, since int.Parse
        /// rejects text such as "1.5".
        /// </summary>
        public int getIntegerValue(int iComp, int iProp)
        {
            if (_values == null) { throw new IndexOutOfRangeException(); }
            if (iComp < _numberOfComponents && iProp < _numberOfProperties)
            {
                string s = _values[iComp, iProp];
                if (s == null)
                {
                    return imiss;
                }
                return int.Parse(s, InvC);
            } else {
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// The new property takes the next column index, equal to the current count; a repeated
        /// name throws from Dictionary.Add before the list or count changes.
        /// </summary>
        public void AddProperty(string name)
        {
            _propertyIndices.Add(name, _properties.Count);
            _properties.Add(name);
            _numberOfProperties++;
        }

        /// <summary>
        /// The new component takes the next row index, equal to the current count; a repeated name
        /// throws before anything changes.
        /// </summary>
        public void AddComponent(string name)
        {
            _componentIndices.Add(name, _components.Count);
            _components.Add(name);
            _numberOfComponents++;
        }

        public int FindProperty(string name)
        {
            // Returns -1 for an unknown name.
            if (!_propertyIndices.ContainsKey(name))
            {
                return -1;
            }
            return _propertyIndices[name];
        }

        public int FindComponent(string name)
        {
            if (!_componentIndices.ContainsKey(name))
            {
                return -1;
            }
            return _componentIndices[name];
        }

        public IList<string> Components { get { return _components; } }
        public IList<string> Properties { get { return _properties; } }

        /// <summary>
        /// This method sends this object's data to the supplied output
        /// Stream, for later saving in a subsequent session.
        /// </summary>
        /// <param name="saveStream">The stream to save the data stream</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);

            writer.Write(_internalVersion);                       // save the internal version number for compatibility
            // Each name is written as a length-prefixed string by BinaryWriter.Write(string),
            // after its Int32 count.
            writer.Write(_numberOfComponents);
            for (int i = 0; i < _numberOfComponents; i++)
            {
                writer.Write(_components[i]);
            }

            writer.Write(_numberOfProperties);
            for (int i = 0; i < _numberOfProperties; i++)
            {
                writer.Write(_properties[i]);
            }

            // Cells go row by row with the component index outer, matching Restore's loops; a null
            // cell is written as an empty string, so after Restore an empty value and a missing
            // one are the same.
            for (int i = 0; i < _numberOfComponents; i++)
            {
                for (int j = 0; j < _numberOfProperties; j++)
                {
                    if (_values[i, j] == null)
                    {
                        writer.Write("");
                    }
                    else
                    {
                        writer.Write(_values[i, j]);
                    }
                }
            }
        }

        /// <summary>
        /// This method restores saves property objects from the supplied
        /// input Stream.
        /// </summary>
        /// <param name="saveStream">The stream to restore the data stream</param>
        public void Restore(Stream saveStream)
        {
            // Appends to the existing lists and maps and overwrites both counts, so names already
            // present before the call remain and a repeated name throws.
            BinaryReader reader = new BinaryReader(saveStream);
            reader.ReadInt32();      // just throwaway - used for compatibility

            _numberOfComponents = reader.ReadInt32();
            for (int i = 0; i < _numberOfComponents; i++)
            {
                string name = reader.ReadString();
                _componentIndices.Add(name, i);
                _components.Add(name);
            }

            _numberOfProperties = reader.ReadInt32();
            AfamPropertyList apropt = AfamPropertyList.GetTable();
            for (int i = 0; i < _numberOfProperties; i++)
            {
                string name = reader.ReadString();
                _propertyIndices.Add(name, i);
                _properties.Add(name);
                Infrastructure.IAfamProperty aprop = apropt.Find(name);
            }

            // Sized from the counts just read, replacing any earlier cells.
            _values = new string[_numberOfComponents, _numberOfProperties];

            for (int j = 0; j < _numberOfComponents; j++)
            {
                for (int i = 0; i < _numberOfProperties; i++)
                {
                    string s = reader.ReadString();
                    // Empty strings become null cells again, undoing how Save writes missing
                    // cells.
                    if (s.Length > 0)
                    {
                        _values[j, i] = s;
                    }
                }
            }
        }
    }
}
