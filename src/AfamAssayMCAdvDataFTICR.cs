/*
 * Holds one FTICR peak set as int-keyed maps, one per peak property such as masses, intensity,
 * Kmd, class name, type, DBE, point size and atom counts, plus string-keyed maps holding a matrix
 * or a value per class. AfamAssayMCAdvData keeps three of these and takes MassClassDictionary keys
 * for its ClassesFound list. Save and Restore read and write no bytes, so none of these maps is
 * persisted.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    public class AfamAssayMCAdvDataFTICR : IAfamAssayMCAdvDataFTICR
    {
        #region Constructors
        /// <summary>
        /// Every map starts empty and non-null, so callers can add entries without null checks;
        /// AfamAssayMCAdvData.ClassesFound treats an empty MassClassDictionary like a missing one
        /// and moves on to the next source.
        /// </summary>
        public AfamAssayMCAdvDataFTICR()
        {
            T_Mass = new Dictionary<int, double>();
            Intensity = new Dictionary<int, double>();
            Int_Mass = new Dictionary<int, double>();
            Kmd = new Dictionary<int, double>();
            Class = new Dictionary<int, string>();
            Type = new Dictionary<int, int>();
            C_Num = new Dictionary<int, int>();
            DBE = new Dictionary<int, int>();
            PointSize = new Dictionary<int, double>();
            H_Num = new Dictionary<int, int>();
            N_Num = new Dictionary<int, int>();
            O_Num = new Dictionary<int, int>();
            S_Num = new Dictionary<int, int>();
            C13_Num = new Dictionary<int, int>();
            S34_Num = new Dictionary<int, int>();
            MolClassDictionary = new Dictionary<string, double[,]>();
            MassClassDictionary = new Dictionary<string, double[,]>();
            MolecularWeightDictionary = new Dictionary<string, double[,]>();
            SignalClassDictionary = new Dictionary<string, double>();
        }
        /// <summary>
        /// Shares all nineteen dictionaries with the source instead of copying entries, so adding
        /// to a map through the copy changes the original too.
        /// </summary>
        public AfamAssayMCAdvDataFTICR(AfamAssayMCAdvDataFTICR other)
        {
            T_Mass = other.T_Mass;
            Intensity =other.Intensity;
            Int_Mass = other.Int_Mass;
            Kmd = other.Kmd;
            Class = other.Class;
            Type = other.Type;
            C_Num = other.C_Num;
            DBE = other.DBE;
            PointSize = other.PointSize;
            H_Num = other.H_Num;
            N_Num = other.N_Num;
            O_Num = other.O_Num;
            S_Num = other.S_Num;
            C13_Num = other.C13_Num;
            S34_Num = other.S34_Num;
            MolClassDictionary = other.MolClassDictionary;
            MassClassDictionary = other.MassClassDictionary;
            MolecularWeightDictionary = other.MolecularWeightDictionary;
            SignalClassDictionary = other.SignalClassDictionary;
        }
        #endregion Constructors
        #region Properties

        /// <summary>
        /// The int-keyed maps are filled independently; nothing here keeps their key sets aligned,
        /// so a key in T_Mass need not exist in Intensity.
        /// </summary>
        public Dictionary<int, double> T_Mass { get; set; }
        public Dictionary<int, double> Intensity { get; set; }
        public Dictionary<int, double> Int_Mass { get; set; }
        public Dictionary<int, double> Kmd { get; set; }
        public Dictionary<int, string> Class { get; set; }
        public Dictionary<int, int> Type { get; set; }
        public Dictionary<int, int> C_Num { get; set; }
        public Dictionary<int, int> DBE { get; set; }
        public Dictionary<int, double> PointSize { get; set; }
        public Dictionary<int, int> H_Num { get; set; }
        public Dictionary<int, int> N_Num { get; set; }
        public Dictionary<int, int> O_Num { get; set; }
        public Dictionary<int, int> S_Num { get; set; }
        public Dictionary<int, int> C13_Num { get; set; }
        public Dictionary<int, int> S34_Num { get; set; }
        public Dictionary<string, double[,]> MolClassDictionary { get; set; }
        /// <summary>
        /// These keys are what AfamAssayMCAdvData.ClassesFound returns when this set is the first
        /// non-empty source in its order.
        /// </summary>
        public Dictionary<string, double[,]> MassClassDictionary { get; set; }
        public Dictionary<string, double[,]> MolecularWeightDictionary { get; set; }
        public Dictionary<string, double> SignalClassDictionary { get; set; }
        #endregion Properties

        #region AfamObject implementation
        /// <summary>
        /// Writes nothing, not even a version number, and Restore reads nothing, so the stream
        /// position is left unchanged.
        /// </summary>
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
