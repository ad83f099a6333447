using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    /// <summary>
    /// Monte Carlo Sampling for molecule distribution based on function position
    /// </summary>
    internal class AfamAssayMCMolDist : IAfamAssayMCMolDist
    {
        #region Constructors
        public AfamAssayMCMolDist()
        {
            DistributionName = String.Empty;
            BelongToClass = String.Empty;
            StructureName = String.Empty;
            FunctionType = -1;
            MCConstant = 0;
            Parameter1 = new AfamAssayMCParamBase();
            Parameter2 = new AfamAssayMCParamBase();
            ProfileHasDiscreteProbabilityValues = false;
            DiscreteProfileProbability = null;
        }
        /// <summary>
        /// Strings, numbers and the FunctionType are copied. Parameter1 and Parameter2 become new
        /// objects, so the copy can change them without touching the source.
        /// DiscreteProfileProbability keeps the same array reference, so writing to it affects both
        /// objects.
        /// </summary>
        public AfamAssayMCMolDist(AfamAssayMCMolDist other)
        {
            DistributionName = other.DistributionName;
            BelongToClass = other.BelongToClass;
            StructureName = other.StructureName;
            FunctionType = other.FunctionType;
            MCConstant = other.MCConstant;
            Parameter1 = new AfamAssayMCParamBase((AfamAssayMCParamBase)other.Parameter1);
            Parameter2 = new AfamAssayMCParamBase((AfamAssayMCParamBase)other.Parameter2);
            ProfileHasDiscreteProbabilityValues = other.ProfileHasDiscreteProbabilityValues;
            DiscreteProfileProbability = other.DiscreteProfileProbability;
        }
        #endregion Constructors

        #region Properties
        public string DistributionName { get; set; }
        public string BelongToClass { get; set; }
        public string StructureName { get; set; }
        public int FunctionType { get; set; }
        public double MCConstant { get; set; }
        public IAfamAssayMCParamBase Parameter1 { get; set; }
        public IAfamAssayMCParamBase Parameter2 { get; set; }

        //These are for Discrete Profiles
        public bool ProfileHasDiscreteProbabilityValues { get; set; }
        public double[] DiscreteProfileProbability { get; set; }

        #endregion Properties

        #region AfamObject implementation
        /// <summary>
        /// Writes an internal version number, then the fields in a fixed order. Restore reads them
        /// back in that same order, so any new field must be added at the same position in both
        /// methods.
        /// </summary>
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter bw = new BinaryWriter(saveStream);

            //Try to get the matching version for an non-negative version input since negative indicates 
            //using the default which is the latest version
            if (dver > -1)
            {
                // A version listed in _versionMap, currently only 33.0, is written with its older
                // internal version so that a reader of that version can read the stream.
                if (_versionMap.ContainsKey(dver))
                {
                    bw.Write(_versionMap[dver]);
                }
                else if (dver < 34)
                {
                    // Any other target below 34 gets the same older layout as 33.0.
                    bw.Write(_versionMap[33.0]);
                }
                else
                {
                    //We might be asked for a version we don't know about because this is backwards compatable data
                    //we use the max version we know about
                    bw.Write(_internalVersion);
                }
            }
            else
            {
                bw.Write(_internalVersion);
            }
            bw.Flush();

            if (DistributionName == null)
                bw.Write("");
            else
                bw.Write(DistributionName);
            bw.Flush();

            if (BelongToClass == null)
                bw.Write("");
            else
                bw.Write(BelongToClass);
            bw.Flush();

            if (StructureName == null)
                bw.Write("");
            else
                bw.Write(StructureName);
            bw.Flush();

            // Each value here is written as a presence flag followed by the value. Restore reads
            // the flag first to decide whether a value follows.
            if (FunctionType != null)
            {
                bw.Write(true);
                bw.Write(FunctionType);
            }
            else
                bw.Write(false);
            bw.Flush();

            if (MCConstant != null)
            {
                bw.Write(true);
                bw.Write(MCConstant);
            }
            else
                bw.Write(false);
            bw.Flush();

            // Each parameter writes its own block into the same stream after the flag. The writer
            // is flushed first so that the flag comes before the parameter's own bytes.
            if (Parameter1 != null)
            {
                bw.Write(true);
                bw.Flush();
                Parameter1.Save(saveStream, dver);
            }
            else
                bw.Write(false);
            bw.Flush();

            if (Parameter2 != null)
            {
                bw.Write(true);
                bw.Flush();
                Parameter2.Save(saveStream, dver);
            }
            else
                bw.Write(false);
            bw.Flush();

            // it seems version 34 and 35 both use internal version 1 which has different
            // behavoir from the previous internal version 1 used in 33 and before
            if (dver > -1 && dver < 34) //Return early because data format stops at this version
                return;

            // The discrete profile block is written only for the latest format or for requested
            // versions of 34 and above. Restore reads it only when the stored internal version is
            // above 0.
            bw.Write(ProfileHasDiscreteProbabilityValues);
            bw.Flush();
            // A null array is written as a count of 0. Restore turns a count of 0 back into null,
            // so an empty array also comes back as null.
            if (DiscreteProfileProbability == null)
            {
                //if we don't have any discrete probabilities, just write 0
                bw.Write(0);
            }
            else
            {
                var arraysize = DiscreteProfileProbability.Count();
                // The layout is the count followed by that many doubles. For example, {0.2, 0.8}
                // is written as the int 2 and then two 8-byte doubles.
                bw.Write(arraysize);
                for (int i = 0; i < DiscreteProfileProbability.Count(); ++i)
                {
                    bw.Write(DiscreteProfileProbability[i]);
                }
            }
            bw.Flush();
        }

        /// <summary>
        /// Reads fields in the order Save writes them. A stream of internal version 0 ends after
        /// Parameter2, and in that case the discrete profile fields keep their current values.
        /// </summary>
        public void Restore(Stream saveStream)
        {
            BinaryReader br = new BinaryReader(saveStream);

            //Internal Version
            int internalVersion = br.ReadInt32();

            DistributionName = br.ReadString();
            BelongToClass = br.ReadString();
            StructureName = br.ReadString();
            if (br.ReadBoolean())
            {
                FunctionType = br.ReadInt32();
            }
            if (br.ReadBoolean())
            {
                MCConstant = br.ReadDouble();
            }
            // The parameter's bytes are read only when the parameter exists. If it is null, its
            // bytes stay in the stream and the reads that follow land in the wrong place.
            if (br.ReadBoolean())
            {
                if (Parameter1 != null)
                    Parameter1.Restore(saveStream);
            }
            if (br.ReadBoolean())
            {
                if (Parameter2 != null)
                    Parameter2.Restore(saveStream);
            }

            if (internalVersion > 0)
            {
                ProfileHasDiscreteProbabilityValues = br.ReadBoolean();
                int arraysize = br.ReadInt32();
                if (arraysize > 0)
                {
                    DiscreteProfileProbability = new double[arraysize];
                    for (int i = 0; i < arraysize; ++i)
                    {
                        DiscreteProfileProbability[i] = br.ReadDouble();
                    }
                }
                else
                {
                    DiscreteProfileProbability = null;
                }
            }
        }

        public Guid uuid { get { return _ident; } }

        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath)
        {
            throw new NotImplementedException();
        }

        public Guid ObjectType => throw new NotImplementedException();

        //Standard crap
        const int _internalVersion = 1;
        Guid _ident = Guid.NewGuid();

        /// <summary>
        /// Maps a requested file version to the internal version written for it. Requested versions
        /// not listed here fall back to the 33.0 entry below 34, otherwise to _internalVersion.
        /// </summary>
        private static Dictionary<double, int> _versionMap = new Dictionary<double, int>()
        {
            { 33.0, 0 }
        };

        #endregion
    }
}
