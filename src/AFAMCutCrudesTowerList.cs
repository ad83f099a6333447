/*
 * Holds a list of named towers, each owning an optional list of tower cuts, and saves and restores
 * the whole tree to a binary stream. Create, Insert and Rename keep tower names unique through
 * Find checks. Save nests the records: the list version and count, then for each tower its
 * version, its name, a flag telling whether a cut list follows, and that cut list's own record.
 * Restore reads back in the same order, so the two must change together.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.TorroRex.AfamData
{
    public class AFAMCutCrudesTowerList : IAfamCutCrudesTowerList, IAfamObject
    {
        private const int _internalVersion = 1;

        private List<IAfamCutCrudesTower> _towers = new List<IAfamCutCrudesTower>();
        /// <summary>
        /// New for each instance and never saved, so uuid differs after a copy or a restore.
        /// </summary>
        private Guid _ident = System.Guid.NewGuid();        



        public AFAMCutCrudesTowerList()
        {
            _towers = new List<IAfamCutCrudesTower>();
        }

        /// <summary>
        /// Deep copies each tower, including its cut list; a null Towers sequence gives an empty
        /// list.
        /// </summary>
        public AFAMCutCrudesTowerList(IAfamCutCrudesTowerList other)
        {
            _towers = new List<IAfamCutCrudesTower>();
            if (other.Towers != null)
            {
                var count = other.Towers.Count();
                for (var i = 0; i < count; i++)
                {
                    var newTower = new AFAMCutCrudesTower(other.Towers.ElementAt(i));
                    _towers.Add(newTower);
                }
            }
        }

        public IEnumerable<IAfamCutCrudesTower> Towers { get { return _towers; } }

        public IAfamCutCrudesTower Find(string name)
        {
            return _towers.FirstOrDefault(x => x.Name == name);
        }

        public IAfamCutCrudesTower Create(string name)
        {
            if (Find(name) != null)
                return null;

            var newTower = new AFAMCutCrudesTower(name);
            _towers.Add(newTower);
            return newTower;
        }

        /// <summary>
        /// Null towers, names already taken and indexes outside 0 to Count leave the list unchanged
        /// without notice; an index equal to Count appends.
        /// </summary>
        public void Insert(int index, IAfamCutCrudesTower tower)
        {
            if (tower == null)
                return;

            if (Find(tower.Name) != null)
                return;

            if ((index <0) || (index >(_towers.Count())))
                return;

            _towers.Insert(index, tower);
        }

        public void Remove(IAfamCutCrudesTower tower)
        {
            if (tower == null)
                return;

            if (_towers.Contains(tower))
                _towers.Remove(tower);
        }

        /// <summary>
        /// Fails when newName is already used, which includes renaming a tower to its own name, or
        /// when oldName is not found. On success the existing tower object is changed in place.
        /// </summary>
        public bool Rename(string oldName, string newName)
        {
            if (Find(newName) != null)
                return false;

            var tower = Find(oldName);
            if (tower == null)
                return false;

            tower.Name = newName;
            return true;
        }

        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);
            writer.Write(_internalVersion);

            if (_towers != null)
            {
                var cnt = _towers.Count();
                writer.Write(cnt);
                for (var i = 0; i < cnt; i++)
                    ((IAfamObject)_towers[i]).Save(saveStream, dver);
            }
            else
                writer.Write(0);

            writer.Flush();
        }

        /// <summary>
        /// Appends restored towers to any already held; the version that is read is not used.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            int version = reader.ReadInt32();

            var cnt = reader.ReadInt32();
            for (var i = 0; i < cnt; i++)
            {
                var newTower = new AFAMCutCrudesTower();
                newTower.Restore(saveStream);
                _towers.Add(newTower);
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
    /// A tower name plus an owned cut list; which constructor ran decides whether CutList starts
    /// null or empty.
    /// </summary>
    public class AFAMCutCrudesTower : IAfamCutCrudesTower, IAfamObject
    {
        private const int _internalVersion = 1;
        private Guid _ident = System.Guid.NewGuid();


        private AFAMCutCrudeTowerCutList _cutList = new AFAMCutCrudeTowerCutList();

        /// <summary>
        /// CutList stays null until Restore runs.
        /// </summary>
        public AFAMCutCrudesTower()
        {
            Name = String.Empty;
            _cutList = null;
        }

        public AFAMCutCrudesTower(IAfamCutCrudesTower other)
        {
            Name = other.Name;
            if (other.CutList != null)
                _cutList = new AFAMCutCrudeTowerCutList(other.CutList);
            else
                _cutList = null;
        }

        /// <summary>
        /// Keeps the empty cut list from the field initializer and replaces a null name with an
        /// empty string.
        /// </summary>
        public AFAMCutCrudesTower(string name)
        {
            if (name == null)
                name = string.Empty;

            Name = name;
        }

        public string Name { get; set; }

        public IAfamCutCrudesTowerCutList CutList { get { return _cutList; } }

        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);
            writer.Write(_internalVersion);
            writer.Flush();

            writer.Write(Name);
            writer.Flush();

            
            // The bool tells Restore whether a cut-list record follows.
            if (_cutList != null)
            {
                writer.Write(true);
                _cutList.Save(saveStream, dver);
            }
            else
                writer.Write(false);

            writer.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);
            reader.ReadInt32();

            Name = reader.ReadString();

            // A fresh list is always assigned, so CutList is never null after Restore; a false
            // flag gives an empty list.
            IAfamCutCrudesTowerCutList cutList = new AFAMCutCrudeTowerCutList();
            if (reader.ReadBoolean())
                ((IAfamObject)cutList).Restore(saveStream);
            _cutList = (AFAMCutCrudeTowerCutList)cutList;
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
