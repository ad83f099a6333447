/*
 * Holds an ordered list of named tower cuts, each with a cut type, and writes them to and reads
 * them from a binary stream. Create and Insert keep names unique by calling Find first: Create
 * refuses a duplicate by returning null, and Insert ignores it without notice. Save writes a
 * version int and a count, then each cut appends its own version, name and type text to the same
 * stream. Restore reads that layout back in the same order and appends the cuts it reads. In both
 * classes, Compare and ObjectType throw NotSupportedException.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMCutCrudeTowerCutList : IAfamCutCrudesTowerCutList, IAfamObject
    {
        /// <summary>
        /// Written as the first int of every saved list; Restore reads past it without checking its
        /// value.
        /// </summary>
        private const int _internalVersion = 1;

        private List<IAfamCutCrudesTowerCut> _cuts = new List<IAfamCutCrudesTowerCut>();
        /// <summary>
        /// Per-instance id returned by uuid; Save does not write it, so a copied or restored list
        /// gets a new one.
        /// </summary>
        private Guid _ident = System.Guid.NewGuid();

        public AFAMCutCrudeTowerCutList()
        {
            _cuts = new List<IAfamCutCrudesTowerCut>();
        }

        /// <summary>
        /// Deep copy: each source cut is rebuilt as a new AFAMCutCrudeTowerCut with the same Name
        /// and Type, so later edits to one list's cuts do not reach the other. A null Cuts sequence
        /// gives an empty list.
        /// </summary>
        public AFAMCutCrudeTowerCutList(IAfamCutCrudesTowerCutList other)
        {
            _cuts = new List<IAfamCutCrudesTowerCut>();
            if (other.Cuts != null)
            {
                var cnt = other.Cuts.Count();
                for (var i = 0; i < cnt; i++)
                {
                    var newCut = new AFAMCutCrudeTowerCut(other.Cuts.ElementAt(i));
                    _cuts.Add(newCut);
                }
            }

        }

        public IEnumerable<IAfamCutCrudesTowerCut> Cuts { get { return _cuts; } }        

        /// <summary>
        /// Exact, case-sensitive match on Name; returns the first match or null.
        /// </summary>
        public IAfamCutCrudesTowerCut Find(string name)
        {
            return _cuts.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Returns null rather than a second cut when the name is already used; otherwise the new
        /// cut is appended at the end.
        /// </summary>
        public IAfamCutCrudesTowerCut Create(string name)
        {
            if (Find(name) != null)
                return null;

            var newCut = new AFAMCutCrudeTowerCut(name);
            _cuts.Add(newCut);
            return newCut;
        }

        public IAfamCutCrudesTowerCut Create(string name, AFAMCutCrudesTowerCutType type)
        {
            if (Find(name) != null)
                return null;

            var newCut = new AFAMCutCrudeTowerCut(name, type);
            _cuts.Add(newCut);
            return newCut;
        }

        /// <summary>
        /// Accepts an index from 0 to Count inclusive, where Count appends: with three cuts, index
        /// 3 adds at the end and index 4 is ignored. Null cuts and names already present are also
        /// ignored without notice.
        /// </summary>
        public void Insert(int index, IAfamCutCrudesTowerCut cut)
        {
            if (cut == null)
                return;

            if (Find(cut.Name) != null)
                return;

            if ((index < 0) || (index > (_cuts.Count())))
                return;

            _cuts.Insert(index, cut);
        }

        /// <summary>
        /// Matches with the list's equality check on the instance, not by name; a cut that is not
        /// held is ignored.
        /// </summary>
        public void Remove(IAfamCutCrudesTowerCut cut)
        {
            if (cut == null)
                return;

            if (_cuts.Contains(cut))
                _cuts.Remove(cut);
        }

        /// <summary>
        /// Layout: version int, cut count int, then each cut's own record in list order; dver is
        /// passed on to each cut unchanged.
        /// </summary>
        public void Save(Stream saveStream,  double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            writer.Flush();

            if (_cuts != null)
            {
                writer.Write(_cuts.Count());
                for (var i = 0; i < _cuts.Count(); i++)
                    ((IAfamObject)_cuts[i]).Save(saveStream, dver);
            }
            else
                writer.Write(0);
        }

        /// <summary>
        /// Reads the layout Save writes and appends the cuts to any already held, so restoring into
        /// a non-empty list keeps its old entries ahead of the new ones.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            reader.ReadInt32();

            var cnt = reader.ReadInt32();
            for (var i = 0; i < cnt; i++)
            {
                var newCut = new AFAMCutCrudeTowerCut();
                newCut.Restore(saveStream);
                _cuts.Add(newCut);
            }
        }

        public System.Guid uuid
        {
            get { return _ident; }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotSupportedException();
        }

        public System.Guid ObjectType
        {
            get { throw new NotSupportedException(); }
        }
    }

    /// <summary>
    /// A single named cut with a type; its saved record is a version int, the Name string and the
    /// type as text.
    /// </summary>
    public class AFAMCutCrudeTowerCut : IAfamCutCrudesTowerCut, IAfamObject
    {
        private const int _internalVersion = 1;
        private Guid _ident = System.Guid.NewGuid();

        public AFAMCutCrudeTowerCut()
        {
            Name = String.Empty;
            Type = AFAMCutCrudesTowerCutType.None;
        }

        public AFAMCutCrudeTowerCut(IAfamCutCrudesTowerCut other)
        {
            Name = other.Name;
            Type = other.Type;
        }

        /// <summary>
        /// Type keeps the enum's default value here.
        /// </summary>
        public AFAMCutCrudeTowerCut(string name)
        {
            Name = name;
        }

        public AFAMCutCrudeTowerCut(string name, AFAMCutCrudesTowerCutType type)
        {
            Name = name;
            Type = type;
        }       


        public string Name { get; set; }
        public AFAMCutCrudesTowerCutType Type { get; set; }

        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);
            writer.Write(_internalVersion);

            writer.Write(Name);
            writer.Flush();

            // The type is stored as its name text rather than a number; any value other than the
            // five listed ones is written as None.
            if (Type == AFAMCutCrudesTowerCutType.Feed)
                writer.Write("Feed");
            else if (Type == AFAMCutCrudesTowerCutType.Loss)
                writer.Write("Loss");
            else if (Type == AFAMCutCrudesTowerCutType.Product)
                writer.Write("Product");
            else if (Type == AFAMCutCrudesTowerCutType.Ignore)
                writer.Write("Ignore");
            else if (Type == AFAMCutCrudesTowerCutType.Swing)
                writer.Write("Swing");
            else
                writer.Write("None");

            writer.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);

            reader.ReadInt32();

            Name = reader.ReadString();

            var typeString = reader.ReadString();
            // Text that matches none of the five names exactly is restored as None.
            if (typeString.CompareTo("Feed") == 0)
                Type = AFAMCutCrudesTowerCutType.Feed;
            else if (typeString.CompareTo("Loss") == 0)
                Type = AFAMCutCrudesTowerCutType.Loss;
            else if (typeString.CompareTo("Product") == 0)
                Type = AFAMCutCrudesTowerCutType.Product;
            else if (typeString.CompareTo("Ignore") == 0)
                Type = AFAMCutCrudesTowerCutType.Ignore;
            else if (typeString.CompareTo("Swing") == 0)
                Type = AFAMCutCrudesTowerCutType.Swing;
            else
                Type = AFAMCutCrudesTowerCutType.None;
        }

        public System.Guid uuid
        {
            get { return _ident; }
        }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotSupportedException();
        }

        public System.Guid ObjectType
        {
            get { throw new NotSupportedException(); }
        }
    }

}
