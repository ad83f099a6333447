using System;
using BelneLia.TorroRex.Infrastructure;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    class RefsysComponent : IRefsysComponent
    {
        public RefsysComponent()
        {
            _AfamName = "";
            _IBP = FEMPTY;
            _FBP = FEMPTY;
            _refName = "";
            _isHypo = false;
        }

        public RefsysComponent(string CompName, double IBP, double FBP, string RefName, bool IsHypo)
        {
            _AfamName = CompName;
            _IBP = IBP;
            _FBP = FBP;
            _refName = RefName;
            _isHypo = IsHypo;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Object we are to copy</param>
        public RefsysComponent(RefsysComponent other)
        {
            _AfamName = other._AfamName;
            _IBP = other._IBP;
            _FBP = other._FBP;
            _refName = other._refName;
            _isHypo = other._isHypo;
        }

        /// <summary>
        /// IBP getter/setter
        /// </summary>
        public double IBP
        {
            get { return _IBP;}
            set { _IBP = value;}
        }

        /// <summary>
        /// FBP getter/setter
        /// </summary>
        public double FBP
        {
            get { return _FBP; }
            set { _FBP = value; }
        }

        /// <summary>
        /// AfamName getter/setter
        /// </summary>
        public string AfamName
        {
            get { return _AfamName;}
            set { _AfamName = value; }
        }

        /// <summary>
        /// Returns the name used by the Fluid package
        /// </summary>
        public string RefsysName
        {
            get { return _refName; }
            set { _refName = value; }
        }

        /// <summary>
        /// Is the component a hypo?
        /// </summary>
        public bool IsHypo
        {
            get { return _isHypo; }
            set { _isHypo = value; }
        }

        #region Save/Restore capability

        /// <summary>
        /// saveStream to save data
        /// </summary>
        /// <param name="saveStream">stream for data save</param>
        /// <param name="dver">version</param>
        public void Save(System.IO.Stream saveStream, double dver = -1.0)
        {
            BinaryWriter saveWriter = new BinaryWriter(saveStream);

            // save interval version
            saveWriter.Write(_internalVersion);
            saveWriter.Flush();
            
            // A null name is written as an empty string, so after a round trip it comes back as ""
            // rather than null.
            if (_AfamName == null)
                saveWriter.Write("");
            else
                saveWriter.Write(_AfamName);
            saveWriter.Flush();

            saveWriter.Write(_IBP);
            saveWriter.Write(_FBP);
            saveWriter.Flush();
            
            if (_refName == null)
                saveWriter.Write("");
            else
                saveWriter.Write(_refName);
            saveWriter.Flush();

            // Unlike the other writes, this one is not followed by a Flush inside this method.
            saveWriter.Write(_isHypo);
        }

        /// <summary>
        /// saveStream to restore data
        /// </summary>
        /// <param name="saveStream">stream to restore</param>
        public void Restore(System.IO.Stream saveStream)
        {
            BinaryReader saveReader = new BinaryReader(saveStream);

            // restore version
            int sver = saveReader.ReadInt32();

            _AfamName = saveReader.ReadString();
            _IBP = saveReader.ReadDouble();
            _FBP = saveReader.ReadDouble();

            // Version 0 records end after the boiling points, so the refsys name and hypo flag
            // fall back to an empty name and a non-hypo component.
            if (sver > 0)
            {
                _refName = saveReader.ReadString();
                _isHypo = saveReader.ReadBoolean();
            }
            else
            {
                _refName = "";
                _isHypo = false;
            }
        }
        #endregion
    
        #region Private data
        
        private const int _internalVersion = 1;

        // this is what the name would match in a PIC name list.  The unique identifier for a pure component.
        private string _AfamName;
        
        // The begin boiling point
        private double _IBP;

        // The final boiling point
        private double _FBP;
        
        // the HYSYS (refsys) name for this component.
        private string _refName;

        // is this a hypothetical component?
        private bool _isHypo;

        // indentifier
        private Guid _ident = Guid.NewGuid();

        /// <summary>
        /// Sentinel for a boiling point that has not been set; the default constructor leaves both
        /// IBP and FBP at this value.
        /// </summary>
        public const double FEMPTY = -32767.0;

        #endregion

        /// <summary>
        /// unique identifier
        /// </summary>
        public Guid uuid { get { return _ident; } }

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

        /// <summary>
        /// Tells if this object is equal to another RefsysComponent
        /// </summary>
        /// <param name="other">other RefsysComponent object</param>
        public Boolean Equals(IRefsysComponent other) 
        {
            // Hypos match when both boiling points differ by less than 0.1, for example an IBP of
            // 100.05 matches 100.0; pure components match on refsys name only, and the receiver's
            // IsHypo decides which rule applies, so a.Equals(b) and b.Equals(a) can differ.
            double compTol = 0.1;

            if (IsHypo)
            {
                if ((Math.Abs(IBP - other.IBP) < compTol) && (Math.Abs(FBP - other.FBP) < compTol))
                    return (true);
            }
            else
            {
                if (RefsysName == other.RefsysName)
                    return (true);
            }

            return (false);
        }
    }
}
