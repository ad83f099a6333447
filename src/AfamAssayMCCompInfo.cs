/*
 * Holds Monte Carlo pseudocomponent data as four arrays of equal length, one slot per component:
 * ID, formula, type and mass fraction.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Monte Carlo pseudocompoents info
    /// </summary>
    public class AfamAssayMCCompInfo : IAfamAssayMCCompInfo
    {
        #region Constructors
        /// <summary>
        /// Allocates each array with nMCComp slots filled with null or zero; a negative count
        /// throws OverflowException.
        /// </summary>
        public AfamAssayMCCompInfo(int nMCComp)
        {
            CompID = new string[nMCComp];
            MolFormula = new string[nMCComp];
            MolType = new int[nMCComp];
            MassFrac = new double[nMCComp];
        }

        /// <summary>
        /// Shares the four arrays with the source; the properties are get-only, but element writes
        /// through either object are seen by both.
        /// </summary>
        public AfamAssayMCCompInfo(AfamAssayMCCompInfo other)
        {
            CompID = other.CompID;
            MolFormula = other.MolFormula;
            MolType = other.MolType;
            MassFrac = other.MassFrac;
        }
        #endregion Constructors

        #region Properties
        public string[] CompID { get; }
        public string[] MolFormula { get; }
        public int[] MolType { get; }
        public double[] MassFrac { get; }
        #endregion Properties

        #region AfamObject implementation
        public void Save(Stream saveStream, double dver = -1)
        {
        }

        public void Restore(Stream saveStream)
        {
        }

        public Guid uuid { get { throw new NotImplementedException(); } }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType => throw new NotImplementedException();

        //Standard crap
        const int _internalVersion = 0;
        #endregion AfamObject implementation
    }
}
