using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Container for the reference system components.
    /// </summary>
    class AfamAssayRefsys : IAfamAssayRefsys
    {
        public AfamAssayRefsys()
        {
            _complist = new List<IRefsysComponent>();
            _fluidPackageName = "";
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public AfamAssayRefsys(AfamAssayRefsys other)
        {
            _complist = new List<IRefsysComponent>();
            // Each component is rebuilt from its properties, so the copy never shares component
            // instances with the source list.
            foreach (IRefsysComponent icomp in other._complist)
                _complist.Add(new RefsysComponent(icomp.AfamName, icomp.IBP, icomp.FBP, icomp.RefsysName, icomp.IsHypo));

            _fluidPackageName = other._fluidPackageName;
            // The identifier is not copied, so a copy keeps the fresh Guid it was given at
            // construction.
            _isValid = other._isValid;
        }

        /// <summary>
        /// Component list getter/setter
        /// </summary>
        public List<IRefsysComponent> Complist
        {
            get { return _complist; }
            set { _complist = value; }
        }

        ///<summary>
        ///Returns the list of AFAM pure component names
        ///</summary>
        public List<string> PureComponentAfamNames()
        {
            List<string> compNames = new List<string>();
            foreach (RefsysComponent comp in _complist)
            {               
                if (!comp.IsHypo)
                    compNames.Add(comp.AfamName);  
            }
             return compNames;
        }

        /// <summary>
        /// Fluid package name getter/setter
        /// </summary>
        public string FluidPackageName
        {
            get { return _fluidPackageName; }
            set { _fluidPackageName = value; }
        }

        /// <summary>
        /// Valid Assay Assay Refsys getter/setter
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        /// <summary>
        /// Returns the hypothetical component with the highest final boiling point.
        /// </summary>
        /// <returns>Last hypo in list, null if there is none</returns>
        public IRefsysComponent LastHypo()
        {
            // Stays null when the list holds no hypo; among hypos sharing the highest FBP, the
            // first one in the list is kept.
            IRefsysComponent lastComponent = null;

            foreach (IRefsysComponent comp in _complist)
            {
                if ( comp.IsHypo )
                {
                    if (lastComponent == null)
                        lastComponent = comp;
                    else if (comp.FBP > lastComponent.FBP)
                        lastComponent = comp;
                }
            }

            return lastComponent;
        }

        /// <summary>
        /// Returns the hypo with the lowest initial boiling point, or null if there is none; among
        /// ties the first one in the list is kept.
        /// </summary>
        public IRefsysComponent FirstHypo()
        {
            IRefsysComponent FirstComponent = null;

            foreach (IRefsysComponent comp in _complist)
            {
                if (comp.IsHypo)
                {
                    if (FirstComponent == null)
                        FirstComponent = comp;
                    else if (comp.IBP < FirstComponent.IBP)
                        FirstComponent = comp;
                }
            }

            return FirstComponent;
        }

        /// <summary>
        /// Returns a list of components that should be sent to the GC for simulation (i.e., heavy, non-hypo components)
        /// </summary>
        public IList<string> GCComponents()
        {
            // Keeps pure components whose final boiling point is above 36, sorted by ascending
            // FBP; for example FBPs 98, 36 and 69 give the 69 component, then the 98 component,
            // with the one at 36 left out.
            return _complist.Where(x => !x.IsHypo && x.FBP > 36).OrderBy(y => y.FBP).Select(z => z.AfamName).ToList();
        }

        #region Save/Restore capability

        /// <summary>
        /// saveStream to save data
        /// </summary>
        /// <param name="saveStream">stream for data save</param>
        /// <param name="dver">version</param>
        public void Save(Stream saveStream, double dver = -1.0)
        {
            BinaryWriter saveWriter = new BinaryWriter(saveStream);

            // save interval version
            saveWriter.Write(_internalVersion);
            saveWriter.Flush();

            if (_complist != null)
            {
                // The count must precede the components because Restore reads it first to know how
                // many component records follow.
                saveWriter.Write(_complist.Count());
                for (int i = 0; i < _complist.Count(); ++i)
                    _complist[i].Save(saveStream, dver);
            }           
            else
            {
                saveWriter.Write(0);
            }
            saveWriter.Flush();

            if (_fluidPackageName != null)
            {
                saveWriter.Write(_fluidPackageName);
            }
            else
            {
                saveWriter.Write(string.Empty);
            }

            saveWriter.Flush();
            saveWriter.Write(_isValid);
            saveWriter.Flush();

            // The identifier is written as its string form and read back with the Guid string
            // constructor, so both sides must stay in the same text format.
            saveWriter.Write(_ident.ToString());
            saveWriter.Flush();
        }

        /// <summary>
        /// saveStream to restore data
        /// </summary>
        /// <param name="saveStream">stream to restore</param>
        public void Restore(Stream saveStream)
        {
            BinaryReader saveReader = new BinaryReader(saveStream);

            // restore version
            int sver = saveReader.ReadInt32();

            // A non-positive count leaves the existing component list untouched rather than
            // clearing it, so restoring an empty list into a populated object keeps the old
            // components.
            int cnt = saveReader.ReadInt32();
            if (cnt > 0)
            {
                _complist = new List<IRefsysComponent>(cnt);
                for (int i = 0; i < cnt; ++i)
                {
                    IRefsysComponent newComp = new RefsysComponent();
                    newComp.Restore(saveStream);
                    _complist.Add(newComp);
                }
            }

            _fluidPackageName = saveReader.ReadString();

            // Version 0 streams carry no validity flag, so older data is treated as valid.
            if (sver > 0)
            {
                _isValid = saveReader.ReadBoolean();
            }
            else
            {
                _isValid = true;
            }

            // Only version 2 and later streams carry the identifier; for older data the Guid
            // assigned at construction is kept.
            if (sver > 1)
            {
                _ident = new Guid(saveReader.ReadString());
            }
        }
        #endregion

        /// <summary>
        /// Add a component to the component list
        /// </summary>
        public void AddComponent(string CompName, double IBP, double FBP, string RefName, bool IsHypo)
        {
            RefsysComponent comp = new RefsysComponent(CompName, IBP, FBP, RefName, IsHypo);
            _complist.Add(comp);
        }

        /// <summary>
        /// Add a component to the component list.  This signature is used when the component is a refsys hypo.
        /// </summary>
        public void AddComponent(string CompName, double IBP, double FBP)
        {
            // Components added through this overload get an empty refsys name and are flagged as
            // hypo.
            RefsysComponent comp = new RefsysComponent(CompName, IBP, FBP, "", true);
            _complist.Add(comp);
        }

        /// <summary>
        /// Add a component to the component list at a particular index
        /// </summary>
        public void AddComponentAt(int index, string CompName, double IBP, double FBP, string RefName, bool IsHypo)
        {
            RefsysComponent comp = new RefsysComponent(CompName, IBP, FBP, RefName, IsHypo);
            _complist.Insert(index, comp);
        }

        /// <summary>
        /// Add a refsys component to the component list at a particular index
        /// </summary>
        public void AddComponentAt(IRefsysComponent comp, int index)
        {
            _complist.Insert(index, comp);
        }

        /// <summary>
        /// unique identifier
        /// </summary>
        public Guid uuid { get { return _ident; } }

        /// <summary>
        /// Tells if this object is equal to another AfamAssayRefysis
        /// </summary>
        /// <param name="other">other AfamAssayRefysis object</param>
        public Boolean Equals(IAfamAssayRefsys other)
        {
            // Matching is by membership only: order is ignored, and duplicates on one side can
            // match a single component on the other.
            if (Complist.Count != other.Complist.Count)
                return (false);

            // Compare all the components in this list with the components in the "other" List.
            foreach (var comp in _complist)
            {
                Boolean compFound = false;
                foreach (var compOther in other.Complist)
                {
                    if (comp.Equals(compOther))
                    {
                        compFound = true;
                        break;
                    }
                }
                if (!compFound)
                    return (false);
            }

            return (true);
        }

        /// <summary>
        ///  Implement the IAfamObject interface method for compare difference
        /// </summary>
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Implement the IAfamObject interface method for object type
        /// </summary>
        public Guid ObjectType
        {
            get { throw new NotImplementedException(); }
        }

        #region Private data

        /// <summary>
        /// Bump when the stream layout changes; Restore branches on this value to read older
        /// layouts.
        /// </summary>
        private const int _internalVersion = 2;

        // the reference system components
        private List<IRefsysComponent> _complist;

        // the fluid package name
        private string _fluidPackageName;

        // is this assay refsys valid?
        private bool _isValid;

        // indentifier
        private Guid _ident = Guid.NewGuid();

        #endregion
    }
}
