/*
 * Keeps a grid of property values with one row per cut and one column per property instance. It
 * stays aligned with its cut set and property list by subscribing to their change events and
 * rebuilding the grid on each insert, remove or move. The grid is created lazily by HasValues on
 * first access and seeded from the global ComponentsTable for non-hypo cuts and pure properties;
 * until it exists, the getters return null or nothing and the setters do nothing. Each mutation
 * calls SetDirty, which marks the owning assay, and raises TableChanged with either a forwarded
 * list event or a cell position. Tables can be copied, imported, merged and saved to or restored
 * from a binary stream in a fixed order.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// A table with cuts vs properties is itself owned by the Assay
    /// </summary>
    class AfamPropertiesForCutsTable : BelneLia.TorroRex.Infrastructure.IAfamPropertiesForCutsTable, BelneLia.TorroRex.Infrastructure.IAfamObject
    {
        /// <summary>
        /// Written as the first Int32 by Save; Restore reads it back but does not act on it.
        /// </summary>
        private const int _internalVersion = 1;
        /// <summary>
        /// Save writes null as an empty string, and Restore turns an empty string back into null,
        /// so null and empty cannot be told apart after a round trip.
        /// </summary>
        private string _tableSource;
        private AfamCutSet _cuts;
        private AfamPropertyInstanceList _properties;
        /// <summary>
        /// Rows follow the order of _cuts and columns the order of _properties; a null cell means
        /// no value. The grid stays null until HasValues builds it, and the list handlers reshape
        /// it only when it is non-null.
        /// </summary>
        private AfamPropertyValue[,] _values;
        /// <summary>
        /// Passed to each value created here and to the cut set and property list constructors.
        /// </summary>
        private AfamCase _case;
        /// <summary>
        /// Receives every SetDirty call, so each constructor sets it before its first SetDirty.
        /// </summary>
        private AfamAssay _assay;
        /// <summary>
        /// Kept in fields so Reset, Merge and Restore can detach exactly the delegate they
        /// attached.
        /// </summary>
        private CutSetChangedEventHandler _cutChangeHandler;
        private PropertyInstanceListChangedEventHandler _propChangeHandler;
        /// <summary>
        /// A single cached delegate, created by ValueChangeHandler, is attached to each value this
        /// class places in the grid.
        /// </summary>
        private PropertyValueChangedEventHandler _valueChangeHandler;

        /// <summary>
        /// Raised after the assay is marked dirty. It carries either the forwarded cut or property
        /// list event, or the row and column of one changed cell.
        /// </summary>
        public event TableChangedEventHandler TableChanged;

        public Guid uuid
        {
            get { return _ident; }
        }

        /// <summary>
        /// A new Guid is made for every instance and Save does not write it, so a copied or
        /// restored table gets a different uuid.
        /// </summary>
        private Guid _ident = Guid.NewGuid();

        #region Constructors

        /// <summary>
        /// Starts with an unnamed empty cut set and an empty property list. _values stays null, so
        /// HasValues builds and seeds the grid once both have entries.
        /// </summary>
        public AfamPropertiesForCutsTable(AfamCase afamCase, AfamAssay assay)
        {
            _case = afamCase;
            _assay = assay;
            _properties = new AfamPropertyInstanceList(_case, _assay); //owned by assay, not case
            if (_propChangeHandler == null) { _propChangeHandler = new PropertyInstanceListChangedEventHandler(_properties_ListChanged); }
            _properties.ListChanged += _propChangeHandler;
            _cuts = new AfamCutSet("", _case, _assay); //owned by assay, not case
            if (_cutChangeHandler == null) { _cutChangeHandler = new CutSetChangedEventHandler(_cuts_CutSetChanged); }
            _cuts.CutSetChanged += _cutChangeHandler;
            SetDirty();
        }

        /// <summary>
        /// Copies the cut set and property instances but not the values: _values stays null, so the
        /// grid is rebuilt on first access from ComponentsTable alone. Values entered by hand are
        /// not carried over; CopyTable uses the overload that copies them.
        /// </summary>
        public AfamPropertiesForCutsTable(AfamPropertiesForCutsTable other)
        {
            _case = other._case;
            _assay = other._assay;
            _tableSource = other._tableSource;
            _properties = new AfamPropertyInstanceList(other._properties, _case); //owned by assay, not case
            if (_propChangeHandler == null) { _propChangeHandler = new PropertyInstanceListChangedEventHandler(_properties_ListChanged); }
            _properties.ListChanged += _propChangeHandler;
            _cuts = new AfamCutSet(other._cuts.Name, other._cuts); // owned by assay, not case
            if (_cutChangeHandler == null) { _cutChangeHandler = new CutSetChangedEventHandler(_cuts_CutSetChanged); }
            _cuts.CutSetChanged += _cutChangeHandler;
            SetDirty();
        }

        public void InitializeOther(IAfamPropertiesForCutsTable otherInterface, IAfamAssay assayInterface)
        {
            // Both arguments are expected to be the concrete classes; otherwise the as-casts give
            // null and the first use of other throws NullReferenceException.
            AfamPropertiesForCutsTable other = otherInterface as AfamPropertiesForCutsTable;
            AfamAssay assay = assayInterface as AfamAssay;
            _case = other._case;
            _assay = assay;
            _tableSource = other._tableSource;
            _properties = new AfamPropertyInstanceList(other._properties, _case); //owned by assay, not case
            if (_propChangeHandler == null) { _propChangeHandler = new PropertyInstanceListChangedEventHandler(_properties_ListChanged); }
            _properties.ListChanged += _propChangeHandler;
            _cuts = new AfamCutSet(other._cuts.Name, other._cuts); // owned by assay, not case
            if (_cutChangeHandler == null) { _cutChangeHandler = new CutSetChangedEventHandler(_cuts_CutSetChanged); }
            _cuts.CutSetChanged += _cutChangeHandler;
            // The loop bounds come from the new cut set and list while the cells are read from
            // other._values, so the copies are expected to keep other's counts and order.
            if (other._values != null)
            {
                int cutcount = _cuts.Length;
                int propcount = _properties.Length;
                _values = new AfamPropertyValue[cutcount, propcount];
                for (int i = 0; i < cutcount; i++)
                {
                    for (int j = 0; j < propcount; j++)
                    {
                        AfamPropertyValue othervalue = other._values[i, j];
                        if (othervalue != null)
                        {
                            IAfamPropertyInstance propinstance = _properties[j];
                            // Each non-null cell becomes a new value owned by this case, with
                            // ValueChangeHandler attached so later edits raise TableChanged; empty
                            // cells stay null.
                            AfamPropertyValue newvalue = new AfamPropertyValue(othervalue, _case); //own by case
                            _values[i, j] = newvalue;
                            newvalue.PropertyValueChanged += ValueChangeHandler;
                        }
                    }
                }
            }
            SetDirty();
        }

        /// <summary>
        /// Imports a cut/property table from another assay, creating new cuts and property instances as needed
        /// </summary>
        /// <param name="other"></param>
        /// <param name="assay"></param>
        /// <param name="afamCase"></param>
        public AfamPropertiesForCutsTable(AfamPropertiesForCutsTable other, AfamAssay assay, AfamCase afamCase)
        {
            _case = afamCase;
            _assay = assay;
            _tableSource = other._tableSource;
            // Differs from InitializeOther in using the overloads that take the target assay and
            // case, so cuts and property instances are created for that assay; values are
            // deep-copied the same way.
            _properties = new AfamPropertyInstanceList(other._properties, _assay, _case); //owned by assay, not case
            if (_propChangeHandler == null) { _propChangeHandler = new PropertyInstanceListChangedEventHandler(_properties_ListChanged); }
            _properties.ListChanged += _propChangeHandler;
            _cuts = new AfamCutSet(other._cuts.Name, other._cuts, _assay, _case); // owned by assay, not case
            if (_cutChangeHandler == null) { _cutChangeHandler = new CutSetChangedEventHandler(_cuts_CutSetChanged); }
            _cuts.CutSetChanged += _cutChangeHandler;
            if (other._values != null)
            {
                int cutcount = _cuts.Length;
                int propcount = _properties.Length;
                _values = new AfamPropertyValue[cutcount, propcount];
                for (int i = 0; i < cutcount; i++)
                {
                    for (int j = 0; j < propcount; j++)
                    {
                        AfamPropertyValue othervalue = other._values[i, j];
                        if (othervalue != null)
                        {
                            IAfamPropertyInstance propinstance = _properties[j];
                            AfamPropertyValue newvalue = new AfamPropertyValue(othervalue, _case);
                            _values[i, j] = newvalue;
                            newvalue.PropertyValueChanged += ValueChangeHandler;
                        }
                    }
                }
            }
            SetDirty();
        }

         /// <summary>
         /// constructor for missing tables
         /// </summary>
         /// <param name="other"></param>
        /// <param name="assay"></param>
        public AfamPropertiesForCutsTable(AfamPropertiesForCutsTable other, AfamAssay assay)
        {
            // All copying, including the cell-by-cell copy of the grid, is done by
            // InitializeOther; CopyTable relies on this overload.
            InitializeOther(other, assay);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Holds no state of its own: dirtiness lives in the assay, so _assay must be set before
        /// this is called.
        /// </summary>
        public void SetDirty()
        {
            _assay.SetDirty();
        }

        public void Reset()
        {
            // Detaching from the old cut set and list before replacing them stops later changes to
            // the discarded objects from reshaping this table's grid; nulling the delegates makes
            // fresh ones get created below.
            if (_propChangeHandler != null) { _properties.ListChanged -= _propChangeHandler; }
            _propChangeHandler = null;
            if (_cutChangeHandler != null) { _cuts.CutSetChanged -= _cutChangeHandler; }
            _cutChangeHandler = null;
            // With the grid dropped, HasValues rebuilds and reseeds it once cuts and properties
            // are added again.
            _values = null;
            _properties = new AfamPropertyInstanceList(_case, _assay); //owned by assay, not case
            if (_propChangeHandler == null) { _propChangeHandler = new PropertyInstanceListChangedEventHandler(_properties_ListChanged); }
            _properties.ListChanged += _propChangeHandler;
            _cuts = new AfamCutSet("", _case, _assay); // owned by assay, not case
            if (_cutChangeHandler == null) { _cutChangeHandler = new CutSetChangedEventHandler(_cuts_CutSetChanged); }
            _cuts.CutSetChanged += _cutChangeHandler;
            SetDirty();
        }

        /// <summary>
        /// Returns the same delegate every time, so a value can be detached with exactly what was
        /// attached.
        /// </summary>
        private PropertyValueChangedEventHandler ValueChangeHandler
        {
            get
            {
                if (_valueChangeHandler == null) { _valueChangeHandler = new PropertyValueChangedEventHandler(_values_PropertyValueChanged); }
                return _valueChangeHandler;
            }
        }
        
        /// <summary>
        /// Runs after the cut set has changed, so _cuts.Length is already the new row count, and
        /// rebuilds _values to match. When _values is null there is nothing to reshape, but the
        /// event is still forwarded.
        /// </summary>
        private void _cuts_CutSetChanged(object sender, CutSetChangedEventArgs e)
        {
            if (_values != null)
            {
                if (e.ChangeType == CutSetChangeType.Insert)
                {
                    // Example: rows A,B,C with an insert at 1 give four rows A, null, B, C; rows
                    // after the insertion point are read one row back.
                    int num_props = _properties.Length;
                    int num_cuts = _cuts.Length;
                    int insert_at = e.NewIndex;
                    AfamPropertyValue[,] newvalues = new AfamPropertyValue[num_cuts, num_props];
                    for (int i = 0; i < num_cuts; i++)
                    {
                        for (int j = 0; j < num_props; j++)
                        {
                            if (i < insert_at)
                            {
                                newvalues[i, j] = _values[i, j];
                            }
                            else if (i == insert_at)
                            {
                                newvalues[i, j] = null;
                            }
                            else
                            {
                                newvalues[i, j] = _values[i - 1, j];
                            }
                        }
                    }

                    _values = newvalues;
                }

                if (e.ChangeType == CutSetChangeType.Remove)
                {
                    // Example: rows A,B,C,D with a removal at 1 give A,C,D; each row from the
                    // removal point on is read one row forward, which drops the removed row.
                    int num_props = _properties.Length;
                    int num_cuts = _cuts.Length;
                    int remove_at = e.OldIndex;
                    AfamPropertyValue[,] newvalues = new AfamPropertyValue[num_cuts, num_props];
                    for (int i = 0; i < num_cuts; i++)
                    {
                        for (int j = 0; j < num_props; j++)
                        {
                            if (i < remove_at)
                            {
                                newvalues[i, j] = _values[i, j];
                            }
                            else
                            {
                                newvalues[i, j] = _values[i + 1, j];
                            }
                        }
                    }
                    _values = newvalues;
                }

                if (e.ChangeType == CutSetChangeType.Change)
                {
                    int num_props = _properties.Length;
                    int num_cuts = _cuts.Length;
                    int old_pos = e.OldIndex;
                    int new_pos = e.NewIndex;
                    // Different old and new indices mean a move. Moving 1 to 3 in A,B,C,D,E: rows
                    // 1 and 2 read from 2 and 3 (shift 1), and row 3 takes old row 1, giving
                    // A,C,D,B,E. Moving 3 to 1 makes rows 2 and 3 shift -1, giving A,D,B,C,E.
                    if (old_pos != new_pos)
                    {
                        bool dir = new_pos > old_pos;
                        AfamPropertyValue[,] newvalues = new AfamPropertyValue[num_cuts, num_props];
                        for (int i = 0; i < num_cuts; i++) //This is a bit tricky to understand
                        {
                            int shift = 0; //We need to shift the cuts between the old and new, but not the cut being changed.
                            if (dir && i >= old_pos && i < new_pos)
                            {
                                shift = 1;
                            }
                            if (!dir && i > new_pos && i <= old_pos)
                            {
                                shift = -1;
                            }
                            for (int j = 0; j < num_props; j++)
                            {
                                if(i != new_pos)
                                { 
                                    newvalues[i, j] = _values[i + shift, j]; //get value from old
                                }
                                else
                                {
                                    newvalues[new_pos, j] = _values[old_pos, j]; //get value from old
                                }
                            }
                        }
                        _values = newvalues;
                    }
                    else
                    {
                        // Equal indices mean the cut was edited in place. For a non-hypo cut found
                        // in ComponentsTable, each pure property with a known value gets its cell
                        // replaced by a fresh value in the property's unit dimension; all other
                        // cells keep their values.
                        IAfamCutDescription cut = _cuts[new_pos];
                        if (!cut.isHypo)
                        {
                            ComponentsTable ctable = ComponentsTable.GetTable();
                            int foundcomp = ctable.FindComponent(cut.ComponentName);
                            if (foundcomp > -1)
                            {
                                for (int i = 0; i < num_props; i++)
                                {
                                    IAfamPropertyInstance propinst = _properties[i];
                                    if (propinst.Property.IsPureProperty)
                                    {
                                        int foundprop = ctable.FindProperty(propinst.Property.Name);
                                        if (foundprop > -1 && ctable.hasValue(foundcomp, foundprop))
                                        {
                                            AfamPropertyValue newvalue = new AfamPropertyValue(propinst.Property, _case); //Owned by Case
                                            newvalue.ValueSI = ctable.getRealValue(foundcomp, foundprop, propinst.Property.UnitDimensionName);
                                            _values[new_pos, i] = newvalue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //Forward event to anyone listening
            //
            SetDirty();
            // The wrapped cut event is forwarded after the grid is reshaped, so listeners see the
            // new layout.
            if (TableChanged != null) { TableChanged(this, new TableChangedEventArgs(e)); }
        }

        /// <summary>
        /// Column counterpart of the cut handler. The property list has already changed, so
        /// _properties.Length is the new column count.
        /// </summary>
        private void _properties_ListChanged(object sender, PropertyInstanceListChangedEventArgs e)
        {
            if (_values != null)
            {
                if (e.ChangeType == PropertyInstanceListChangeType.Insert)
                {
                    int num_props = _properties.Length;
                    int num_cuts = _cuts.Length;
                    int insert_at = e.NewIndex;
                    AfamPropertyValue[,] newvalues = new AfamPropertyValue[num_cuts, num_props];
                    //Create the new inactive property value objects
                    ComponentsTable ctable = ComponentsTable.GetTable();
                    for (int i = 0; i < num_cuts; i++)
                    {
                        bool haspurecomponent = !_cuts[i].isHypo;
                        int foundcomp = -1;
                        if (haspurecomponent)
                        {
                            foundcomp = ctable.FindComponent(_cuts[i].ComponentName);
                        }
                        for (int j = 0; j < num_props; j++)
                        {
                            if (j < insert_at)
                            {
                                newvalues[i, j] = _values[i, j];
                            }
                            else if (j == insert_at)
                            {
                                //Here is where we need to look up any pure-component values we already know for this property instance
                                newvalues[i, j] = null;
                                // The new column stays empty except where the cut is a known
                                // component and the property is pure with a value in
                                // ComponentsTable; there a value is built in the property's unit
                                // dimension.
                                if (foundcomp > -1)
                                {
                                    IAfamProperty prop = _properties[j].Property;
                                    if (prop.IsPureProperty)
                                    {
                                        int foundprop = ctable.FindProperty(prop.Name);
                                        if (foundprop > -1 && ctable.hasValue(foundcomp, foundprop))
                                        {
                                            AfamPropertyValue newvalue = new AfamPropertyValue(prop, _case);//Managed by Case
                                            newvalue.ValueSI = ctable.getRealValue(foundcomp, foundprop, prop.UnitDimensionName);
                                            newvalues[i, j] = newvalue;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Columns after the insertion point are read one column back.
                                // Example: P,Q with an insert at 1 give P, new, Q.
                                newvalues[i, j] = _values[i, j - 1];
                            }
                        }
                    }

                    _values = newvalues;
                }

                if (e.ChangeType == PropertyInstanceListChangeType.Remove)
                {
                    int num_props = _properties.Length;
                    int num_cuts = _cuts.Length;
                    // Example: columns P,Q,R with a removal at 0 give Q,R, each column from the
                    // removal point reading one column forward.
                    int remove_at = e.OldIndex;
                    AfamPropertyValue[,] newvalues = new AfamPropertyValue[num_cuts, num_props];
                    for (int i = 0; i < num_cuts; i++)
                    {
                        for (int j = 0; j < num_props; j++)
                        {
                            if (j < remove_at)
                            {
                                newvalues[i, j] = _values[i, j];
                            }
                            else
                            {
                                newvalues[i, j] = _values[i, j + 1];
                            }
                        }
                    }
                    _values = newvalues;
                }

                if (e.ChangeType == PropertyInstanceListChangeType.Change)
                {
                    int num_props = _properties.Length;
                    int num_cuts = _cuts.Length;
                    int old_pos = e.OldIndex;
                    int new_pos = e.NewIndex;
                    // Uses the same shift rule as for cuts, applied to columns: moving 0 to 2 in
                    // P,Q,R gives Q,R,P. An in-place change with equal indices leaves the values
                    // untouched here, while the cut handler reseeds pure values.
                    if (old_pos != new_pos)
                    {
                        bool dir = new_pos > old_pos;
                        AfamPropertyValue[,] newvalues = new AfamPropertyValue[num_cuts, num_props];
                        for (int i = 0; i < num_cuts; i++) //This is a bit tricky to understand
                        {
                            for (int j = 0; j < num_props; j++)
                            {
                                int shift = 0; //We need to shift the properties between the old and new, but not the property being changed.
                                if (dir && j >= old_pos && j < new_pos)
                                {
                                    shift = 1;
                                }
                                if (!dir && j > new_pos && j <= old_pos)
                                {
                                    shift = -1;
                                }
                                if(j != new_pos)
                                {
                                    newvalues[i, j] = _values[i, j + shift]; //get value from old
                                }
                                else
                                {
                                    newvalues[i, new_pos] = _values[i, old_pos]; //get value from old
                                }
                                
                            }
                        }
                        _values = newvalues;
                    }
                }
            }

            //Forward event to anyone listening
            SetDirty();
            if (TableChanged != null) { TableChanged(this, new TableChangedEventArgs(e)); }
        }

        /// <summary>
        /// The sender must be an AfamPropertyValue. A value does not know its own cell, so the
        /// handler scans every column whose instance uses the same property name. It raises a cell
        /// event for each cell whose value compares equal to the sender, so one change can report
        /// several cells or none.
        /// </summary>
        private void _values_PropertyValueChanged(object sender, EventArgs e)
        {
            // The assay is marked dirty even when nobody listens; the cell search only runs when
            // there are subscribers.
            SetDirty();
            if (TableChanged != null)
            {
                int cutcount = _cuts.Length;
                AfamPropertyValue value = (AfamPropertyValue)sender;
                IEnumerable<IAfamPropertyInstance> propinstances = _properties.PropertyInstancesForProperty(value.Property.Name);
                for (int i = 0; i < cutcount; i++)
                {
                    foreach (IAfamPropertyInstance pi in propinstances)
                    {
                        int foundinstancecol = _properties.IndexOf(pi);
                        AfamPropertyValue valueatij = _values[i, foundinstancecol];
                        if (valueatij != null)
                        {
                            if(value.CompareTo(valueatij) == 0)
                            {
                                TableChanged(this, new TableChangedEventArgs(i, foundinstancecol));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// HasValues is true when the table has cuts and properties; the values array is created on first use.
        /// This is used to defer initialization of the table's values until they are actually needed
        /// </summary>
        private bool HasValues
        {
            get
            {
                bool retval = false;
                // Returns false while either list is missing or empty, and then no grid is built;
                // every accessor that checks this silently does nothing.
                if (_cuts != null && _cuts.Length > 0 && _properties != null && _properties.Length > 0)
                {
                    // On the first true result the grid is allocated and seeded, so merely reading
                    // this property can mark the assay dirty.
                    if (_values == null)
                    {
                        SetDirty();
                        int cutcount = _cuts.Length;
                        int propcount = _properties.Length;
                        _values = new AfamPropertyValue[cutcount, propcount];
                        ComponentsTable ctable = ComponentsTable.GetTable();
                        for (int i = 0; i < cutcount; i++)
                        {
                            IAfamCutDescription cutdesc = _cuts[i];
                            // Only non-hypo cuts found in ComponentsTable, crossed with pure
                            // properties that have a stored value, get a seeded cell; every other
                            // cell starts null.
                            if (!cutdesc.isHypo)
                            {
                                int foundcomp = ctable.FindComponent(cutdesc.ComponentName);
                                if (foundcomp > -1)
                                {
                                    for (int j = 0; j < propcount; j++)
                                    {
                                        IAfamPropertyInstance propinst = _properties[j];
                                        if (propinst.Property.IsPureProperty)
                                        {
                                            int foundprop = ctable.FindProperty(propinst.Property.Name);
                                            if (foundprop > -1 && ctable.hasValue(foundcomp, foundprop))
                                            {
                                                AfamPropertyValue newvalue = new AfamPropertyValue(propinst.Property, _case); //Owned by Case
                                                // The instance's unit dimension name is used when it
                                                // has one; otherwise null is passed to the lookup.
                                                if (propinst.UnitDimension != null)
                                                {
                                                    newvalue.ValueSI = ctable.getRealValue(foundcomp, foundprop, propinst.UnitDimensionName);
                                                }
                                                else
                                                {
                                                    newvalue.ValueSI = ctable.getRealValue(foundcomp, foundprop, null);
                                                }
                                                _values[i, j] = newvalue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // True is returned even when nothing could be seeded, leaving a grid of nulls.
                    retval = true;
                }
                return retval;
            }
        }

        #endregion

        #region IAfamPropertiesForCutsTable

        public string TableSource
        {
            get
            {
                return _tableSource;
            }
            set
            {
                // Marks the assay dirty even when the new value equals the old one.
                SetDirty();
                _tableSource = value;
            }
        }

        public IAfamCutSet Cuts
        {
            get { return _cuts; }
        }

        public IAfamPropertyInstanceList Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// An iterator, so HasValues and the lookup run only when enumeration starts. Yields only
        /// filled cells for the cut; an unknown cut or a table without a grid yields nothing.
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamPropertyInstance, IAfamPropertyValue>> ValuesForCut(IAfamCutDescription cut)
        {
            if (HasValues)
            {
                int foundcut = _cuts.IndexOf(cut);
                if (foundcut > -1)
                {
                    for(int i = 0; i < _properties.Length; i++)
                    {
                        if (_values[foundcut, i] != null)
                        {
                            yield return new KeyValuePair<IAfamPropertyInstance, IAfamPropertyValue>(_properties[i], _values[foundcut, i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ValuesForCut, yields one pair for every cut. Empty cells get a new value of type
        /// Missing that is not stored in the grid, so repeated enumeration gives different
        /// placeholder objects. An unknown property yields nothing.
        /// </summary>
        public IEnumerable<KeyValuePair<IAfamCutDescription, IAfamPropertyValue>> ValuesForProperty(IAfamPropertyInstance property)
        {
            if(HasValues)
            {
                int foundprop = _properties.IndexOf(property);
                if(foundprop > -1)
                {
                    for(int i = 0; i < _cuts.Length; i++)
                    {
                        if(_values[i, foundprop] != null)
                        {
                            yield return new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(_cuts[i], _values[i, foundprop]);
                        }
                        else
                        {
                            AfamPropertyValue prop = new AfamPropertyValue();
                            prop.VType = AfamValueType.Missing;
                            yield return new KeyValuePair<IAfamCutDescription, IAfamPropertyValue>(_cuts[i], prop);
                        }
                    }
                }
            }
        }

        public IAfamPropertyValue this[IAfamCutDescription cut, IAfamPropertyInstance property]
        {
            // Returns null when the table has no grid or when the cut or the property instance is
            // not in this table.
            get
            {
                IAfamPropertyValue retval = null;
                if (HasValues)
                {
                    int indexcut = _cuts.IndexOf(cut);
                    int indexprop = _properties.IndexOf(property);
                    if (indexcut > -1 && indexprop > -1)
                    {
                        retval = _values[indexcut, indexprop];
                    }
                }
                return retval;
            }
            set
            {
                // Assigning null clears the cell, detaches its handler and raises a cell event
                // only if the cell held a value. Unknown cuts or properties, or a table without a
                // grid, make any assignment a no-op.
                if (HasValues)
                {
                    int indexcut = _cuts.IndexOf(cut);
                    int indexprop = _properties.IndexOf(property);
                    if (value == null)
                    {
                        if (indexcut > -1 && indexprop > -1 && _values[indexcut, indexprop] != null)
                        {
                            _values[indexcut, indexprop].PropertyValueChanged -= ValueChangeHandler;
                            _values[indexcut, indexprop] = null;
                            SetDirty();
                            if (TableChanged != null) { TableChanged(this, new TableChangedEventArgs(indexcut, indexprop)); }
                        }
                    }
                    else
                    {
                        // A non-null value must be an AfamPropertyValue whose property name and
                        // unit dimension name match those of the instance's property, otherwise
                        // AfamValueTypeException. This check runs before the indices are tested,
                        // so a mismatch throws even for a cut not in the table.
                        AfamPropertyValue new_value = (AfamPropertyValue)value;
                        IAfamProperty prop_p1 = new_value.Property;
                        IAfamProperty prop_p2 = property.Property;
                        if (prop_p1.Name != prop_p2.Name || prop_p1.UnitDimensionName != prop_p2.UnitDimensionName)
                        { throw new AfamValueTypeException(); }
                        if (indexcut > -1 && indexprop > -1)
                        {
                            // Detaching the old value keeps it from raising TableChanged after it
                            // has left the grid.
                            if (_values[indexcut, indexprop] != null) { _values[indexcut, indexprop].PropertyValueChanged -= ValueChangeHandler; }
                            _values[indexcut, indexprop] = new_value;
                            new_value.PropertyValueChanged += ValueChangeHandler;
                            SetDirty();
                            if (TableChanged != null) { TableChanged(this, new TableChangedEventArgs(indexcut, indexprop)); }
                        }
                    }
                }
            }
        }

        public IAfamPropertyValue this[int cutIndex, int propertyIndex]
        {
            get
            {
                IAfamPropertyValue retval = null;
                // Indices outside the current cut and property counts, or a table without a grid,
                // make the getter return null and the setter do nothing, with no exception.
                if (HasValues && cutIndex > -1 && cutIndex < _cuts.Length && propertyIndex > -1 && propertyIndex < _properties.Length)
                {
                    retval = _values[cutIndex, propertyIndex];
                }
                return retval;
            }
            set
            {
                if (HasValues && cutIndex > -1 && cutIndex < _cuts.Length && propertyIndex > -1 && propertyIndex < _properties.Length)
                {
                    if (value == null)
                    {
                        if (_values[cutIndex, propertyIndex] != null)
                        {
                            _values[cutIndex, propertyIndex].PropertyValueChanged -= ValueChangeHandler;
                            _values[cutIndex, propertyIndex] = null;
                            SetDirty();
                            if (TableChanged != null) { TableChanged(this, new TableChangedEventArgs(cutIndex, propertyIndex)); }
                        }
                    }
                    else
                    {
                        AfamPropertyValue new_value = (AfamPropertyValue)value;
                        IAfamProperty prop_p1 = new_value.Property;
                        IAfamProperty prop_p2 = _properties[propertyIndex].Property;
                        // The check uses the property instance of the target column, so the value
                        // must match that column's property name and unit dimension name.
                        if (prop_p1.Name != prop_p2.Name || prop_p1.UnitDimensionName != prop_p2.UnitDimensionName)
                        { throw new AfamValueTypeException(); }
                        if (_values[cutIndex, propertyIndex] != null) { _values[cutIndex, propertyIndex].PropertyValueChanged -= ValueChangeHandler; }
                        _values[cutIndex, propertyIndex] = new_value;
                        new_value.PropertyValueChanged += ValueChangeHandler;
                        SetDirty();
                        if (TableChanged != null) { TableChanged(this, new TableChangedEventArgs(cutIndex, propertyIndex)); }
                    }
                }
            }
        }


        /// <summary>
        /// Factory function for property value objects.
        /// Does not automatically add the values to the table, for that use the CreateAt functions.
        /// Object is owned by the table's case.
        /// </summary>
        /// <param name="baseProperty"></param>
        /// <returns></returns>
        public IAfamPropertyValue Create(IAfamProperty baseProperty)
        {
            // The new value is not placed in the grid; it only shares this table's case.
            return new AfamPropertyValue(baseProperty, _case);
        }

        public IAfamPropertyValue Create(IAfamPropertyInstance property)
        {
            // Builds the value from the property instance itself, passing false, rather than from
            // its base property; it is not placed in the grid.
            return new AfamPropertyValue(property, false, _case);
        }

        /// <summary>
        /// Convenience method for adding values to the table. See also <see cref="Create"/> 
        /// </summary>
        /// <param name="cutIndex"></param>
        /// <param name="propertyIndex"></param>
        /// <returns></returns>
        public IAfamPropertyValue CreateAt(int cutIndex, int propertyIndex)
        {
            // The list indexer is used before the table indexer checks any bounds. The value is
            // returned even when the assignment is ignored, for example with no grid or an
            // out-of-range cut index, so the caller may hold a value that is not in the table.
            IAfamPropertyValue retval = Create(_properties[propertyIndex]);
            this[cutIndex, propertyIndex] = retval;
            SetDirty();
            return retval;
        }

        public IAfamPropertyValue CreateAt(IAfamCutDescription cut, IAfamPropertyInstance property)
        {
            // Same as the index form: the value is returned even if the cut or property is unknown
            // or there is no grid and the indexer ignores it.
            IAfamPropertyValue retval = Create(property);
            this[cut, property] = retval;
            SetDirty();
            return retval;
        }
        #endregion

        /// <summary>
        /// Merge this object with an "other" object, either using this object's values or the other object's values when there
        /// are duplicates in the two objects. Two cut description objects are considered duplicates if they have the same
        /// component name (or both are hypo components) and the same breakpoint. For example 2005-T80F and 2005-T85F are not
        /// duplicates. Also 2005-T80F and T80F (from another assay) won't be considered duplicates by this method - those objects
        /// should be Normalized before they are merged.
        /// Many - many mappings between this object and the "other" object are possible. We only populate a new value for a cut/prop if
        /// it currently has no value, whether duplicate or not.
        /// </summary>
        /// <param name="other"></param>
        /// <param name="overwrite"></param>
        protected void Merge(AfamPropertiesForCutsTable other, bool overwrite)
        {
            // The handlers are detached while myMerge alters both lists, so the grid is rebuilt
            // once here and not by the list handlers. They are reattached on both exit paths.
            if (_propChangeHandler != null) { _properties.ListChanged -= _propChangeHandler; }
            if (_cutChangeHandler != null) { _cuts.CutSetChanged -= _cutChangeHandler; }

            //Create empty arrays/values and populate with this/other
            int my_prop_count = _properties.Length;
            // These counts are taken before myMerge, so they are this table's original row and
            // column counts; the merged counts come from the lengths of the two mapping arrays.
            int my_cut_count = _cuts.Length;
            int other_prop_count = other.Properties.Length;
            int other_cut_count = other.Cuts.Length;
            int[] prop_mapping = _properties.myMerge(other._properties);
            int[] cut_mapping = _cuts.myMerge(other._cuts);

            // With no values on either side, the merged lists alone define the table, and
            // HasValues builds a seeded grid later.
            if (_values == null && other._values == null) //if both are null, just add the cuts and properties directly, case closed
            { 
                _properties.ListChanged += _propChangeHandler;
                _cuts.CutSetChanged += _cutChangeHandler;
                SetDirty();
                return; 
            }

            int merged_prop_count = prop_mapping.Length;
            // The new grid has one row per merged cut and one column per merged property instance;
            // this table's original rows and columns keep their positions at the start.
            AfamPropertyValue[,] newvalues = new AfamPropertyValue[cut_mapping.Length, merged_prop_count];

            // The first pass fills this table's original cells. A partner in other is searched
            // with CompareTo only when the mapping marks the cut or property as BothNonDuplicate;
            // otherwise the other-side index is not used.
            for (int my_cut_i = 0; my_cut_i < my_cut_count; my_cut_i++)
            {
                // For rows not marked as duplicates no partner is searched and only this table's
                // value is kept.
                bool found_other_cut = false;
                int other_cut_i = my_cut_i;
                if(cut_mapping[my_cut_i] == (int)CutSetMergeMapping.BothNonDuplicate)
                {
                    AfamCutDescription my_cut = (AfamCutDescription)_cuts[my_cut_i];
                    for (int idx = 0; idx < other_cut_count; idx++)
                    {
                        IAfamCutDescription otherCut = other._cuts[idx];
                        if (my_cut.CompareTo(otherCut) == 0)
                        {
                            found_other_cut = true;
                            other_cut_i = idx;
                            break;
                        }
                    }
                }
                for (int my_prop_i = 0; my_prop_i < my_prop_count; my_prop_i++)
                {
                    int other_prop_i = my_prop_i;
                    bool found_other_prop = false;
                    if (prop_mapping[my_prop_i] == (int)PropertyInstanceMergeMapping.BothNonDuplicate)
                    {
                        AfamPropertyInstance my_prop = (AfamPropertyInstance)_properties[my_prop_i];
                        for (int idx = 0; idx < other_prop_count; idx++)
                        {
                            IAfamPropertyInstance otherProp = other._properties[idx];
                            if (my_prop.CompareTo(otherProp) == 0)
                            {
                                found_other_prop = true;
                                other_prop_i = idx;
                                break;
                            }
                        }
                    }
                    AfamPropertyValue myValue = _values != null ? _values[my_cut_i, my_prop_i] : null;
                    AfamPropertyValue otherValue = null;
                    // Other's value counts only when both a partner cut and a partner property
                    // were found and other has a grid.
                    if (found_other_cut & found_other_prop && other._values != null)
                    {
                        otherValue = other._values[other_cut_i, other_prop_i];
                    }
                    // Example: mine null and other's 5 gives 5; mine 3 and other's null gives 3;
                    // both present gives other's value with overwrite and mine without.
                    if (myValue == null || otherValue == null)
                    {
                        if(myValue != null)
                        {
                            newvalues[my_cut_i, my_prop_i] = myValue;
                        }
                        if(otherValue != null)
                        {
                            newvalues[my_cut_i, my_prop_i] = otherValue;
                        }
                    }
                    else
                    {
                        if (overwrite) { newvalues[my_cut_i, my_prop_i] = otherValue; }
                        else { newvalues[my_cut_i, my_prop_i] = myValue; }
                    }
                }
            }

            // The second pass copies other's cells that fall in a new row or a new column; cells
            // where both cut and property matched were settled in the first pass. These are
            // other's own value objects, not copies, and no handler is attached to them.
            if (other._values != null)
            {
                //now go over the other cut/prop pairs and set all the duplicates...
                int newcutindex = my_cut_count;
                for (int other_cut_i = 0; other_cut_i < other_cut_count; other_cut_i++)
                {

                    // Cuts of other with no match take rows from my_cut_count upward in the order
                    // they occur in other. With 3 own cuts and other cuts X (matching row 1), Y
                    // and Z, X maps to 1, Y to 3 and Z to 4. Columns follow the same rule,
                    // restarting at my_prop_count for each cut.
                    int foundcutindex = newcutindex;
                    bool addnewcut = true;
                    AfamCutDescription fcut = (AfamCutDescription)other._cuts[other_cut_i];
                    for (int i = 0; i < my_cut_count; i++)
                    {
                        IAfamCutDescription foundcut = _cuts[i];
                        if (fcut.CompareTo(foundcut) == 0)
                        {
                            foundcutindex = i;
                            addnewcut = false;
                            break;
                        }
                    }

                    int newpropindex = my_prop_count;
                    for (int other_prop_i = 0; other_prop_i < other_prop_count; other_prop_i++)
                    {
                        int foundpropindex = newpropindex;
                        bool addnewprop = true;
                        AfamPropertyInstance fprop = (AfamPropertyInstance)other._properties[other_prop_i];
                        for (int i = 0; i < my_prop_count; i++)
                        {
                            IAfamPropertyInstance foundprop = _properties[i];
                            if (fprop.CompareTo(foundprop) == 0)
                            {
                                foundpropindex = i;
                                addnewprop = false;
                                break;
                            }
                        }

                        if (addnewprop || addnewcut)
                        {
                            newvalues[foundcutindex, foundpropindex] = other._values[other_cut_i, other_prop_i];
                        }
                            
                        
                        if (addnewprop) { newpropindex += 1; }
                    }

                    if (addnewcut) { newcutindex += 1; }
                }
            }


            // The new grid replaces the old one only after both passes, and only then are the
            // handlers reattached.
            _values = newvalues;
            _properties.ListChanged += _propChangeHandler;
            _cuts.CutSetChanged += _cutChangeHandler;
            SetDirty();
        }

        public void Merge(IAfamPropertiesForCutsTable other)
        {
            // Keeps this table's value wherever both tables have one. The argument must be the
            // concrete class, or the cast throws InvalidCastException.
            Merge((AfamPropertiesForCutsTable)other, false);
        }

        public void MergeAndOverwrite(IAfamPropertiesForCutsTable other)
        {
            // Prefers the other table's value wherever both tables have one; the same cast rule
            // applies.
            Merge((AfamPropertiesForCutsTable)other, true);
        }

        #region IAfamObject

        /// <summary>
        /// Layout: version Int32, source string, the cut set, the property list, then for each cut
        /// row and each property column in that order a Boolean flag, followed by the value's data
        /// when true. For example, 2 cuts and 3 properties write 6 flags. Without a grid every flag
        /// is false.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            // The writer is not disposed, so the caller's stream stays open for the parts written
            // after it.
            BinaryWriter sW = new BinaryWriter(saveStream);
            sW.Write(_internalVersion);
            if (_tableSource == null) { sW.Write(""); } else { sW.Write(_tableSource); }
            // Flushing before the cut set writes to the stream directly keeps the header bytes
            // ahead of its data; the flush before each InternalSave does the same for the
            // preceding flag.
            sW.Flush();
            _cuts.Save(saveStream, dver);
            _properties.Save(saveStream, dver);
            int numCuts = _cuts.Cuts.Count();
            int numProps = _properties.PropertyInstances.Count();
            for (int cutIndex = 0; cutIndex < numCuts; cutIndex++)
            {
                for (int propIndex = 0; propIndex < numProps; propIndex++)
                {
                    AfamPropertyValue tableValue = null;
                    if (_values != null) { tableValue = _values[cutIndex, propIndex]; }
                    if (tableValue != null) { sW.Write(true); sW.Flush();  tableValue.InternalSave(saveStream, false, dver); }
                    else { sW.Write(false); }
                }
            }
        }

        public void Restore(Stream saveStream)
        {
            // Reads back what Save wrote, in the same order. _case and _assay must already be set,
            // since they are passed to the new cut set, list and values; this method does not call
            // SetDirty.
            BinaryReader sR = new BinaryReader(saveStream);
            int values_version = sR.ReadInt32(); //not using yet.
            string ts = sR.ReadString();
            if (ts.Length == 0) { _tableSource = null; } else { _tableSource = ts; }
            _cuts = new AfamCutSet("", _case, _assay);
            _cuts.Restore(saveStream);
            // The handler is attached only after the cut set is restored, so any events raised
            // while restoring do not reach this table; the property list below follows the same
            // order.
            if (_cutChangeHandler == null) { _cutChangeHandler = new CutSetChangedEventHandler(_cuts_CutSetChanged); }
            _cuts.CutSetChanged += _cutChangeHandler;
            _properties = new AfamPropertyInstanceList(_case, _assay);
            _properties.Restore(saveStream);
            if (_propChangeHandler == null) { _propChangeHandler = new PropertyInstanceListChangedEventHandler(_properties_ListChanged); }
            _properties.ListChanged += _propChangeHandler;

            int cutcount = _cuts.Cuts.Count();
            int propcount = _properties.PropertyInstances.Count();
            // The grid is always allocated here, even with zero cuts or properties, so HasValues
            // will not reseed restored empty cells from ComponentsTable.
            _values = new AfamPropertyValue[cutcount, propcount];
            for (int i = 0; i < cutcount; i++)
            {
                for (int j = 0; j < propcount; j++)
                {
                    bool exists = sR.ReadBoolean();
                    AfamPropertyValue value = null;
                    if (exists)
                    {
                        // Each value is built on the property of its column before its data is
                        // read, then attached to ValueChangeHandler.
                        value = new AfamPropertyValue(_properties.PropertyInstances.ElementAt(j).Property, _case);
                        value.InternalRestore(saveStream, false);
                        value.PropertyValueChanged += ValueChangeHandler;
                    }
                    _values[i, j] = value;
                }
            }
        }
        #endregion

        public IAfamPropertiesForCutsTable CopyTable()
        {
            // Uses the overload that goes through InitializeOther, so the copy shares this table's
            // case and assay but holds its own copy of every value.
            return (new AfamPropertiesForCutsTable(this, _assay));
        }
    }
}
