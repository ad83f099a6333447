using System;
using System.IO;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// The molecular-characterization data of an assay: whether regression runs, the mass fractions of
    /// its MC components, and the reactor results mapped to a molecular-based library.
    /// </summary>
    internal class AfamAssayMolecularCharacterization : IAfamAssayMolecularCharacterization
    {
        private const int _internalVersion = 1;

        public AfamAssayMolecularCharacterization()
        {
            MBReactorResults = new MCToMBReactorData();
        }

        /// <summary>
        /// The mass fractions are copied; the reactor results are copied as MCToMBReactorData copies
        /// itself, sharing its arrays.
        /// </summary>
        public AfamAssayMolecularCharacterization(AfamAssayMolecularCharacterization other)
        {
            EnableRegression = other.EnableRegression;
            MassFrac = other.MassFrac == null ? null : (double[])other.MassFrac.Clone();
            MBReactorResults = new MCToMBReactorData((MCToMBReactorData)other.MBReactorResults);
        }

        public bool EnableRegression { get; set; }
        public double[] MassFrac { get; set; }
        public IMCToMBReactorData MBReactorResults { get; set; }

        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);
            bw.Write(_internalVersion);
            bw.Write(EnableRegression);
            bw.Write(MassFrac == null ? -1 : MassFrac.Length);
            if (MassFrac != null)
            {
                foreach (double d in MassFrac)
                {
                    bw.Write(d);
                }
            }
            bw.Flush();
            ((MCToMBReactorData)MBReactorResults).Save(saveStream, dver);
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);
            br.ReadInt32();
            EnableRegression = br.ReadBoolean();
            int n = br.ReadInt32();
            MassFrac = n < 0 ? null : new double[n];
            for (int i = 0; i < n; i++)
            {
                MassFrac[i] = br.ReadDouble();
            }
            MBReactorResults = new MCToMBReactorData();
            ((MCToMBReactorData)MBReactorResults).Restore(saveStream);
        }
    }
}
