/*
 * Keeps an ordered list of cuts for one assay and case. Whenever cuts are added, removed, changed
 * or merged, it raises CutSetChanged with the kind of change and the indices involved. Each cut
 * holds this set as its owner, so its edits come back through CutChanged and its dirty marks
 * through SetDirty, which forwards to the assay. Cuts are found by value through their CompareTo,
 * not by reference. Merge appends copies of the other set's cuts that match none here, and Save
 * and Restore write the name and count followed by each cut's own record.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// OldIndex and NewIndex hold -1 where a change has no such position, such as NewIndex on
    /// removal; only CreateCutFixup sets Fixup.
    /// </summary>
    internal class CutSetChangedEventArgs : EventArgs
    {
        private CutSetChangeType _changeType;
        private int _oldIndex;
        private int _newIndex;
        private bool _fixup;

        public CutSetChangedEventArgs(CutSetChangeType changeType, int oldIndex, int newIndex, bool fixup = false)
        {
            _changeType = changeType;
            _oldIndex = oldIndex;
            _newIndex = newIndex;
            _fixup = fixup;
        }

        public CutSetChangeType ChangeType { get { return _changeType; } }
        public int OldIndex { get { return _oldIndex; } }
        public int NewIndex { get { return _newIndex; } }
        public bool Fixup { get { return _fixup; } }
    }

    /// <summary>
    /// What myMerge reports for a cut of the merged set: 3 where the cut stands in both sets.
    /// </summary>
    internal enum CutSetMergeMapping
    {
        BothNonDuplicate = 3
    }

    internal partial class AfamCutSet : IAfamCutSet
    {
        /// <summary>
        /// Internal format version number.
        /// </summary>
        private const int _internalVersion = 0;
        public Guid uuid { get { return _ident; } }
        private Guid _ident = Guid.NewGuid();
        private List<AfamCutDescription> _cuts;
        private AfamCase _case;
        private string _name;
        private AfamAssay _assay;
        public event CutSetChangedEventHandler CutSetChanged;

        /// <summary>
        /// The assay must be set, since the SetDirty call here forwards to it.
        /// </summary>
        internal AfamCutSet(string name, AfamCase afamCase, AfamAssay assay)
        {
            _name = name;
            _case = afamCase;
            _cuts = new List<AfamCutDescription>();
            _assay = assay;
            SetDirty();
        }

        /// <summary>
        /// Copies each cut with this set as its owner and keeps each cut's case, so later edits to
        /// a copy report here rather than to other.
        /// </summary>
        internal AfamCutSet(string name, AfamCutSet other)
        {
            _name = name;
            _case = other._case;
            _assay = other._assay;

            _cuts = new List<AfamCutDescription>(other._cuts.Count);
            foreach (AfamCutDescription cut in other._cuts)
            {
                AfamCutDescription newCut = new AfamCutDescription(this, cut);
                _cuts.Add(newCut);
            }
            SetDirty();
        }

        /// <summary>
        /// Like the copy above, except that every copied cut is moved to afamCase and the set
        /// belongs to assay.
        /// </summary>
        internal AfamCutSet(string name, AfamCutSet other, AfamAssay assay, AfamCase afamCase)
        {
            _name = name;
            _name = name;
            _assay = assay;
            _case = afamCase;
            _cuts = new List<AfamCutDescription>(other._cuts.Count);
            foreach (AfamCutDescription cut in other._cuts)
            {
                AfamCutDescription newCut = new AfamCutDescription(this, cut, _case);
                _cuts.Add(newCut);
            }
            SetDirty();
        }

        public string Name { get { return _name; } set { _name = value; SetDirty(); } }

        public int Length
        {
            get { return _cuts.Count; }
        }

        /// <summary>
        /// Returns the position of the first cut equal in value to cut, or -1; two cuts with the
        /// same bounds both give the first one's index.
        /// </summary>
        public int IndexOf(IAfamCutDescription cut)
        {
            int i = -1;
            int j = 0;
            foreach (AfamCutDescription tcut in _cuts)
            {
                if (tcut.CompareTo(cut) == 0)
                {
                    i = j;
                    break;
                }
                j++;
            }
            return i;
        }

        /// <summary>
        /// Any index out of range, negative included, gives null rather than an exception.
        /// </summary>
        public IAfamCutDescription this[int i]
        {
            get
            {
                if (i > -1 && i < _cuts.Count())
                    return _cuts.ElementAt(i);
                return null;
            }
        }

        public IEnumerable<IAfamCutDescription> Cuts
        {
            get { return _cuts; }
        }

        /// <summary>
        /// Finds the changed cut by value. Because the cut is in the list, it normally finds
        /// itself, so OldIndex equals NewIndex. If nothing matches, OldIndex stays -1 and NewIndex
        /// ends at Length. Example: when the third of four cuts changes, both indices are 2.
        /// </summary>
        public void CutChanged(AfamCutDescription cut)
        {
            int oldIndex = -1;
            int newIndex = 0;
            foreach (AfamCutDescription c in _cuts)
            {
                if (cut.CompareTo(c) == 0)
                {
                    oldIndex = newIndex;
                    break;
                }
                newIndex++;
            }
            SetDirty();
            if (CutSetChanged != null)
                CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Change, oldIndex, newIndex, false));
        }

        public bool RemoveCut(IAfamCutDescription cut)
        {
            int i = 0;
            foreach (AfamCutDescription acut in _cuts)
            {
                // Returns straight after Remove, so the enumeration never moves on over the
                // altered list; only the first value-equal cut is removed.
                if (acut.CompareTo(cut) == 0)
                {
                    _cuts.Remove(acut);
                    SetDirty();
                    if (CutSetChanged != null)
                        CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Remove, i, -1, false));
                    return true;
                }
                i++;
            }
            return false;
        }

        public bool RemoveCutAt(int index)
        {
            if (index < 0 || index >= _cuts.Count())
                return false;
            _cuts.RemoveAt(index);
            SetDirty();
            if (CutSetChanged != null)
                CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Remove, index, -1, false));
            return true;
        }

        /// <summary>
        /// NewIndex comes from the value-based IndexOf, not from the position just appended.
        /// </summary>
        public IAfamCutDescription CreateCut()
        {
            AfamCutDescription newCut = new AfamCutDescription(_case, this);
            _cuts.Add(newCut);
            SetDirty();
            if (CutSetChanged != null)
                CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Add, -1, IndexOf(newCut), false));
            return newCut;
        }

        public IAfamCutDescription CreateCutFixup()
        {
            AfamCutDescription newCut = new AfamCutDescription(_case, this);
            _cuts.Add(newCut);
            SetDirty();
            if (CutSetChanged != null)
                CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Add, -1, IndexOf(newCut), true));
            return newCut;
        }

        /// <summary>
        /// index may equal Length to append; below 0 or above Length returns null and adds nothing.
        /// </summary>
        public IAfamCutDescription CreateCutAt(int index)
        {
            if (index < 0) return null;
            int length = _cuts.Count;
            if (index > length) return null;
            AfamCutDescription newCut = new AfamCutDescription(_case, this);
            _cuts.Insert(index, newCut);
            SetDirty();
            if (CutSetChanged != null)
                CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Add, -1, IndexOf(newCut)));
            return newCut;
        }

        /// <summary>
        /// Both indices are -1 because a merge can add several cuts at once.
        /// </summary>
        public void Merge(IAfamCutSet newSet)
        {
            myMerge(newSet);
            SetDirty();
            if (CutSetChanged != null)
                CutSetChanged(this, new CutSetChangedEventArgs(CutSetChangeType.Merge, -1, -1));
        }

        // merge with other cutset
        internal int[] myMerge(IAfamCutSet other)
        {
            // Returns one code per cut of the merged list: 1 for a cut here that nothing matched,
            // 3 for one a cut of other matched, and 2 for an appended copy. Example: A, B here and
            // B, C in other give A, B, a copy of C, with codes 1, 3, 2.
            IEnumerator<IAfamCutDescription> thiscuts = Cuts.GetEnumerator();
            IEnumerator<IAfamCutDescription> othercuts = other.Cuts.GetEnumerator();
            thiscuts.MoveNext();
            othercuts.MoveNext();

            var newCuts = new List<AfamCutDescription>(_cuts);

            int[] results = new int[1024];
            int ir = 0;
            for (int i = 0; i < _cuts.Count; i++)
            {
                results[ir++] = 1;
            }

            AfamCutDescription ocut;
            // Stops when Current is null, which a list enumerator yields once MoveNext has passed
            // the end; an empty other therefore adds nothing.
            while ((ocut = (AfamCutDescription)othercuts.Current) != null)
            { // add cut that doesn't exist already
                int i = -1;
                int j = 0;
                // Matches are sought only among the cuts present before the merge, so two equal
                // cuts in other are both appended.
                foreach (AfamCutDescription tcut in _cuts)
                {
                    if (tcut.CompareTo(ocut) == 0)
                    {
                        i = j;
                        break;
                    }
                    j++;
                }
                if (i == -1)
                {
                    // The other set's cut is copied, so the copy reports to this set.
                    newCuts.Add(new AfamCutDescription(this, ocut));
                    results[ir++] = 2;
                }
                else
                    results[i] = (int)CutSetMergeMapping.BothNonDuplicate;
                othercuts.MoveNext();

            }
            int [] newresults = new int[ir];
            if (ir > 0)
                Array.Copy(results, newresults, ir);
            // The merged list replaces _cuts only after the loop, since _cuts is enumerated inside
            // it.
            _cuts = newCuts;
            return newresults;
        }

        /// <summary>
        /// Writes the version, name and count, then each cut's record in list order; Restore reads
        /// that count back.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bin = new BinaryWriter(saveStream);
            bin.Write(_internalVersion);
            bin.Write(_name);
            bin.Write(_cuts.Count);
            bin.Flush();

            foreach (IAfamObject cut in _cuts)
            {
                cut.Save(saveStream, dver);
            }
        }

        /// <summary>
        /// The stored version is read and ignored. Each cut is built with this set as owner before
        /// it reads, so a component it restores reports through CutChanged. The cut is added only
        /// afterwards, so that report cannot find the cut itself.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader bin = new BinaryReader(saveStream);
            bin.ReadInt32();
            _name = bin.ReadString();
            int count = bin.ReadInt32();
            _cuts = new List<AfamCutDescription>(count);
            for (int i = 0; i < count; i++)
            {
                AfamCutDescription cut = new AfamCutDescription(_case, this);
                cut.Restore(saveStream);
                _cuts.Add(cut);
            }
        }

        internal void ReorderCuts(AfamCutDescription changed)
        {

        }

        /// <summary>
        /// Cut-set dirtiness belongs to the assay; the set keeps no flag of its own.
        /// </summary>
        public new void SetDirty()
        {
            _assay.SetDirty();
        }
    }
}
