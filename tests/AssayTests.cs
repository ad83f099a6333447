using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class AssayTests
    {
        private static int Column(IAfamPropertiesForCutsTable table, string property)
        {
            return table.Properties.IndexOf(table.Properties.PropertyInstancesForProperty(property).First());
        }

        // A table of yield and sulfur on cuts between the given bounds.
        private static IAfamPropertiesForCutsTable NewTable(AfamAssayTable assay, params double[] bounds)
        {
            IAfamPropertiesForCutsTable table = assay.CreatePropertiesForCutsTable("Recut");
            table.Properties.CreatePropertyInstance("CutYieldByWt");
            table.Properties.CreatePropertyInstance("SulfurByWt");
            for (int i = 0; i + 1 < bounds.Length; i++)
            {
                IAfamCutDescription cut = table.Cuts.CreateCut();
                cut.LowerTemperature.ValueSI = bounds[i];
                cut.UpperTemperature.ValueSI = bounds[i + 1];
            }
            return table;
        }

        // Input is stored and marks the assay changed; characterization fills its tables from it.
        [Fact]
        public void CharacterizeFromPlainInput()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "A");
            Assert.Equal(AfamAssayStatus.NotCharacterized, assay.Description.Status);
            Assert.True(assay.Characterize());
            Assert.Equal(AfamAssayStatus.Successful, assay.Description.Status);
            IAfamPropertiesForCutsTable ch = assay.Characterization;
            int yield = Column(ch, "CutYieldByWt");
            double sum = 0;
            for (int i = 0; i < ch.Cuts.Length; i++)
            {
                if (ch.Cuts[i].LowerTemperature.ValueSI > -12345 || ch.Cuts[i].UpperTemperature.ValueSI < 12345)
                    sum += ch[i, yield].ValueSI;
            }
            Assert.Equal(100.0, sum, 6);
            Assert.True(assay.InitialBoilingPoint.ValueSI < assay.FinalBoilingPoint.ValueSI);
            int inputChanges = 0;
            assay.AssayChanged += (sender, e) => inputChanges += e._changeType == AssayChangeType.InputChanged ? 1 : 0;
            IAfamPropertiesForCutsTable raw = assay.namedRawDataCuts["Cuts"];
            raw[1, Column(raw, "SulfurByWt")].ValueSI = 0.2;
            Assert.Equal(AfamAssayStatus.ChangedInputs, assay.Description.Status);
            Assert.True(inputChanges > 0);

            // Reopening marks nothing changed; a column's method changed in the reopened case marks its input changed.
            AfamCase reopened = Cases.SaveAndReopen(theCase);
            AfamAssayTable back = (AfamAssayTable)reopened.FindAssay("A");
            IAfamPropertiesForCutsTable backRaw = back.namedRawDataCuts["Cuts"];
            Assert.False(reopened.IsDirty);
            Assert.True(back.Characterize());
            backRaw.Properties[Column(backRaw, "SulfurByWt")].Method = "D4294";
            Assert.Equal(AfamAssayStatus.ChangedInputs, back.Description.Status);
            AfamCaseManager.GetCaseManager().CloseCase(reopened);
        }

        // A cut's and the whole crude's property come from the input around them; an instance moved
        // to a property that takes a parameter gets one; a parameter of the wrong type is refused before
        // the engine is asked.
        [Fact]
        public void CutAndBulkPropertiesFollowInput()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "A");
            Assert.True(assay.Characterize());
            IAfamPropertyInstance sulfur = assay.CreatePropertyInstance("SulfurByWt");
            double cutValue = assay.CutProperty(sulfur, 150, 250).ValueSI;
            Assert.InRange(cutValue, 0.1, 0.9);
            double bulk = assay.BulkProperty(sulfur).ValueSI;
            Assert.Equal(0.18 * 0.02 + 0.27 * 0.1 + 0.3 * 0.9 + 0.25 * 2.5, bulk, 2);
            Assert.NotNull(assay.PlotCutProperty(sulfur, assay.Characterization.Cuts[1]));
            sulfur.Property = AfamPropertyList.GetTable().Find("Distillation Mass @ X Pct");
            sulfur.Parameter.ValueSI = 50.0;
            Assert.Equal(270.0, assay.BulkProperty(sulfur).ValueSI, 6);
            IAfamPropertyInstance composition = assay.CreatePropertyInstance("MassComposition");
            composition.Parameter.ValueSI = 1.0;
            Assert.Null(assay.BulkProperty(composition));
        }

        // A new table is recut onto its own cuts from the characterized assay.
        [Fact]
        public void RecutFillsNewTable()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "A");
            Assert.True(assay.Characterize());
            IAfamPropertiesForCutsTable table = NewTable(assay, -12345, 150, 250, 12345);
            assay.ReCut(table);
            Assert.Equal(100.0, table[0, 0].ValueSI + table[1, 0].ValueSI + table[2, 0].ValueSI, 6);
            Assert.True(table[0, 1].ValueSI < table[1, 1].ValueSI && table[1, 1].ValueSI < table[2, 1].ValueSI);

            // A cut added to the characterized table is recut by the table's own change event.
            IAfamPropertiesForCutsTable ch = assay.Characterization;
            IAfamCutDescription added = ch.Cuts.CreateCut();
            added.LowerTemperature.ValueSI = 150;
            added.UpperTemperature.ValueSI = 250;
            Assert.Equal(table[1, 1].ValueSI, ch[added, ch.Properties.PropertyInstancesForProperty("SulfurByWt").First()].ValueSI, 6);

            // A pure-component cut added there is kept with the case.
            ch.Cuts.CreateCut().ComponentName = "N-BUTANE";
            AfamCase reopened = Cases.SaveAndReopen(theCase);
            IAfamCutSet cuts = ((AfamAssay)reopened.FindAssay("A")).Characterization.Cuts;
            Assert.Contains("N-BUTANE", cuts.Cuts.Select(c => c.ComponentName));
            AfamCaseManager.GetCaseManager().CloseCase(reopened);
        }

        // A cut with a light basis keeps only its yields and the compositions on that basis.
        [Fact]
        public void FilterComponentsClearsOtherColumnsOfLightCuts()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "A");
            Assert.True(assay.Characterize());
            IAfamPropertiesForCutsTable table = NewTable(assay, -12345, 100, 12345);
            table.Cuts[0].LightBasis = "mass";
            assay.FilterComponents(table);
            Assert.NotNull(table[0, 0]);
            Assert.Null(table[0, 1]);
            Assert.NotNull(table[1, 1]);

            // The light cut written for file version 34 reads back whole, with its basis.
            MemoryStream saved = new MemoryStream();
            ((AfamCutDescription)table.Cuts[0]).Save(saved, 34);
            saved.Position = 0;
            AfamCutDescription back = new AfamCutDescription(theCase);
            back.Restore(saved);
            Assert.Equal("mass", back.LightBasis);
            Assert.Equal(saved.Length, saved.Position);
        }

        // The simulator export tables of a characterized assay hold its properties and its curve.
        [Fact]
        public void ExportTablesOfCharacterizedAssay()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "A");
            Assert.True(assay.Characterize());
            IAfamPropertiesForCutsTable properties = assay.GetAspenPlusPropertyTable();
            IAfamPropertiesForCutsTable distillation = assay.GetAspenPlusDistillationTable();
            // By volume the input puts 18 / 700 of its sum of yield / density below 100 C.
            double[] yields = { 18, 27, 30, 25 }, density = { 700, 780, 850, 960 };
            double below100 = 100 * (yields[0] / density[0]) / Enumerable.Range(0, 4).Sum(i => yields[i] / density[i]);
            int volumeYield = Column(properties, "CutYieldByVol");
            double previous = 0;
            for (int j = 0; j < distillation.Properties.Length; j++)
            {
                // Each point closes a cut of the property table, which holds the volume between it and the last point.
                double percent = distillation.Properties[j].Parameter.ValueSI;
                Assert.Equal(percent < below100, distillation[0, j].ValueSI < 100);
                Assert.Equal(percent - previous, properties[j, volumeYield].ValueSI, 6);
                previous = percent;
            }
            Assert.Equal(750.0, distillation[0, distillation.Properties.Length - 1].ValueSI, 6);
            double light = assay.GetCentroidPercent(properties.Cuts[0], false);
            double heavy = assay.GetCentroidPercent(properties.Cuts[properties.Cuts.Length - 1], false);
            Assert.True(light < heavy);

            // Without densities there is no volume curve: the cuts follow the boiling range, open at both ends.
            AfamAssayTable noDensity = (AfamAssayTable)theCase.CreateAssay("B");
            IAfamPropertiesForCutsTable raw = noDensity.CreateRawDataTable("Cuts");
            raw.Properties.CreatePropertyInstance("CutYieldByWt");
            double[] bounds = { -12345, 100, 200, 350, 12345 };
            for (int i = 0; i < 4; i++)
            {
                IAfamCutDescription cut = raw.Cuts.CreateCut();
                cut.LowerTemperature.ValueSI = bounds[i];
                cut.UpperTemperature.ValueSI = bounds[i + 1];
                raw.CreateAt(i, 0).SetValueSI(yields[i]);
            }
            Assert.True(noDensity.Characterize());
            IAfamCutSet cuts = noDensity.GetAspenPlusPropertyTable().Cuts;
            Assert.Equal(-12345, cuts[0].LowerTemperature.ValueSI);
            Assert.Equal(12345, cuts[cuts.Length - 1].UpperTemperature.ValueSI);
            for (int i = 0; i < cuts.Length; i++)
            {
                Assert.True(cuts[i].LowerTemperature.ValueSI < cuts[i].UpperTemperature.ValueSI);
            }
        }

        // An assay without input is refused: characterization fails and says so in its status.
        [Fact]
        public void EmptyAssayIsRefused()
        {
            AfamCase theCase = Cases.New();
            AfamAssay assay = (AfamAssay)theCase.CreateAssay("Empty");
            Assert.False(assay.Characterize());
            Assert.Equal(AfamAssayStatus.Failed, assay.Description.Status);
        }

        // A raw table with one gas-oil cut: its density set, its nitrogen column left empty.
        private static IAfamPropertiesForCutsTable GasOilTable(AfamAssayTable assay, string name, double density)
        {
            IAfamPropertiesForCutsTable table = assay.CreateRawDataTable(name);
            table.Properties.CreatePropertyInstance("StdLiquidDensity");
            table.Properties.CreatePropertyInstance("NitrogenByWt");
            IAfamCutDescription cut = table.Cuts.CreateCut();
            cut.Name = "GO";
            cut.LowerTemperature.ValueSI = 250;
            cut.UpperTemperature.ValueSI = 350;
            table.CreateAt(0, 0).SetValueSI(density);
            return table;
        }

        // Two raw tables of the same cut merge cell by cell: an empty cell takes the other table's value, a
        // filled one keeps its own.
        [Fact]
        public void MergedRawDataFillsEmptyCellFromOtherTable()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = (AfamAssayTable)theCase.CreateAssay("M");
            GasOilTable(assay, "Lab", 850);
            GasOilTable(assay, "N2", 900).CreateAt(0, 1).SetValueSI(950);
            IAfamPropertiesForCutsTable merged = assay.MergedRawData;
            Assert.Equal(950.0, merged[0, Column(merged, "NitrogenByWt")].ValueSI);
            Assert.Equal(850.0, merged[0, Column(merged, "StdLiquidDensity")].ValueSI);
        }
    }
}
