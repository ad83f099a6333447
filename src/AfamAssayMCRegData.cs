/*
 * Holds a named standard deviation for Monte Carlo regression data plus an identifying GUID. Save
 * writes a version, the name and the deviation behind a flag; Restore reads them back in that
 * order, and MCRegDataGUID is not part of the stream.
 */
using System;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Monte Carlo Sampling for Regression Data
    /// </summary>
    internal class AfamAssayMCRegData : IAfamAssayMCRegData
    {
        #region Constructors
        public AfamAssayMCRegData()
        {
            MCRegDataName = string.Empty;
            MCRegStdDev = 0;
            // Field initializers run before the constructor body, so _ident already holds a fresh
            // GUID here and MCRegDataGUID equals uuid on a new object.
            MCRegDataGUID = _ident;
        }

        public AfamAssayMCRegData(AfamAssayMCRegData other)
        {
            MCRegDataName = other.MCRegDataName;
            MCRegStdDev = other.MCRegStdDev;
            // The copy keeps the source's MCRegDataGUID but gets its own _ident, so its uuid
            // differs from MCRegDataGUID.
            MCRegDataGUID = other.MCRegDataGUID;
        }
        #endregion Constructors

        #region Properties
        public string MCRegDataName { get; set; }
        public Guid MCRegDataGUID { get; set; }
        public double MCRegStdDev { get; set; }
        #endregion Properties

        #region AfamObject implementation
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Flush();

            // A null name is written as an empty string, so after Restore it comes back as ""
            // rather than null.
            if (MCRegDataName == null)
                bw.Write("");
            else
                bw.Write(MCRegDataName);

            if (MCRegStdDev != null)
            {
                bw.Write(true);
                bw.Write(MCRegStdDev);
            }
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);

            int internalVersion = br.ReadInt32();

            MCRegDataName = br.ReadString();
            // The flag is read before the deviation; when it is false, MCRegStdDev keeps its
            // current value.
            if (br.ReadBoolean())
            {
                MCRegStdDev = br.ReadDouble();
            }

        }

        public Guid uuid { get { return _ident; } }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType => throw new NotImplementedException();

        //Standard crap
        const int _internalVersion = 0;
        Guid _ident = Guid.NewGuid();
        #endregion AfamObject implementation
    }
}
