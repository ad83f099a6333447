/*
 * Holds one parameter of a model: its name, class, value, status, regression flag, bounds and
 * dependency flag. It persists these to a binary stream. Save writes a version number and then the
 * fields, putting a true marker before each double and the status. Restore reads them back in
 * exactly that order, so both methods must change together. The LowerBound setter drops negative
 * values unless the class is "Viscosity". IsValueValid recomputes validity from the bounds on each
 * read and stores it in the flag that Save writes.
 */
using BelneLia.TorroRex.Infrastructure;
using System;
using System.IO;

namespace BelneLia.TorroRex.AfamData
{
    internal class AfamAssayMCParamBase : IAfamAssayMCParamBase, IAfamObject
    {
        private const int _internalVersion = 1;
        private Guid _ident = Guid.NewGuid();
        private double _lowerBound;
        private bool _isValueValid;
        /// <summary>
        /// Marks a value or bound that has not been set; the default constructor gives it to the
        /// value and to both bounds.
        /// </summary>
        public const double FEMPTY = -32767.0;

        public AfamAssayMCParamBase()
        {
            this.MCParamName = string.Empty;
            this.MCClassName = string.Empty;
            this.MCParamValue = FEMPTY;
            this.MCParamStatus = -1;
            this.MCToBeRegressed = false;
            this.UpperBound = FEMPTY;
            // Assigned to the field because FEMPTY is negative: through the setter it would be
            // dropped, since the class name is still empty here.
            this._lowerBound = FEMPTY;
            this.IsDependent = false;
            this._isValueValid = true;
        }

        /// <summary>
        /// Copies every field except _ident, so the copy gets a fresh Guid from the field
        /// initializer.
        /// </summary>
        public AfamAssayMCParamBase(AfamAssayMCParamBase other)
        {
            this.MCParamName = other.MCParamName;
            this.MCClassName = other.MCClassName;
            this.MCParamValue = other.MCParamValue;
            this.MCParamStatus = other.MCParamStatus;
            this.MCToBeRegressed = other.MCToBeRegressed;
            this.UpperBound = other.UpperBound;
            // Copies the raw field, so a negative lower bound survives whatever the class name is.
            this._lowerBound = other._lowerBound;
            this.IsDependent = other.IsDependent;
            this._isValueValid = other._isValueValid;
        }

        #region ISaveable
        public void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter binaryWriter = new BinaryWriter(saveStream);
            // Written first; Restore reads it to decide whether the validity flag follows.
            binaryWriter.Write(AfamAssayMCParamBase._internalVersion);
            binaryWriter.Flush();
            // Null names are written as empty strings because BinaryWriter.Write(string) throws on
            // null.
            if (this.MCParamName == null)
                binaryWriter.Write("");
            else
                binaryWriter.Write(this.MCParamName);
            binaryWriter.Flush();
            if (this.MCClassName == null)
                binaryWriter.Write("");
            else
                binaryWriter.Write(this.MCClassName);
            binaryWriter.Flush();
            // Presence marker; Restore reads the double only when it reads true here.
            binaryWriter.Write(true);
            binaryWriter.Write(this.MCParamValue);
            binaryWriter.Flush();
            binaryWriter.Write(true);
            binaryWriter.Write(this.MCParamStatus);
            binaryWriter.Flush();
            binaryWriter.Write(this.MCToBeRegressed);
            binaryWriter.Write(true);
            binaryWriter.Write(this.UpperBound);
            binaryWriter.Flush();
            binaryWriter.Write(true);
            binaryWriter.Write(this._lowerBound);
            binaryWriter.Write(this.IsDependent);
            binaryWriter.Flush();
            // Writes the cached flag, which reflects the last IsValueValid read and not
            // necessarily the current value and bounds.
            binaryWriter.Write(this._isValueValid);
            binaryWriter.Flush();
        }

        public void Restore(Stream saveStream)
        {
            BinaryReader binaryReader = new BinaryReader(saveStream);
            int version = binaryReader.ReadInt32();
            this.MCParamName = binaryReader.ReadString();
            this.MCClassName = binaryReader.ReadString();
            if (binaryReader.ReadBoolean())
                this.MCParamValue = binaryReader.ReadDouble();
            if (binaryReader.ReadBoolean())
                this.MCParamStatus = binaryReader.ReadInt32();
            this.MCToBeRegressed = binaryReader.ReadBoolean();
            if (binaryReader.ReadBoolean())
                this.UpperBound = binaryReader.ReadDouble();
            if (binaryReader.ReadBoolean())
                this._lowerBound = binaryReader.ReadDouble();
            this.IsDependent = binaryReader.ReadBoolean();
            // Version 0 or lower streams end here, and the validity flag keeps its earlier value.
            if (version <= 0)
                return;
            this._isValueValid = binaryReader.ReadBoolean();
        }
        #endregion

        #region IAfamObject
        public Guid uuid => this._ident;
        public IAfamObjectDifference[] Compare(IAfamObject other, string[] currentPath) => throw new NotImplementedException();
        public Guid ObjectType => throw new NotImplementedException();
        #endregion

        public string MCParamName { get; set; }

        public string MCClassName { get; set; }

        public double MCParamValue { get; set; }

        public int MCParamStatus { get; set; }

        public bool MCToBeRegressed { get; set; }

        public double UpperBound { get; set; }

        public double LowerBound
        {
            get => this._lowerBound;
            set
            {
                // The comparison is case-sensitive. For any class other than "Viscosity", setting
                // -1 leaves the bound unchanged, while "Viscosity" accepts -1.
                if (!(this.MCClassName == "Viscosity"))
                {
                    if (value < 0.0)
                        return;
                    this._lowerBound = value;
                }
                else
                    this._lowerBound = value;
            }
        }

        public bool IsDependent { get; set; }

        public bool IsValueValid
        {
            get
            {
                // Example: a value of 5 with bounds 0 and 10 is valid. If the upper bound is still
                // FEMPTY, 5 exceeds it and the value is invalid. A NaN value fails both
                // comparisons, so it counts as valid.
                if (this.MCParamValue < this._lowerBound || this.MCParamValue > this.UpperBound)
                {
                    this._isValueValid = false;
                    return this._isValueValid;
                }
                this._isValueValid = true;
                return this._isValueValid;
            }
        }
    }
}
