/*
 * Holds the ordered property instances that belong to one case or one assay, and tells listeners
 * and the owner when the list changes. Every path that adds an instance (the copy constructors,
 * the create methods, merge and restore) subscribes the list's single handler to that instance's
 * PropertyInstanceChanged, and the remove methods unsubscribe it. This way, edits inside an
 * instance come back as a Change notice on ListChanged. Change tracking goes through
 * SetInputChanged, which marks the case dirty only when no assay is set, while SetDirty marks the
 * assay or else the case. Instances are matched by CompareTo, and Save and Restore share one
 * layout: a version number, a count, then each property name followed by that instance's own data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// What myMerge reports for an instance of the merged list: 3 where it stands in both lists.
    /// </summary>
    internal enum PropertyInstanceMergeMapping
    {
        BothNonDuplicate = 3
    }

    internal class AfamPropertyInstanceList : IAfamPropertyInstanceList
    {
        /// <summary>
        /// Written first by Save; Restore reads it back and discards it without checking it.
        /// </summary>
        private const int _internalVersion = 0;
        /// <summary>
        /// Positions in this list are what IndexOf, the indexer, PropertyInstanceIndexForUUID and
        /// the ListChanged indexes refer to. list_PropertyInstanceChanged and myMerge replace it
        /// with a new List object rather than editing it in place.
        /// </summary>
        private List<AfamPropertyInstance> _propertyInstances;
        private AfamCase _case;
        private AfamAssay _assay;
        /// <summary>
        /// Created the first time an instance needs subscribing, or in the copy constructors. The
        /// same delegate is used for += and -=, so unsubscribing removes exactly what was added.
        /// </summary>
        private PropertyInstanceChangedEventHandler _propertyInstanceChanged;

        /// <summary>
        /// Raised after the list has changed for Add, Remove and Change notices, but before
        /// anything changes for a Merge notice.
        /// </summary>
        public event PropertyInstanceListChangedEventHandler ListChanged;

        /// <summary>
        /// Generated per list object, so a list built by a copy constructor gets its own
        /// identifier, not the source's.
        /// </summary>
        private readonly Guid _ident = Guid.NewGuid();

        public AfamPropertyInstanceList()
        {

        }

        /// <summary>
        /// Starts empty; no handler delegate exists until the first instance is added.
        /// </summary>
        public AfamPropertyInstanceList(AfamCase afamCase, AfamAssay assay)
        {
            _case = afamCase;
            _assay = assay;
            _propertyInstances = new List<AfamPropertyInstance>();
            // Marks the assay, or the case when there is no assay, as dirty, so creating a list
            // counts as a change to its owner.
            SetDirty();
        }

        /// <summary>
        /// Copies each instance of other, passing this list and myAfamCase to the copy while
        /// keeping other's assay. The copies are subscribed here, so their later edits reach this
        /// list rather than other.
        /// </summary>
        public AfamPropertyInstanceList(AfamPropertyInstanceList other, AfamCase myAfamCase)
        {
            _case = myAfamCase;
            _assay = other._assay;
            _propertyInstances = new List<AfamPropertyInstance>(other._propertyInstances.Count);
            _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
            foreach (AfamPropertyInstance pi in other._propertyInstances)
            {
                AfamPropertyInstance afamPropertyInstance = new AfamPropertyInstance(pi, this, _case);
                _propertyInstances.Add(afamPropertyInstance);
                afamPropertyInstance.PropertyInstanceChanged += _propertyInstanceChanged;
            }
            SetDirty();
        }

        /// <summary>
        /// Same as the previous constructor, except that the copies and this list take the supplied
        /// assay instead of other's.
        /// </summary>
        public AfamPropertyInstanceList(AfamPropertyInstanceList other, AfamAssay assay, AfamCase afamCase)
        {
            _case = afamCase;
            _assay = assay;
            _propertyInstances = new List<AfamPropertyInstance>(other._propertyInstances.Count);
            _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
            foreach (AfamPropertyInstance pi in other._propertyInstances)
            {
                AfamPropertyInstance afamPropertyInstance = new AfamPropertyInstance(pi, this, _assay, _case);
                _propertyInstances.Add(afamPropertyInstance);
                afamPropertyInstance.PropertyInstanceChanged += _propertyInstanceChanged;
            }
            SetDirty();
        }

        /// <summary>
        /// Unlike SetDirty, this does nothing when an assay is set. Only a list with no assay
        /// passes input changes on to its case, and with neither set nothing is marked.
        /// </summary>
        public void SetInputChanged()
        {
            if (_assay == null)
            {
                if (_case != null)
                {
                    _case.SetDirty();
                }
            }
        }

        /// Marks the owning assay, or else the owning case, as Dirty
        public void SetDirty()
        {
            if (_assay == null)
            {
                if (_case != null)
                {
                    _case.SetDirty();
                }
            }
            else
            {
                _assay.SetDirty();
            }
        }

        /// <summary>
        /// Gets the number of AfamPropertyInstances
        /// </summary>
        public int Length
        {
            get
            {
                return _propertyInstances.Count;
            }
        }

        /// <summary>
        /// Implements the Indexer to access the AfamPropertyInstance list
        /// It should be used without modifying the properties within AfamPropertyInstance
        /// </summary>
        public IAfamPropertyInstance this[int i]
        {
            get
            {
                // An index outside 0 to Length-1 returns null rather than throwing, so callers
                // must check the result.
                if (i > -1 && i < _propertyInstances.Count())
                {
                    return _propertyInstances.ElementAt(i);
                }
                return null;
            }
        }

        public IEnumerable<IAfamPropertyInstance> PropertyInstances
        {
            // Hands out the list itself, not a copy. After a handler or merge swaps in a new list,
            // a reference obtained earlier still points at the old one.
            get { return _propertyInstances; }
        }

        /// <summary>
        /// Find the index of the first PropertyInstance matching the given property
        /// </summary>
        /// <param name="property">PropertyInstance to find</param>
        /// <returns>A zero based index to the first occurance of the property.  Any value
        /// less then zero is a failure to find the property.</returns>
        public int IndexOf(IAfamPropertyInstance property)
        {
            int ndx = -1;
            int i = 0;
            foreach (AfamPropertyInstance pi in _propertyInstances)
            {
                // Entries with no Property can never match, but they still count toward the
                // returned position.
                if (pi.Property == null)
                {
                    i++;
                    continue;
                }
                // The first match wins. With [A, B, B2] where B2 compares equal to B, searching
                // for B2 returns 1.
                if (pi.CompareTo(property) == 0)
                {
                    ndx = i;
                    break;
                }
                i++;
            }
            return ndx;
        }

        /// <summary>
        /// Enumerate all PropertyInstances matching the given property name
        /// </summary>
        /// <param name="propertyName">Property name to find</param>
        /// <returns>The PropertyInstances matching the specified property name</returns>
        public IEnumerable<IAfamPropertyInstance> PropertyInstancesForProperty(string propertyName)
        {
            // The body runs lazily, so nothing is compared until the caller enumerates. Adding or
            // removing instances during that enumeration makes the List enumerator throw.
            foreach (AfamPropertyInstance pi in _propertyInstances)
            {
                // String.CompareTo is a culture-sensitive, case-sensitive comparison against each
                // instance's property name.
                if (pi.Property.Name.CompareTo(propertyName) == 0)
                {
                    yield return pi;
                }
            }
        }

        /// <summary>
        /// Remove a particular PropertyInstance from the list.  The PropertyInstance is compared
        /// by value in the list; no implicit relationship between PropertyInstance and Properties
        /// is used for this method.  The value matched does include a units value.
        /// </summary>
        /// <param name="property">PropertyInstance to remove from the list.</param>
        /// <returns>Returns true if the PropertyInstance is removed, or false if the PropertyInstance
        /// was not found in the list.</returns>
        public bool RemovePropertyInstance(IAfamPropertyInstance property)
        {
            // Counts positions up to the match so the Remove notice can carry the removed index.
            int todelete = 0;
            foreach (AfamPropertyInstance pi in _propertyInstances)
            {
                // Removing inside this foreach works only because the method returns straight
                // after; advancing the enumerator over the changed list would throw.
                if (pi.CompareTo(property) == 0)
                {
                    if (_propertyInstances.Remove(pi))
                    {
                        // Unsubscribes only when Remove reports that it removed the entry.
                        pi.PropertyInstanceChanged -= _propertyInstanceChanged;
                    }
                    SetInputChanged();
                    if (ListChanged != null)
                    {
                        // The old index is the removed position and the new index is -1, the same
                        // shape RemovePropertyInstanceAt uses.
                        ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Remove, todelete, -1));
                    }
                    return true;
                }
                todelete++;
            }
            return false;
        }

        public bool RemovePropertyInstanceAt(int index)
        {
            // An out-of-range index returns false with no change and no event.
            if (index < 0 || index >= _propertyInstances.Count())
            {
                return false;
            }
            // Read before RemoveAt so the removed instance can still be unsubscribed.
            AfamPropertyInstance pi = _propertyInstances.ElementAt(index);
            _propertyInstances.RemoveAt(index);
            pi.PropertyInstanceChanged -= _propertyInstanceChanged;
            SetInputChanged();
            if (ListChanged != null)
            {
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Remove, index, -1));
            }

            return true;
        }

        //no change tracking
        public bool RemovePropertyInstanceAtBB(int index)
        {
            // Same checks and unsubscribe as RemovePropertyInstanceAt, but the owner is not marked
            // and ListChanged is not raised.
            if (index < 0 || index >= _propertyInstances.Count())
            {
                return false;
            }
            AfamPropertyInstance pi = _propertyInstances.ElementAt(index);
            _propertyInstances.RemoveAt(index);
            pi.PropertyInstanceChanged -= _propertyInstanceChanged;
            return true;
        }

        public int PropertyInstanceIndexForUUID(Guid uuid)
        {
            int ndx = -1;
            int i = 0;
            foreach (AfamPropertyInstance api in _propertyInstances)
            {
                // Matches the instance's own uuid, not its property, and returns the first
                // position or -1.
                if (api.uuid == uuid)
                {
                    ndx = i;
                    break;
                }
                i++;
            }
            return ndx;
        }

        public IAfamPropertyInstance CreatePropertyInstanceNoUpdate(string propertyName)
        {
            // The instance is still added, subscribed and reported to the owner; only the
            // ListChanged notice is skipped.
            return CreatePropertyInstance(propertyName, false);
        }

        public IAfamPropertyInstance CreatePropertyInstance(string propertyName)
        {
            return CreatePropertyInstance(propertyName, true);
        }

        /// <summary>
        /// Returns null, adding nothing, when the new instance has no Property or that property has
        /// no GroupName.
        /// </summary>
        public IAfamPropertyInstance CreatePropertyInstance(string propertyName, bool doListChanged)
        {
            // Create a clean property instance
            AfamPropertyInstance pi = new AfamPropertyInstance(_case, _assay, this, propertyName);
            if (pi == null)
            {
                return null;
            }

            // Test if everything's right
            if (pi.Property == null)
            {
                return null;
            }

            if (pi.Property.GroupName == null)
            {
                return null;
            }

            // Bookkeep
            _propertyInstances.Add(pi);
            // Raised after the add but before the instance is subscribed and before the owner is
            // marked. The new index comes from IndexOf, which returns the first entry comparing
            // equal to pi. If an equal instance is already listed, the notice names that earlier
            // position rather than the end.
            if (ListChanged != null && doListChanged)
            {
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Add, -1, IndexOf(pi)));
            }
            if (_propertyInstanceChanged == null)
            {
                _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
            }
            pi.PropertyInstanceChanged += _propertyInstanceChanged;
            SetInputChanged();
            return pi;
        }

        /// <summary>
        /// Create a new PropertyInstance for this property with a non-default method
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns>The newly created PropertyInstance.</returns>
        public IAfamPropertyInstance CreatePropertyInstance(string propertyName, string MethodName)
        {
            // Create a clean property instance
            AfamPropertyInstance pi = new AfamPropertyInstance(_case, _assay, this, propertyName);
            if (pi == null)
            {
                return null;
            }
            // Test if everything's right
            if (pi.Property == null)
            {
                return null;
            }

            // A null or empty MethodName keeps the method the instance was constructed with.
            if (!String.IsNullOrEmpty(MethodName))
            {
                pi.Method = MethodName;
            }

            // Bookkeep
            _propertyInstances.Add(pi);
            // Unlike the overload taking doListChanged, this one does not check GroupName and
            // always raises ListChanged when there are listeners.
            if (ListChanged != null)
            {
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Add, -1, IndexOf(pi)));
            }
            if (_propertyInstanceChanged == null)
            {
                _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
            }
            pi.PropertyInstanceChanged += _propertyInstanceChanged;
            SetInputChanged();
            return pi;
        }

        public IAfamPropertyInstance CreatePropertyInstance(string propertyName, string MethodName, string unit)
        {
            // Create a clean property instance
            AfamPropertyInstance pi = new AfamPropertyInstance(_case, _assay, this, propertyName);
            if (pi == null)
            {
                return null;
            }
            // Test if everything's right
            if (pi.Property == null)
            {
                return null;
            }

            if (!String.IsNullOrEmpty(MethodName))
            {
                pi.Method = MethodName;
            }

            // The unit is looked up by name in the instance's unit dimension only when a unit is
            // given and the instance already has a unit value; otherwise UnitValue stays as
            // constructed.
            if (!String.IsNullOrEmpty(unit) && pi.UnitValue != null)
            {
                pi.UnitValue = pi.UnitDimension.FindValue(unit);
            }

            // Bookkeep
            _propertyInstances.Add(pi);
            if (ListChanged != null)
            {
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Add, -1, IndexOf(pi)));
            }
            if (_propertyInstanceChanged == null)
            {
                _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
            }
            pi.PropertyInstanceChanged += _propertyInstanceChanged;
            SetInputChanged();
            return pi;
        }

        /// <summary>
        /// Builds an instance for the given case only. It is not added to this list or subscribed,
        /// and no event or dirty mark follows. The cast requires ICase to be an AfamCase, or it
        /// throws InvalidCastException.
        /// </summary>
        public IAfamPropertyInstance CreatePropertyInstance(IAfamCase ICase, string propertyName)
        {
            // Create a clean property instance
            AfamPropertyInstance pi = new AfamPropertyInstance((AfamCase)ICase, propertyName);
            if (pi == null)
            {
                return null;
            }
            // Test if everything's right
            if (pi.Property == null)
            {
                return null;
            }
            return pi;
        }

        public IAfamPropertyInstance CreatePropertyInstanceAt(string propertyName, int index)
        {
            // Create a clean property instance
            AfamPropertyInstance pi = new AfamPropertyInstance(_case, _assay, this, propertyName);
            if (pi == null)
            {
                return null;
            }
            // Test if everything's right
            if (pi.Property == null)
            {
                return null;
            }
            // Valid positions run from 0 to Length inclusive. With 3 instances, index 3 appends at
            // the end and index 4 returns null. The instance is built before the index is checked.
            if (index < 0)
            {
                return null;
            }
            int size = _propertyInstances.Count;
            if (index > size)
            {
                return null;
            }
            _propertyInstances.Insert(index, pi);

            if (ListChanged != null)
            {
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Add, -1, IndexOf(pi)));
            }
            if (_propertyInstanceChanged == null)
            {
                _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
            }
            pi.PropertyInstanceChanged += _propertyInstanceChanged;
            SetInputChanged();
            return pi;
        }

        /// <summary>
        /// Handles an edit inside any subscribed instance, with sender being that instance.
        /// </summary>
        private void list_PropertyInstanceChanged(object sender, EventArgs e)
        {
            List<AfamPropertyInstance> mods = new List<AfamPropertyInstance>();
            int ndx = -1;
            int index = 0;
            AfamPropertyInstance pi = (AfamPropertyInstance)sender;
            // Copies the list in order while recording the last position that compares equal to
            // the sender, since there is no break. ndx stays -1 if nothing matches.
            foreach (AfamPropertyInstance api in _propertyInstances)
            {
                if (api.CompareTo(pi) == 0)
                {
                    ndx = index;
                }
                mods.Add(api);
                index++;
            }
            // The order is unchanged, so positions are the same as before; only the List object is
            // new.
            _propertyInstances = mods;
            SetInputChanged();
            if (ListChanged != null)
            {
                // The old index is that last match and the new index is IndexOf's first match, so
                // the two differ only when several entries compare equal to the sender.
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Change, ndx, IndexOf(pi)));
            }
        }

        public void Merge(IAfamPropertyInstanceList other)
        {
            // The Merge notice goes out before anything changes, with both indexes -1. The
            // per-entry codes from myMerge are dropped, and no Add notices follow for the appended
            // copies.
            if (ListChanged != null)
            {
                ListChanged(this, new PropertyInstanceListChangedEventArgs(PropertyInstanceListChangeType.Merge, -1, -1));
            }
            myMerge(other);
            // With an assay set, this marks nothing, as SetInputChanged only passes changes on for
            // a list with no assay.
            SetInputChanged();
        }

        /// <summary>
        /// Appends copies of the instances of other that no entry here compares equal to. It
        /// returns one code per entry of the resulting list: 1 for an original entry not found in
        /// other, 3 for an original entry also in other, and 2 for an appended copy. For this [A,B]
        /// and other [B,C], the codes start as [1,1], B matches position 1 giving [1,3], then C is
        /// appended giving [1,3,2] and the list [A,B,C].
        /// </summary>
        internal int[] myMerge(IAfamPropertyInstanceList other)
        {
            IEnumerator<IAfamPropertyInstance> iena = this.PropertyInstances.GetEnumerator();
            IEnumerator<IAfamPropertyInstance> ienb = other.PropertyInstances.GetEnumerator();
            iena.MoveNext();
            ienb.MoveNext();
            List<AfamPropertyInstance> res = new List<AfamPropertyInstance>(_propertyInstances);
            // The original count plus the appended copies must stay within these 1024 slots, or
            // the write throws IndexOutOfRangeException.
            int[] actions = new int[1024];
            int actionsize = 0;
            for (int i = 0; i < _propertyInstances.Count; i++)
            {
                actions[actionsize++] = 1;
            }
            // The loop ends at the first null Current, so it relies on other's enumerator giving
            // null once MoveNext has run past the end. A null entry inside other also stops it.
            while (ienb.Current != null)
            {
                AfamPropertyInstance otherInstance = (AfamPropertyInstance)ienb.Current;

                // find where property belongs
                int matchIndex = -1;
                int position = 0;
                // Searches only the original entries, not res, so two equal instances in other
                // that are absent here are both appended.
                foreach (AfamPropertyInstance pi in _propertyInstances)
                {
                    if (pi.CompareTo(otherInstance) == 0)
                    {
                        matchIndex = position;
                        break;
                    }
                    position++;
                }
                if (matchIndex == -1)
                {
                    // set doesn't have this - make it have it
                    AfamPropertyInstance copy = _assay == null
                        ? new AfamPropertyInstance(otherInstance, this, _case)
                        : new AfamPropertyInstance(otherInstance, this, _assay, _case);
                    if (_propertyInstanceChanged == null)
                    {
                        _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
                    }
                    copy.PropertyInstanceChanged += _propertyInstanceChanged;
                    res.Add(copy);
                    actions[actionsize++] = 2;
                }
                else
                {
                    // set has this - restore numbers
                    actions[matchIndex] = 3;
                }
                ienb.MoveNext();
            }

            int[] doactions = new int[actionsize];
            if (actionsize > 0)
            {
                Array.Copy(actions, doactions, actionsize);
            }

            _propertyInstances = res;

            return doactions;
        }

        /// <summary>
        /// Enumerable.Contains falls back to default equality (Equals) here, not the CompareTo
        /// matching the other methods use.
        /// </summary>
        protected bool Contains(IAfamPropertyInstance property)
        {
            return _propertyInstances.Contains<IAfamPropertyInstance>(property);
        }

        #region IAfamObject Members

        public Guid uuid
        {
            get { return _ident; }
        }

        public DateTime CreationData
        {
            get { throw new NotImplementedException(); }
        }

        public string VersionIdentifier
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsLatest
        {
            get { throw new NotImplementedException(); }
        }

        public IAfamVersionable Previous
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IAfamVersionable Next
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IAfamVersionable[] AllVersions
        {
            get { throw new NotImplementedException(); }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Writes an int32 version, an int32 count, then for each instance its property name as a
        /// length-prefixed string followed by whatever pi.Save writes. Restore reads in the same
        /// order.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            // Disposing a BinaryWriter closes the stream it wraps, which pi.Save and the caller go
            // on using, so this writer is left open.
            BinaryWriter wr = new BinaryWriter(saveStream);

            wr.Write(_internalVersion);

            int size;

            // do pis
            size = _propertyInstances.Count;
            wr.Write(size);
            foreach (IAfamPropertyInstance pi in _propertyInstances)
            {
                wr.Write(pi.Property.Name);
                // Pushes the name out to saveStream before pi.Save writes to the same stream,
                // keeping each name ahead of its instance data.
                wr.Flush();
                // dver is passed through unchanged, and its meaning is left to the instances.
                pi.Save(saveStream, dver);
            }
        }

        /// <summary>
        /// Replaces the contents with instances read in Save's layout. Each is built with this
        /// list's case and assay, not whatever was saved.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            int i;
            int size;

            br.ReadInt32(); // for possible future needs

            // do pis
            size = br.ReadInt32();
            _propertyInstances.Clear();
            for (i = 0; i < size; i++)
            {
                string pname = br.ReadString();
                // Any saved name containing "Acidity" (an ordinal, case-sensitive match) is loaded
                // as the TotalAcidNumber property instead.
                if (pname.Contains("Acidity"))
                {
                    pname = "TotalAcidNumber";
                }
                // The name has to come before the instance data because the instance is
                // constructed from it before it reads its own fields.
                AfamPropertyInstance api = new AfamPropertyInstance(_case, _assay, this, pname);
                // Each instance is subscribed to PropertyInstanceChanged only once restored, so
                // restoring raises no ListChanged or dirty mark, while later edits do.
                api.Restore(saveStream);
                _propertyInstances.Add(api);
                if (_propertyInstanceChanged == null)
                {
                    _propertyInstanceChanged = new PropertyInstanceChangedEventHandler(list_PropertyInstanceChanged);
                }
                api.PropertyInstanceChanged += _propertyInstanceChanged;
            }

        }
        #endregion
    }
}
