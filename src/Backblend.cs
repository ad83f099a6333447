/*
 * Holds a two-stream blend for one assay: a light-end stream and a heavy stream, each with a raw
 * input table and a result table, plus blend options and distillation plots by weight and by
 * volume. Edits to the raw tables copy property columns into the assay's MicroCuts and mark the
 * input changed. Edits to the result tables are logged in _characterizationChanges and trigger a
 * recut, but only once handlers are attached by a successful isBlendedAssay, a restore of a
 * characterized assay, or the copy constructor. isBlendedAssay rebuilds both result tables around
 * one whole-crude cut before the case calculator solves the blend. Save and Restore share one
 * binary layout in a fixed order, and Restore upgrades older versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal class Backblend : IBackblend
    {
        /// <summary>
        /// Current layout version written by Save. Restore treats versions below 2 as having no
        /// distillation plots, below 3 as needing an IBP/FBP reset, and below 4 as needing merged
        /// result tables and an input check.
        /// </summary>
        const int _internalVersion = 4;

        /// <summary>
        /// Passed to every table this class builds and to each calculator call; Restore also reads
        /// the assay's CCStatus to choose handler subscription and upgrades.
        /// </summary>
        protected AfamAssay _attachedAssay;
        protected AfamCase _case;

        /// <summary>
        /// Raw tables hold the input for each stream; their TableChanged handlers keep the assay's
        /// MicroCuts in step and flag the input as changed.
        /// </summary>
        protected AfamPropertiesForCutsTable _lightStreamRaw;
        protected AfamPropertiesForCutsTable _heavyStreamRaw;
        /// <summary>
        /// Result tables are replaced by isBlendedAssay and recut through the calculator; their
        /// handlers log edits into _characterizationChanges.
        /// </summary>
        protected AfamPropertiesForCutsTable _lightStreamTable;
        protected AfamPropertiesForCutsTable _heavyStreamTable;
        /// <summary>
        /// Blend options by name. The constructor seeds two keys with empty values, and Restore
        /// overwrites or adds whatever keys the stream holds.
        /// </summary>
        protected Dictionary<string, IAfamPropertyValue> _options;
        protected string _lightBasis;
        /// <summary>
        /// Lower and upper SI temperature bounds of the single "Whole Crude" cut that
        /// isBlendedAssay puts in each result table.
        /// </summary>
        private const double IBP = -12345;
        private const double FBP = 12345;
        /// <summary>
        /// Plots keyed by name, each mapping a double point to its value. isBlendedAssay empties
        /// both, Save writes them only for current layouts, and UpdateDistillationPlots renames
        /// entries.
        /// </summary>
        protected Dictionary<string, Dictionary<double, IAfamPropertyValue>> _distPlotByWt;
        protected Dictionary<string, Dictionary<double, IAfamPropertyValue>> _distPlotByVol;

        /// <summary>
        /// One logged result-table edit. isCutChange says whether cut or property holds the edited
        /// item, actionFlag is 1 for an added item and 0 for a changed one, and tableFlag is 1 for
        /// the light and 2 for the heavy result table, as CharacterizedTableChanged sets them.
        /// </summary>
        public struct _characterizationChange
        {
            public bool isCutChange;
            public IAfamCutDescription cut;
            public IAfamPropertyInstance property;
            public int actionFlag;
            public int tableFlag;
        }
        /// <summary>
        /// Appended to by CharacterizedTableChanged. A changed item gets at most one entry per
        /// table while an equal entry remains, and an added item's entry is dropped again when that
        /// item is removed.
        /// </summary>
        protected List<_characterizationChange> _characterizationChanges = new List<Backblend._characterizationChange>();

        /// <summary>
        /// Builds empty tables for both streams and gives each raw table its default columns. Only
        /// the raw tables are subscribed here; the result-table handlers wait for isBlendedAssay or
        /// Restore.
        /// </summary>
        public Backblend(AfamAssay assay, AfamCase afamcase)
        {
            _attachedAssay = assay;
            _case = afamcase;

            _lightStreamRaw = new AfamPropertiesForCutsTable(_case, _attachedAssay);
            _heavyStreamRaw = new AfamPropertiesForCutsTable(_case, _attachedAssay);

            _lightStreamTable = new AfamPropertiesForCutsTable(_case, _attachedAssay);
            _heavyStreamTable = new AfamPropertiesForCutsTable(_case, _attachedAssay);

            _options = new Dictionary<string, IAfamPropertyValue>();
            _options["H2S by Difference"] = new AfamPropertyValue();
            _options["NH3 by Difference"] = new AfamPropertyValue();

            // Columns are added before any handler is attached, so events raised while building
            // them reach neither the MicroCuts sync nor SetInputChanged.
            lightEndComponents(_lightStreamRaw);
            setHeavyProps(_heavyStreamRaw);
            _heavyStreamRaw.TableChanged += new TableChangedEventHandler(_heavyStreamInputChanged);
            _lightStreamRaw.TableChanged += new TableChangedEventHandler(lightStream_TableChanged);

            _distPlotByWt = new Dictionary<string, Dictionary<double, IAfamPropertyValue>>();
            _distPlotByVol = new Dictionary<string, Dictionary<double, IAfamPropertyValue>>();
        }

        /// <summary>
        /// Copies the tables and makes a fresh copy of every option and plot point value, so editing the copy
        /// leaves the options and plots of other untouched. The result-table handlers are attached right away,
        /// unlike the primary constructor.
        /// </summary>
        public Backblend(Backblend other, AfamAssay assay, AfamCase afamcase)
        {
            _attachedAssay = assay;
            _case = afamcase;

            _lightStreamRaw = new AfamPropertiesForCutsTable(other._lightStreamRaw, assay, afamcase);
            _lightStreamRaw.TableChanged += new TableChangedEventHandler(lightStream_TableChanged);
            _heavyStreamRaw = new AfamPropertiesForCutsTable(other._heavyStreamRaw, assay, afamcase);
            _heavyStreamRaw.TableChanged += new TableChangedEventHandler(_heavyStreamInputChanged);

            _lightStreamTable = new AfamPropertiesForCutsTable(other._lightStreamTable, assay, afamcase); 
            _lightStreamTable.TableChanged += new TableChangedEventHandler(_lightTableComponents_TableChanged);
            _heavyStreamTable = new AfamPropertiesForCutsTable(other._heavyStreamTable, assay, afamcase); 
            _heavyStreamTable.TableChanged += new TableChangedEventHandler(_heavyTable_TableChanged);

            _options = new Dictionary<string, IAfamPropertyValue>();
            if (other._options != null)
            {
                foreach (KeyValuePair<string, IAfamPropertyValue> pair in other._options)
                {
                    // The cast requires every option value to be an AfamPropertyValue; any other
                    // IAfamPropertyValue throws InvalidCastException here, and the same holds for
                    // plot values below.
                    _options.Add(pair.Key, new AfamPropertyValue((AfamPropertyValue)pair.Value));
                }
            }

            _distPlotByWt = new Dictionary<string,Dictionary<double,IAfamPropertyValue>>();
            if (other._distPlotByWt != null)
            {
                foreach (string key in other._distPlotByWt.Keys)
                {
                    Dictionary<double, IAfamPropertyValue> newPlot = new Dictionary<double, IAfamPropertyValue>();
                    foreach (KeyValuePair<double, IAfamPropertyValue> pair in other._distPlotByWt[key])
                    {
                        AfamPropertyValue newValue = new AfamPropertyValue((AfamPropertyValue)pair.Value);
                        newPlot.Add(pair.Key, newValue);
                    }
                    _distPlotByWt.Add(key, newPlot);
                }
            }
            _distPlotByVol = new Dictionary<string, Dictionary<double, IAfamPropertyValue>>();
            if (other._distPlotByVol != null)
            {
                foreach (string key in other._distPlotByVol.Keys)
                {
                    Dictionary<double, IAfamPropertyValue> newPlot = new Dictionary<double, IAfamPropertyValue>();
                    foreach (KeyValuePair<double, IAfamPropertyValue> pair in other._distPlotByVol[key])
                    {
                        AfamPropertyValue newValue = new AfamPropertyValue((AfamPropertyValue)pair.Value);
                        newPlot.Add(pair.Key, newValue);
                    }
                    _distPlotByVol.Add(key, newPlot);
                }
            }
        }

        /// <summary>
        /// The table setters cast to AfamPropertiesForCutsTable, so another implementation throws
        /// InvalidCastException. They do not move TableChanged subscriptions: handlers stay on the
        /// replaced table and none are added to the new one.
        /// </summary>
        public IAfamPropertiesForCutsTable LightStreamRaw
        {
            get
            {
                return _lightStreamRaw;
            }
            set
            {
                _lightStreamRaw = (AfamPropertiesForCutsTable)value;
            }
        }
        public IAfamPropertiesForCutsTable HeavyStreamRaw
        {
            get
            {
                return _heavyStreamRaw;
            }
            set
            {
                _heavyStreamRaw = (AfamPropertiesForCutsTable)value;
            }
        }
        public IAfamPropertiesForCutsTable LightStreamTable
        {
            get
            {
                return _lightStreamTable;
            }
            set
            {
                _lightStreamTable = (AfamPropertiesForCutsTable)value;
            }
        }
        public IAfamPropertiesForCutsTable HeavyStreamTable
        {
            get
            {
                return _heavyStreamTable;
            }
            set
            {
                _heavyStreamTable = (AfamPropertiesForCutsTable)value;
            }
        }
        /// <summary>
        /// A null dictionary makes Save write a count of 0 and makes the copy constructor copy
        /// nothing. Restore writes into this dictionary, so it must be non-null before a stream
        /// with options is restored.
        /// </summary>
        public Dictionary<string, IAfamPropertyValue> Options
        {
            get
            {
                return _options;
            }
            set
            {
                _options = value;
            }
        }
        public void BlendAssay()
        {
        }

        /// <summary>
        /// Rebuilds both result tables around one "Whole Crude" cut, merges earlier results back
        /// in, empties the distillation plots and returns the calculator's SolveBlend answer.
        /// Earlier tables are kept only when they have at least one cut. Both result fields point
        /// to new objects afterwards, and those objects get handlers only when the solve returns
        /// true.
        /// </summary>
        public bool isBlendedAssay()
        {
            AfamPropertiesForCutsTable heavy_temp = null;
            AfamPropertiesForCutsTable light_temp = null;
            if (_heavyStreamTable.Cuts.Cuts.Count() > 0)
            {
                heavy_temp = new AfamPropertiesForCutsTable(_heavyStreamTable);
            }
            if (_lightStreamTable.Cuts.Cuts.Count() > 0)
            {
                light_temp = new AfamPropertiesForCutsTable(_lightStreamTable);
            }

            // create the distillation table copy of the raw so we can xref the properties
            _heavyStreamTable = new AfamPropertiesForCutsTable(_heavyStreamRaw);
            
            // remove all cuts
            foreach (IAfamCutDescription cut in _heavyStreamTable.Cuts.Cuts.ToList())
            {
                // Removing cuts from a ToList snapshot keeps the live cut list from changing while
                // it is enumerated.
                _heavyStreamTable.Cuts.RemoveCut(cut);
            }
            // add a whole crude here
            IAfamCutDescription wholeCrudeCut = _heavyStreamTable.Cuts.CreateCut();
            wholeCrudeCut.Name = "Whole Crude";
            wholeCrudeCut.UpperTemperature.ValueSI = FBP;
            wholeCrudeCut.LowerTemperature.ValueSI = IBP;

            if (heavy_temp != null)
            {
                // Earlier heavy results are merged into the rebuilt table only after its
                // whole-crude cut exists.
                _heavyStreamTable.Merge(heavy_temp);
            }

            // reset the light stream cut table too...
            _lightStreamTable = new AfamPropertiesForCutsTable(_case, _attachedAssay);

            IAfamCutDescription lightCrudeCut = _lightStreamTable.Cuts.CreateCut();
            lightCrudeCut.Name = "Whole Crude";
            lightCrudeCut.LowerTemperature.ValueSI = IBP;
            lightCrudeCut.UpperTemperature.ValueSI = FBP;

            // create the light end table copy of the raw so we can xref the properties
            foreach (IAfamPropertyInstance propInst in _lightStreamRaw.Properties.PropertyInstances)
            {
                // Each light raw column is mirrored by name. Its parameter is copied unless the
                // name contains CutYield or Flow. For example, MassComposition with parameter C1
                // is copied with C1, while CutYieldByVol is left as CreatePropertyInstance made
                // it.
                IAfamPropertyInstance newp = _lightStreamTable.Properties.CreatePropertyInstance(propInst.Property.Name);
                if (!propInst.Property.Name.Contains("CutYield") && !propInst.Property.Name.Contains("Flow"))
                    newp.Parameter.StringValue = propInst.Parameter.StringValue;
            }

            if (light_temp != null)
            {
                _lightStreamTable.Merge(light_temp);
            }

            // Each solve starts from empty plots in both dictionaries.
            _distPlotByWt = new Dictionary<string, Dictionary<double, IAfamPropertyValue>>();
            _distPlotByVol = new Dictionary<string, Dictionary<double, IAfamPropertyValue>>();

            bool result = _case.Calculator().SolveBlend(_attachedAssay);
            if (result == true)
            {
                // Handlers are attached only after a successful solve, so changes the solve makes
                // to the new tables are not logged or recut.
                _heavyStreamTable.TableChanged += new TableChangedEventHandler(_heavyTable_TableChanged);
                _lightStreamTable.TableChanged += new TableChangedEventHandler(_lightTableComponents_TableChanged);
            }

            return result;
        }
        /// <summary>
        /// Appends three cuts with SI bounds 40 to 190, 190 to 340 and 340 to 700. It then gives
        /// every cut in the table, old or new, a freshly created value for each column, so values
        /// already present are replaced as well.
        /// </summary>
        private void setDistillationTable(AfamPropertiesForCutsTable table)
        {
            IAfamCutDescription cut = table.Cuts.CreateCut();
            cut.LowerTemperature.ValueSI = 40;
            cut.UpperTemperature.ValueSI = 190;
            cut.Name = "Naphtha";

            IAfamCutDescription cut2 = table.Cuts.CreateCut();
            cut2.LowerTemperature.ValueSI = 190;
            cut2.UpperTemperature.ValueSI = 340;
            cut2.Name = "LCO";

            IAfamCutDescription cut3 = table.Cuts.CreateCut();
            cut3.LowerTemperature.ValueSI = 340;
            cut3.UpperTemperature.ValueSI = 700;
            cut3.Name = "Bottoms";

            foreach (IAfamCutDescription newCut in table.Cuts.Cuts)
            {
                foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                {
                    IAfamPropertyValue newValue = table.Create(prop);
                    table[newCut, prop] = newValue;
                }
            }
        }

        /// <summary>
        /// Default heavy input columns: volume yield, standard liquid density and sulfur by weight.
        /// InitTables fills these for its default cuts.
        /// </summary>
        private void setHeavyProps(AfamPropertiesForCutsTable table)
        {
            table.Properties.CreatePropertyInstance("CutYieldByVol");
            table.Properties.CreatePropertyInstance("StdLiquidDensity");
            table.Properties.CreatePropertyInstance("SulfurByWt");
        }

        /// <summary>
        /// Appends to table one cut per cut of the assay's merged raw data, copying its name and
        /// both temperature bounds but no values.
        /// </summary>
        private void createCuts(AfamPropertiesForCutsTable table)
        {
            foreach (IAfamCutDescription cut in _attachedAssay.MergedRawData.Cuts.Cuts)
            {
                IAfamCutDescription newCut = table.Cuts.CreateCut();
                newCut.LowerTemperature.ValueSI = cut.LowerTemperature.ValueSI;
                newCut.Name = cut.Name;
                newCut.UpperTemperature.ValueSI = cut.UpperTemperature.ValueSI;
            }
        }

        /// <summary>
        /// Adds a volume yield column, then mass, mole and volume composition columns for each
        /// component in refsys order, each taking the component's AfamName as parameter.
        /// Hypothetical components and those with an empty name get no columns. For example, two
        /// named real components give 1 + 2×3 = 7 columns.
        /// </summary>
        private void lightEndComponents(AfamPropertiesForCutsTable table)
        {
            table.Properties.CreatePropertyInstance("CutYieldByVol");
            AfamAssayRefsys refsys = ((AfamAssayRefsys)_attachedAssay.RefsysFluidPkg);
            foreach (RefsysComponent comp in refsys.Complist)
            {
                if (comp.IsHypo == false)
                {
                    string name = comp.AfamName;
                    if (name != "")
                    { 
                        IAfamPropertyInstance newp;
                        newp = table.Properties.CreatePropertyInstance("MassComposition");
                        IAfamPropertyInstance newp2;
                        newp2 = table.Properties.CreatePropertyInstance("MoleComposition");
                        IAfamPropertyInstance newp3;
                        newp3 = table.Properties.CreatePropertyInstance("VolumeComposition");
                        newp.Parameter.StringValue = name;
                        newp2.Parameter.StringValue = name;
                        newp3.Parameter.StringValue = name;
                    }
                }
            }
        }

        /// <summary>
        /// The heavy input already holds its yield, density and sulfur columns from the
        /// constructor, so the default cuts get a value for each of them.
        /// </summary>
        public void InitTables()
        {
            setDistillationTable(_heavyStreamRaw);

            // The heavy result table gets the same three cuts, filled for whatever columns it has
            // at that time.
            setDistillationTable(_heavyStreamTable);
        }

        /// <summary>
        /// Writes the version, the four tables, the options and, unless an older layout is
        /// requested, the two plots; Restore must read them in the same order. Tables and values
        /// write directly to saveStream, so the writer is flushed first to keep its bytes ahead of
        /// theirs. Disposing a BinaryWriter closes its stream by default, and this writer is left
        /// undisposed, so saveStream stays open.
        /// </summary>
        public virtual void Save(Stream saveStream, double dver = -1)
        {
            BinaryWriter writer = new BinaryWriter(saveStream);

            // A non-negative dver asks for an older file layout; a version found in _versionMap
            // writes that mapped internal version, any other dver below 34 writes the 33.0 one, and
            // any other dver, or the default -1, writes _internalVersion.
            if (dver > -1)
            {
                // For example, dver 33.0 is in the map and writes 0, dver 33.5 is not in the map
                // but is below 34 and also writes 0, and dver 35 writes 4.
                if (_versionMap.ContainsKey(dver))
                    writer.Write(_versionMap[dver]);
                else if (dver < 34)
                    writer.Write(_versionMap[33.0]);
                else
                    writer.Write(_internalVersion);
            }
            else
                writer.Write(_internalVersion);
            writer.Flush();

            _lightStreamRaw.Save(saveStream, dver);
            _heavyStreamRaw.Save(saveStream, dver);
            _lightStreamTable.Save(saveStream, dver);
            _heavyStreamTable.Save(saveStream, dver);

            writer.Flush();
            // A null dictionary writes a count of 0, which Restore reads as no options, so the
            // constructor's defaults stay in place.
            if (_options == null)
                writer.Write(0);
            else
            {
                writer.Write(_options.Count);
                foreach (KeyValuePair<string, IAfamPropertyValue> obj in _options)
                {
                    writer.Write(obj.Key);
                    obj.Value.Save(saveStream, dver);
                }
            }

            // Layouts below 34 end after the options. They map to version 0, and Restore reads
            // plots only for versions above 1, so both sides stop at the same point.
            if (dver > -1 && dver < 34) return;
            // Each plot is written as its name, its point count, then point and value pairs; a
            // null dictionary writes a count of 0.
            if (_distPlotByWt == null)
                writer.Write(0);
            else
            {
                writer.Write(_distPlotByWt.Count);
                foreach (string key in _distPlotByWt.Keys)
                {
                    writer.Write(key);
                    writer.Write(_distPlotByWt[key].Count);
                    foreach (KeyValuePair<double,IAfamPropertyValue> pair in _distPlotByWt[key])
                    {
                        writer.Write(pair.Key);
                        pair.Value.Save(saveStream, dver);
                    }
                }
            }
            if (_distPlotByVol == null)
                writer.Write(0);
            else
            {
                writer.Write(_distPlotByVol.Count);
                foreach (string key in _distPlotByVol.Keys)
                {
                    writer.Write(key);
                    writer.Write(_distPlotByVol[key].Count);
                    foreach (KeyValuePair<double, IAfamPropertyValue> pair in _distPlotByVol[key])
                    {
                        writer.Write(pair.Key);
                        pair.Value.Save(saveStream, dver);
                    }
                }
            }
        }

        /// <summary>
        /// Reads back what Save wrote, then upgrades older data when the assay is characterized.
        /// Versions below 3 get their IBP/FBP reset. Versions below 4 get their result cut sets
        /// merged and are marked not characterized if the calculator rejects their input; the merge
        /// runs whatever the status.
        /// </summary>
        public virtual void Restore(Stream saveStream)
        {
            BinaryReader reader = new BinaryReader(saveStream);

            // Read as a 32-bit int, matching the int Save writes for both _internalVersion and
            // mapped versions.
            int ver = reader.ReadInt32();

            // Each table's Restore consumes its own part of the shared stream, so these calls must
            // follow the same order as in Save: light raw, heavy raw, light table, heavy table.
            // The input handlers stay subscribed from the constructor, as the tables are restored in place.
            _lightStreamRaw.Restore(saveStream);
            _heavyStreamRaw.Restore(saveStream);

            _lightStreamTable.Restore(saveStream);
            _heavyStreamTable.Restore(saveStream);

            // Merging runs before any result-table handler is attached here, so cuts it adds are
            // neither logged nor recut.
            if (ver < 4)
            {
                MergeResultTables();
            }
            // Result-table handlers are attached here only for an assay whose status is
            // Characterized when the tables are read.
            if (_attachedAssay.Description.CCStatus == AfamAssayStatus.Characterized)
            {
                _lightStreamTable.TableChanged += new TableChangedEventHandler(_lightTableComponents_TableChanged);
                _heavyStreamTable.TableChanged += new TableChangedEventHandler(_heavyTable_TableChanged);
            }

            // Keys read from the stream overwrite the constructor's defaults or add new entries;
            // defaults absent from the stream keep their empty values.
            int ocount = reader.ReadInt32();
            for (int n = 0; n < ocount; n++)
            {
                string key = reader.ReadString();
                AfamPropertyValue value = new AfamPropertyValue();
                value.Restore(saveStream);
                _options[key] = value;
            }
            // Plots exist only from version 2 on. For older data both plot dictionaries keep
            // whatever they held before Restore.
            if(ver>1)
            {
                _distPlotByWt = new Dictionary<string,Dictionary<double,IAfamPropertyValue>>();
                int tcount = reader.ReadInt32();
                for (int i = 0; i < tcount; i++)
                {
                    string key = reader.ReadString();
                    int numPoints = reader.ReadInt32();
                    Dictionary<double, IAfamPropertyValue> plot = new Dictionary<double, IAfamPropertyValue>();
                    for (int j = 0; j < numPoints; j++)
                    {
                        double pt = reader.ReadDouble();
                        AfamPropertyValue value = new AfamPropertyValue();
                        value.Restore(saveStream);
                        plot.Add(pt, value);
                    }
                    _distPlotByWt.Add(key, plot);
                }
                _distPlotByVol = new Dictionary<string, Dictionary<double, IAfamPropertyValue>>(); 
                tcount = reader.ReadInt32();
                for (int i = 0; i < tcount; i++)
                {
                    string key = reader.ReadString();
                    int numPoints = reader.ReadInt32();
                    Dictionary<double, IAfamPropertyValue> plot = new Dictionary<double, IAfamPropertyValue>();
                    for (int j = 0; j < numPoints; j++)
                    {
                        double pt = reader.ReadDouble();
                        AfamPropertyValue value = new AfamPropertyValue();
                        value.Restore(saveStream);
                        plot.Add(pt, value);
                    }
                    _distPlotByVol.Add(key, plot);
                }
            }

            // These upgrades run after the options and plots are read, so the whole record is
            // consumed before the calculator works on the assay.
            if (ver < 3 && _attachedAssay.Description.CCStatus == AfamAssayStatus.Characterized)
            {
                _case.Calculator().ResetAssayIBPFBP(_attachedAssay);
            }

            // Only the status changes here; result-table handlers attached above stay subscribed.
            if (ver < 4 && _attachedAssay.Description.CCStatus == AfamAssayStatus.Characterized)
            {
                if (!_case.Calculator().IsInputDataValid(_attachedAssay))
                {
                    _attachedAssay.SetNotCharacterized();
                }
            }
        }

        /// <summary>
        /// Gives both result tables the union of their cuts. For example, with light {A} and heavy
        /// {B}, the first pass adds A to heavy, giving {B, A}. The second pass adds B to light,
        /// giving {A, B}, and finds A already present.
        /// </summary>
        private void MergeResultTables()
        {
            CheckForMatches(_lightStreamTable, _heavyStreamTable);
            CheckForMatches(_heavyStreamTable, _lightStreamTable);
        }

        /// <summary>
        /// Adds to table2 a cut with the name and bounds of each table1 cut that CompareCuts
        /// matches with none of table2's cuts. No values are copied, and a null table on either
        /// side does nothing.
        /// </summary>
        private void CheckForMatches(IAfamPropertiesForCutsTable table1, IAfamPropertiesForCutsTable table2)
        {
            if (table1 == null || table2 == null)
            {
                return;
            }
            foreach (IAfamCutDescription cut in table1.Cuts.Cuts)
            {
                bool isMatch = false;
                foreach (IAfamCutDescription cut2 in table2.Cuts.Cuts)
                {
                    if (CompareCuts(cut, cut2))
                    {
                        isMatch = true;
                        break;
                    }
                }
                if (!isMatch)
                {
                    IAfamCutDescription mergeCut = table2.Cuts.CreateCut();
                    mergeCut.Name = cut.Name;
                    mergeCut.LowerTemperature.SetValueSI(cut.LowerTemperature.ValueSI, false);
                    mergeCut.UpperTemperature.SetValueSI(cut.UpperTemperature.ValueSI, false);
                }
            }
        }

        /// <summary>
        /// Cuts match only when the name and both SI bounds are exactly equal. The name test is
        /// ordinal and case-sensitive, and the doubles are compared without tolerance, so bounds of
        /// 190 and 190.0000001 do not match.
        /// </summary>
        private bool CompareCuts(IAfamCutDescription cut1, IAfamCutDescription cut2)
        {
            if (cut1.Name != cut2.Name)
            {
                return false;
            }
            if (cut1.LowerTemperature.ValueSI != cut2.LowerTemperature.ValueSI)
            {
                return false;
            }
            if (cut1.UpperTemperature.ValueSI != cut2.UpperTemperature.ValueSI)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the light raw columns, using property name plus parameter string as a key, and
        /// stops at the first repeated key. For example, with columns CutYieldByVol,
        /// MassComposition C1, MoleComposition C1, MassComposition C1 and VolumeComposition C1, the
        /// repeat is at index 3, so indexes 3 and 4 are removed and three columns remain.
        /// </summary>
        public void LightstreamFixUp()
        {
            List<string> list = new List<string>();
            int idx = 0;
            bool dupFound = false;
            while (idx < _lightStreamRaw.Properties.PropertyInstances.Count())
            {
                IAfamPropertyInstance prop = _lightStreamRaw.Properties.PropertyInstances.ElementAt(idx);
                // Yield and mass-flow columns are never checked, so repeats of them are kept.
                if (prop.Property.Name == "CutYieldByMol" || prop.Property.Name == "CutYieldByVol" || prop.Property.Name == "CutYieldByWt" || prop.Property.Name == "MassFlow")
                {
                    idx++;
                    continue;
                }
                else if (list.Contains(prop.Property.Name+prop.Parameter.StringValue))
                {
                    dupFound = true;
                    break;
                }
                list.Add(prop.Property.Name+prop.Parameter.StringValue);
                idx++;
            }
            // Every column from the first repeat to the end is removed, whether or not it is
            // itself a repeat.
            if (dupFound == true)
            {
                while (_lightStreamRaw.Properties.PropertyInstances.Count() > idx)
                {
                    _lightStreamRaw.Properties.RemovePropertyInstanceAtBB(idx);
                }
            }

        }



        /// <summary>
        /// Copies added heavy raw columns into the assay's MicroCuts and removes deleted ones from
        /// it. It then marks the assay input changed for every event, whether or not MicroCuts
        /// exists.
        /// </summary>
        void _heavyStreamInputChanged(object sender, TableChangedEventArgs e)
        {
            if (_attachedAssay.MicroCuts != null)
            {
                if (e.isPropEvent)
                {
                    AfamPropertiesForCutsTable table = (AfamPropertiesForCutsTable)sender;
                    PropertyInstanceListChangedEventArgs pe = e.PropEventArgs;
                    if (pe.ChangeType == PropertyInstanceListChangeType.Add)
                    {
                        int index = pe.NewIndex;
                        IAfamPropertyInstance inst = table.Properties[index];
                        IAfamProperty prop = inst.Property;
                        // A new column is copied only when its property asks for microcuts, has a
                        // parameter name and has a set parameter. This handler copies ValueSI
                        // whatever the parameter's type.
                        if (prop.GenerateMicrocut)
                        {
                            if (prop.ParameterName != null && inst.Parameter.VType != AfamValueType.NotSet)
                            {
                                IAfamPropertyInstance newMicroCutProp = _attachedAssay.MicroCuts.Properties.CreatePropertyInstance(prop.Name);
                                newMicroCutProp.Parameter.ValueSI = inst.Parameter.ValueSI;
                            }
                        }
                    }
                    else if (pe.ChangeType == PropertyInstanceListChangeType.Remove)
                    {
                        // The instance found at OldIndex in this table is the one passed to
                        // MicroCuts for removal.
                        int index = pe.OldIndex;
                        IAfamPropertyInstance inst = table.Properties[index];
                        _attachedAssay.MicroCuts.Properties.RemovePropertyInstance(inst);
                    }
                }
            }

            _attachedAssay.SetInputChanged();
        }

        /// <summary>
        /// Runs the same MicroCuts sync as the heavy handler, but copies a parameter as real or
        /// string according to its type. It also adds a changed column to MicroCuts when its
        /// parameter is set and MicroCuts does not yet hold it.
        /// </summary>
        void lightStream_TableChanged(object sender, TableChangedEventArgs e)
        {
            if (_attachedAssay.MicroCuts != null)
            {
                if (e.isPropEvent)
                {
                    AfamPropertiesForCutsTable table = (AfamPropertiesForCutsTable)sender;
                    PropertyInstanceListChangedEventArgs pe = e.PropEventArgs;
                    if (pe.ChangeType == PropertyInstanceListChangeType.Add)
                    {
                        int index = pe.NewIndex;
                        IAfamPropertyInstance inst = table.Properties[index];
                        IAfamProperty prop = inst.Property;
                        if (prop.GenerateMicrocut)
                        {
                            if (prop.ParameterName != null && inst.Parameter.VType != AfamValueType.NotSet )
                            {
                                IAfamPropertyInstance newMicroCutProp = _attachedAssay.MicroCuts.Properties.CreatePropertyInstance(prop.Name);
                                if (inst.Parameter.VType == AfamValueType.Real)
                                {
                                    newMicroCutProp.Parameter.ValueSI = inst.Parameter.ValueSI;
                                }
                                if (inst.Parameter.VType == AfamValueType.String) 
                                {
                                    newMicroCutProp.Parameter.StringValue = inst.Parameter.StringValue;
                                }                                
                            }
                        }
                    }
                    // This test is separate from the Add test above, but an event carries only one
                    // ChangeType, so at most one branch runs.
                    if (pe.ChangeType == PropertyInstanceListChangeType.Change)
                    {
                        int index = pe.OldIndex;
                        IAfamPropertyInstance inst = table.Properties[index];
                        // An IndexOf result of -1 means MicroCuts does not hold inst, so a
                        // matching column is created; a column already present is left as it is.
                        if (inst.Parameter.VType != AfamValueType.NotSet && _attachedAssay.MicroCuts.Properties.IndexOf(inst) == -1)
                        {
                            IAfamPropertyInstance newMicroCutProp = _attachedAssay.MicroCuts.Properties.CreatePropertyInstance(inst.Property.Name);
                            if (inst.Parameter.VType == AfamValueType.Real)
                            {
                                newMicroCutProp.Parameter.ValueSI = inst.Parameter.ValueSI;
                            }
                            if (inst.Parameter.VType == AfamValueType.String) 
                            {
                                newMicroCutProp.Parameter.StringValue = inst.Parameter.StringValue;
                            }
                        }
                    }
                    else if (pe.ChangeType == PropertyInstanceListChangeType.Remove)
                    {
                        int index = pe.OldIndex;
                        IAfamPropertyInstance inst = table.Properties[index];
                        _attachedAssay.MicroCuts.Properties.RemovePropertyInstance(inst);
                    }
                }
            }
            // Cut events marked Fixup return before SetInputChanged and leave the input flag as it
            // was; every other event sets it.
            if (e.isCutEvent && e.CutEventArgs.Fixup == true)
            {
                return;
            }
            _attachedAssay.SetInputChanged();
        }

        void _heavyTable_TableChanged(object sender, TableChangedEventArgs e)
        {
            // Flag 2 marks this table's entries in _characterizationChanges.
            CharacterizedTableChanged(_heavyStreamTable, 2, e);
        }

        void _lightTableComponents_TableChanged(object sender, TableChangedEventArgs e)
        {
            // Flag 1 marks this table's entries and turns on the light-basis row cleanup after a
            // recut.
            CharacterizedTableChanged(_lightStreamTable, 1, e);
        }

        /// <summary>
        /// Logs each result-table edit and recuts the table through the case calculator. Cut edits
        /// recut only in the cases chosen below, while every property event recuts. On the light
        /// table, each recut is followed by clearing the cells of rows with a light basis. The
        /// assay is marked dirty after every event.
        /// </summary>
        void CharacterizedTableChanged(AfamPropertiesForCutsTable table,int tableFlag, TableChangedEventArgs e)
        {
            if (e.isCutEvent)
            {
                CutSetChangedEventArgs ce = e.CutEventArgs;
                int index;
                bool doRecut = false;
                switch (ce.ChangeType)
                {
                    // An added cut is logged with actionFlag 1 but does not trigger a recut.
                    case CutSetChangeType.Add:
                        index = ce.NewIndex;
                        _characterizationChange cc_a;
                        cc_a.tableFlag = tableFlag;
                        cc_a.isCutChange = true;
                        cc_a.actionFlag = 1;
                        cc_a.cut = table.Cuts[index];
                        cc_a.property = null;
                        _characterizationChanges.Add(cc_a);
                        break;
                    case CutSetChangeType.Change:
                        // A changed cut is logged only when no cut entry for this table, added or
                        // changed, already compares equal to it.
                        IAfamCutDescription cut = table.Cuts[ce.OldIndex];
                        AfamCutDescription cutDescription = (AfamCutDescription)cut;
                        bool cut_found = false;
                        for(int i=0;i<this._characterizationChanges.Count;i++)
                        {
                            _characterizationChange cc = _characterizationChanges[i];
                            if (cc.tableFlag == tableFlag && cc.isCutChange && cutDescription.CompareTo(cc.cut) == 0)
				            {
					            cut_found = true;
					            break;
				            }
			            }
			            if (!cut_found)
			            {
				            _characterizationChange cc_c;
                            cc_c.tableFlag = tableFlag;
                            cc_c.isCutChange = true;
                            cc_c.actionFlag = 0;
                            cc_c.cut = cut;
                            cc_c.property = null;
				            _characterizationChanges.Add(cc_c);
			            }
                        // A recut is needed when a hypothetical cut has both bounds set, or when a
                        // non-hypothetical cut names a component. A hypothetical cut with only one
                        // bound set does not recut.
                        if (cut.isHypo)
                        {
                            if (cut.LowerTemperature.VType != AfamValueType.NotSet && cut.UpperTemperature.VType != AfamValueType.NotSet)
                            {
                                doRecut = true;
                            }
                        }
                        else if (cut.ComponentName != null && cut.ComponentName.Length > 0)
                            doRecut = true;

                        break;
                    // A removal always recuts. It drops the first logged addition whose cut is no
                    // longer in the table, so a cut added and then removed leaves no entry; logged
                    // changes to removed cuts remain.
                    case CutSetChangeType.Remove:
                        doRecut = true;
			            int c_found = -1;
			            for(int i=0;i<this._characterizationChanges.Count;i++)
			            {
				            _characterizationChange cc = _characterizationChanges[i];
				            if (cc.tableFlag == tableFlag && cc.isCutChange && cc.actionFlag == 1)
				            {
					            IAfamCutDescription addedCut = cc.cut;
					            if (table.Cuts.IndexOf(addedCut) == -1)
					            {
						            c_found = i;
						            break;
					            }
				            }
			            }
			            if (c_found > -1)
			            {
				            _characterizationChanges.RemoveAt(c_found);
			            }
                        break;
                    default:
                        break;
                }
                if (doRecut == true)
                {
                    _case.Calculator().ReCut(_attachedAssay, table);

                    // clean up hypos with bad properties
                    if (tableFlag == 1)
                    {
                        // For example, a cut with LightBasis "mass" keeps the columns whose
                        // description contains CutYield or Mass, and every other cell in its row
                        // is set to null. The Contains tests are case-sensitive, and a basis other
                        // than mole, mass or volume clears nothing.
                        foreach (IAfamCutDescription c in table.Cuts.Cuts)
                        {
                            if (c.LightBasis != "")
                            {
                                int rowIndex = table.Cuts.IndexOf(c);
                                if (c.LightBasis == "mole")
                                {
                                    foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                                    {
                                        if (!prop.Description.Contains("CutYield") && !prop.Description.Contains("Mole"))
                                        {
                                            int colIndex = table.Properties.IndexOf(prop);
                                            table[rowIndex, colIndex] = null;
                                        }
                                    }
                                }
                                else if (c.LightBasis == "mass")
                                {
                                    foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                                    {
                                        if (!prop.Description.Contains("CutYield") && !prop.Description.Contains("Mass"))
                                        {
                                            int colIndex = table.Properties.IndexOf(prop);
                                            table[rowIndex, colIndex] = null;
                                        }
                                    }
                                }
                                else if (c.LightBasis == "volume")
                                {
                                    foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                                    {
                                        if (!prop.Description.Contains("CutYield") && !prop.Description.Contains("Volume"))
                                        {
                                            int colIndex = table.Properties.IndexOf(prop);
                                            table[rowIndex, colIndex] = null;
                                        }
                                    }
                                }
                            }

                        }
                    }

                }
            }
            // Property edits are logged like cut edits, with added columns flagged 1 and changed
            // ones 0, but every property event, of any change type, ends in a recut.
            if (e.isPropEvent)
            {
                PropertyInstanceListChangedEventArgs pe = e.PropEventArgs;
                switch (pe.ChangeType)
                {
                    case PropertyInstanceListChangeType.Add:
                        _characterizationChange cc_a;
                        cc_a.tableFlag = tableFlag;
                        cc_a.isCutChange = false;
                        cc_a.actionFlag = 1;
                        cc_a.cut = null;
                        cc_a.property = table.Properties[pe.NewIndex];
                        _characterizationChanges.Add(cc_a);
                        break;
                    case PropertyInstanceListChangeType.Change:
                        IAfamPropertyInstance prop = table.Properties[pe.OldIndex];
                        AfamPropertyInstance propInstance = (AfamPropertyInstance)prop;
                        bool prop_found = false;
                        for(int i=0;i<_characterizationChanges.Count;i++)
			            {
				            _characterizationChange cc = _characterizationChanges[i];
				            if (cc.tableFlag == tableFlag && !cc.isCutChange && propInstance.CompareTo(cc.property)==0)
				            {
					            prop_found = true;
					            break;
				            }
			            }
			            if (!prop_found)
			            {
				            _characterizationChange cc;
                            cc.tableFlag = tableFlag;
                            cc.isCutChange = false;
                            cc.actionFlag = 0;
                            cc.cut = null;
                            cc.property = prop;
				            _characterizationChanges.Add(cc);
			            }
                        break;
                    // Drops the first logged added column that the table no longer holds, so a
                    // column added and then removed leaves no entry.
                    case PropertyInstanceListChangeType.Remove:
                        int p_found = -1;
			            for(int i=0;i<_characterizationChanges.Count;i++)
			            {
				            _characterizationChange cc = _characterizationChanges[i];
				            if (cc.tableFlag == tableFlag && !cc.isCutChange && cc.actionFlag == 1)
				            {
					            IAfamPropertyInstance addedProp = cc.property;
					            if (table.Properties.IndexOf(addedProp) == -1)
					            {
						            p_found = i;
						            break;
					            }
				            }
			            }
			            if (p_found > -1)
			            {
				            _characterizationChanges.RemoveAt(p_found);
			            }
                        break;
                    default:
                        break;
                }
                _case.Calculator().ReCut(_attachedAssay, table);

                // Applies the same light-basis row cleanup as after a cut recut, on the light
                // table only.
                if (tableFlag == 1)
                {
                    foreach (IAfamCutDescription c in table.Cuts.Cuts)
                    {
                        if (c.LightBasis != "")
                        {
                            int rowIndex = table.Cuts.IndexOf(c);
                            if(c.LightBasis =="mole")
                            {
                                foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                                {
                                    if (!prop.Description.Contains("CutYield") && !prop.Description.Contains("Mole"))
                                    {
                                        int colIndex = table.Properties.IndexOf(prop);
                                        table[rowIndex, colIndex] = null;
                                    }
                                }
                            }
                            else if(c.LightBasis =="mass")
                            {
                                foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                                {
                                    if (!prop.Description.Contains("CutYield") && !prop.Description.Contains("Mass"))
                                    {
                                        int colIndex = table.Properties.IndexOf(prop);
                                        table[rowIndex, colIndex] = null;
                                    }
                                }
                            }
                            else if(c.LightBasis =="volume")
                            {
                                foreach (IAfamPropertyInstance prop in table.Properties.PropertyInstances)
                                {
                                    if (!prop.Description.Contains("CutYield") && !prop.Description.Contains("Volume"))
                                    {
                                        int colIndex = table.Properties.IndexOf(prop);
                                        table[rowIndex, colIndex] = null;
                                    }
                                }
                            }
                        }

                    }
                }

            }
            // The assay is marked dirty even when a cut event caused no recut.
            _attachedAssay.SetDirty();
        }

        /// <summary>
        /// Stored and returned as is; Save, Restore and the copy constructor do not carry this
        /// value.
        /// </summary>
        public string LightBasis
        {
            get
            {
                return _lightBasis;
            }
            set
            {
                _lightBasis = value;
            }
        }

        /// <summary>
        /// Not written by Save, read by Restore or copied by the copy constructor.
        /// </summary>
        public Dictionary<string, Dictionary<string, double[]>> StreamDistillationCurves { get; set; }

        /// <summary>
        /// Returns the live dictionary, so edits made through it change what Save writes and what
        /// the copy constructor copies.
        /// </summary>
        public Dictionary<string, Dictionary<double, IAfamPropertyValue>> DistillationPlotByWt
        {
            get
            {
                return _distPlotByWt;
            }
        }

        public Dictionary<string, Dictionary<double, IAfamPropertyValue>> DistillationPlotByVol
        {
            get
            {
                return _distPlotByVol;
            }
        }

        /// <summary>
        /// Renames a plot in both dictionaries. For example, renaming A to B moves A's point
        /// dictionary under B, but a dictionary that lacks A or already has B is left unchanged.
        /// </summary>
        public void UpdateDistillationPlots(string oldName, string newName)
        {
            UpdateDistillationPlot(_distPlotByVol, oldName, newName);
            UpdateDistillationPlot(_distPlotByWt, oldName, newName);
        }

        private void UpdateDistillationPlot(Dictionary<string, Dictionary<double, IAfamPropertyValue>> distPlot, string oldName, string newName)
        {
            if(distPlot.ContainsKey(oldName) && !distPlot.ContainsKey(newName))
            {
                distPlot.Add(newName,distPlot[oldName]);
                distPlot.Remove(oldName);
            }
        }

        /// <summary>
        /// Maps a requested older layout to the version Save writes. 33.0 maps to 0, so Restore
        /// reads no plots for it and applies each version-based step.
        /// </summary>
        static Dictionary<double, Int32> _versionMap = new Dictionary<double, Int32>
        {
            {33.0,0 }
        };
    }
}
