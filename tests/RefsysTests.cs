using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class RefsysTests
    {
        private static int Column(IAfamPropertiesForCutsTable table, string property)
        {
            return table.Properties.IndexOf(table.Properties.PropertyInstancesForProperty(property).First());
        }

        // A characterized assay with 2 % propane on the whole crude, tied to a fluid package of propane and two hypos.
        private static AfamAssayTable WithPackage(AfamCase theCase)
        {
            AfamAssayTable assay = Cases.PlainAssay(theCase, "R");
            IAfamPropertiesForCutsTable ct = assay.ComponentData;
            IAfamCutDescription whole = ct.Cuts.CreateCut();
            whole.LowerTemperature.ValueSI = -12345;
            whole.UpperTemperature.ValueSI = 12345;
            ct.Properties.CreatePropertyInstance("MassComposition").Parameter.StringValue = "PROPANE";
            ct.CreateAt(0, 0).SetValueSI(2.0);
            Assert.True(assay.Characterize());
            IAfamAssayRefsys fp = theCase.CreateFluidPackage("FP");
            ((AfamAssayRefsys)fp).IsValid = true;
            Assert.True(theCase.AddRefsysComponentAt("FP", 0, "PROPANE", -42.1, -42.1, "Propane", false));
            Assert.True(theCase.AddRefsysComponentAt("FP", 1, "NBP150", 36, 250, "NBP150", true));
            Assert.True(theCase.AddRefsysComponentAt("FP", 2, "NBP400", 250, 800, "NBP400", true));
            assay.RefsysFluidPkg = fp;
            return assay;
        }

        // The refsys table holds one cut a hypo; hypo mole yields and pure fractions add up to 100.
        [Fact]
        public void RefsysTableFromFluidPackage()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = WithPackage(theCase);
            Assert.True(assay.ReCutRefSYSPropertyTable());
            IAfamPropertiesForCutsTable t = assay.RefSYSPropertyTable;
            Assert.Equal(new[] { "NBP150", "NBP400" }, t.Cuts.Cuts.Select(c => c.Name).ToArray());
            int y = Column(t, "CutYieldByMol");
            double pure = assay.PureRefsysCompProps["PROPANE"];
            Assert.True(pure > 0);
            Assert.Equal(100.0, t[0, y].ValueSI + t[1, y].ValueSI + pure, 6);
        }

        // A spiral refit fills the table from the package and marks the assay up to date; later recuts refit
        // from that result, merging a pure dropped from the package back into its hypo cut.
        [Fact]
        public void SpiralRefitThenRefitWithoutPure()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = WithPackage(theCase);
            Assert.True(assay.SpiralRefit());
            Assert.Equal(AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE, assay.Description.Status);
            Assert.True(assay.IsFromRawCSV());
            IAfamPropertiesForCutsTable t = assay.RefSYSPropertyTable;
            int y = Column(t, "CutYieldByMol");
            double light = t[0, y].ValueSI;
            Assert.True(theCase.RemoveRefsysComponent("FP", "Propane"));
            Assert.True(assay.ReCutRefSYSPropertyTable());
            t = assay.RefSYSPropertyTable;
            Assert.Empty(assay.PureRefsysCompProps);
            Assert.Equal(100.0, t[0, y].ValueSI + t[1, y].ValueSI, 6);
            Assert.True(t[0, y].ValueSI > light);
        }

        // Sulfur of the grid cut holding t.
        private static double SulfurAt(AfamAssayTable assay, double t)
        {
            IAfamPropertiesForCutsTable m = assay.MicroCuts;
            int j = Column(m, "SulfurByWt");
            int i = Enumerable.Range(0, m.Cuts.Length).First(k => m.Cuts[k].LowerTemperature.ValueSI <= t && t < m.Cuts[k].UpperTemperature.ValueSI);
            return m[i, j].ValueSI;
        }

        // Setting and then moving a guide point recharacterizes the property through it.
        [Fact]
        public void GuidePointRecharacterizes()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "G");
            Assert.True(assay.Characterize());
            var gp = (AfamGuidePointTable)assay.GuidePointForProperty(assay.CreatePropertyInstance("SulfurByWt"));
            double before = SulfurAt(assay, 295);
            var p = (AfamGuidePoint)gp.CreateGuidePoint();
            p.Temperature.ValueSI = 300;
            p.Value.ValueSI = 4.0;
            double set = SulfurAt(assay, 295);
            Assert.True(set > before + 0.5);
            p.Temperature.ValueSI = 150;
            Assert.True(SulfurAt(assay, 295) < set);
            Assert.True(SulfurAt(assay, 145) > 1.0);
            // Moving the guide point of a copy leaves the source's guide point where it was.
            var copy = (AfamAssayTable)theCase.CopyAssay(assay, "G2");
            var copied = ((AfamGuidePointTable)copy.GuidePointForProperty(gp.Property)).GuidePoints.First();
            copied.Temperature.ValueSI = 300;
            p.Value.ValueSI = 3.9;
            Assert.True(SulfurAt(assay, 145) > 1.0);
            // With a raw cut removed after the table was built, the reopened guide point still moves the property.
            IAfamCutSet rawCuts = assay.namedRawDataCuts["Cuts"].Cuts;
            Assert.True(rawCuts.RemoveCut(rawCuts[0]));
            var back = (AfamAssayTable)Cases.SaveAndReopen(theCase).FindAssay("G");
            var moved = ((AfamGuidePointTable)back.GuidePointForProperty(gp.Property)).GuidePoints.First();
            Assert.True(back.Characterize());
            double unmoved = SulfurAt(back, 295);
            moved.Temperature.ValueSI = 300;
            Assert.True(SulfurAt(back, 295) > unmoved + 0.5);
        }

        // Sulfur and mass yield of the 200-350 C cut.
        private static double[] MidCut(AfamAssayTable assay)
        {
            IAfamCutDescription cut = assay.CreateCut();
            cut.LowerTemperature.ValueSI = 200;
            cut.UpperTemperature.ValueSI = 350;
            return new[] { assay.CutProperty(assay.CreatePropertyInstance("SulfurByWt"), cut).ValueSI,
                assay.CutProperty(assay.CreatePropertyInstance("CutYieldByWt"), cut).ValueSI };
        }

        // Raw data hidden as deltas on the library grid characterizes back to the same result.
        [Fact]
        public void HiddenRawDataCharacterizesTheSame()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "H");
            Assert.True(assay.Characterize());
            double[] before = MidCut(assay);
            assay.HideRawDataAdjustedTable(assay.MergedRawData, assay.ComponentData, assay.DistillationData);
            assay.HideRawData();
            Assert.Equal("Whole Crude", assay.MergedRawData.Cuts[0].Name);
            assay.IsFromLibrary = true;
            assay.IsEditInput = false;
            assay.SetAssayInputChanged();
            Assert.True(assay.Characterize());
            double[] after = MidCut(assay);
            Assert.Equal(before[0], after[0], 3);
            Assert.Equal(before[1], after[1], 3);
        }

        // Chevron preparation characterizes the plain input, hides it on the library grid and leaves the
        // assay up to date with the results a plain characterization gives.
        [Fact]
        public void ChevronPreparationHidesRawData()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable plain = Cases.PlainAssay(theCase, "P");
            Assert.True(plain.Characterize());
            AfamAssayTable assay = Cases.PlainAssay(theCase, "V");
            assay.PrepareChevronAssay();
            Assert.Equal(AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE, assay.Description.Status);
            Assert.Equal("Whole Crude", assay.MergedRawData.Cuts[0].Name);
            Assert.Equal(0, Column(assay.MergedRawData, "CutYieldByWt"));
            double[] expected = MidCut(plain), got = MidCut(assay);
            Assert.Equal(expected[0], got[0], 3);
            Assert.Equal(expected[1], got[1], 3);
        }

        // Package rules: a name or refsys name already present is refused, the last package of a name is found,
        // an assay's package missing from the case is added back (also to a case that has no package list yet),
        // and an unvalidated package gives no table.
        [Fact]
        public void FluidPackageRules()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = WithPackage(theCase);
            Assert.False(theCase.AddRefsysComponentAt("FP", 0, "PROPANE", -42.1, -42.1, "C3", false));
            Assert.False(theCase.AddRefsysComponentAt("FP", 0, "X", 0, 10, "NBP150", true));
            Assert.False(theCase.AddRefsysComponentAt("None", 0, "X", 0, 10, "X", true));
            IAfamAssayRefsys second = theCase.CreateFluidPackage("FP");
            Assert.Same(second, theCase.FindFluidPackage("FP"));
            Assert.True(theCase.RemoveFluidPackage("FP"));
            Assert.Same(second, theCase.FindFluidPackage("FP"));
            Assert.True(theCase.RemoveFluidPackage(second));
            theCase.CheckAssayFPs();
            Assert.Same(assay.RefsysFluidPkg, theCase.FindFluidPackage("FP"));
            AfamCase bare = Cases.New();
            AfamAssayTable linked = Cases.PlainAssay(bare, "L");
            linked.RefsysFluidPkg = assay.RefsysFluidPkg;
            bare.CheckAssayFPs();
            Assert.Same(assay.RefsysFluidPkg, bare.FindFluidPackage("FP"));
            ((AfamAssayRefsys)assay.RefsysFluidPkg).IsValid = false;
            Assert.False(assay.ReCutRefSYSPropertyTable());
            Assert.False(assay.SpiralRefit());
            Assert.Equal(AfamAssayStatus.AFAM_ASSAYSTATUS_OUTDATE, assay.Description.Status);
        }

        // A pure boiling at or above the heaviest pure temperature keeps 0; its material stays in the hypo cuts.
        [Fact]
        public void HeavyPureGetsZero()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = WithPackage(theCase);
            Assert.True(theCase.AddRefsysComponentAt("FP", 1, "N-PENTANE", 36.1, 36.1, "n-Pentane", false));
            Assert.True(assay.ReCutRefSYSPropertyTable());
            Assert.Equal(0.0, assay.PureRefsysCompProps["N-PENTANE"]);
            IAfamPropertiesForCutsTable t = assay.RefSYSPropertyTable;
            int y = Column(t, "CutYieldByMol");
            Assert.Equal(100.0, t[0, y].ValueSI + t[1, y].ValueSI + assay.PureRefsysCompProps["PROPANE"], 6);
        }

        // An ignored guide point, or a removed one, no longer shapes the property; an update from the raw data
        // keeps the guide point rows in step.
        [Fact]
        public void GuidePointIgnoreRemoveUpdate()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "G");
            Assert.True(assay.Characterize());
            var gp = (AfamGuidePointTable)assay.GuidePointForProperty(assay.CreatePropertyInstance("SulfurByWt"));
            var p = (AfamGuidePoint)gp.CreateGuidePoint();
            p.Temperature.ValueSI = 300;
            p.Value.ValueSI = 4.0;
            double guided = SulfurAt(assay, 295);
            IAfamPropertiesForCutsTable raw = assay.namedRawDataCuts["Cuts"];
            raw[0, Column(raw, "SulfurByWt")].ValueSI = 0.03;
            gp.IgnoreInputFlags[1] = true;
            gp.Update();
            // Input rows and their flags follow the raw cuts; adjusted rows follow them and the guide point's cut.
            IAfamCutDescription[] cuts = gp.AllCuts.ToArray();
            Assert.Equal(new[] { 0.03, 0.1, 0.9, 2.5 }, cuts.Take(4).Select(c => gp[c, AfamGuidePointTableColumns.Input].ValueSI));
            Assert.Equal(new[] { false, true, false, false }, gp.IgnoreInputFlags);
            Assert.Equal(5, gp.CalculatedValues.Count());
            for (int i = 0; i < 4; i++)
            {
                double characterized = assay.Characterization[cuts[i], gp.Property].ValueSI;
                Assert.Equal(characterized, gp[cuts[i], AfamGuidePointTableColumns.AdjustedPredictedValue].ValueSI);
            }
            gp.IgnoreGuideFlags[0] = true;
            p.Value.ValueSI = 4.0001;
            double ignored = SulfurAt(assay, 295);
            Assert.True(ignored < guided - 0.5);
            Assert.True(gp.RemoveGuidePoint(p));
            Assert.False(gp.RemoveGuidePoint(p));
            Assert.Equal(ignored, SulfurAt(assay, 295), 6);
            // A raw cut added after the table was built shapes the property once the table is updated.
            IAfamCutDescription added = raw.Cuts.CreateCut();
            added.LowerTemperature.ValueSI = 300;
            added.UpperTemperature.ValueSI = 350;
            raw.CreateAt(4, Column(raw, "SulfurByWt")).SetValueSI(6.0);
            gp.Update();
            var q = (AfamGuidePoint)gp.CreateGuidePoint();
            q.Temperature.ValueSI = 150;
            q.Value.ValueSI = 0.5;
            Assert.True(SulfurAt(assay, 325) > 5.0);
        }

        // The valid micro-cut grid: 20 equal cuts from the rounded IBP, closed at the given IBP and FBP, with a
        // 50-degree cut when the FBP lies more than 50 past its rounded value; the values are recut onto it.
        [Fact]
        public void ValidMicroCutGrid()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "M");
            Assert.True(assay.Characterize());
            double[] before = MidCut(assay);
            assay.ShowValidMicroCutData(20, 680);
            IAfamCutSet cuts = assay.MergedRawData.Cuts;
            Assert.Equal(23, cuts.Length);
            Assert.Equal(new[] { 20.0, 40 }, new[] { cuts[0].LowerTemperature.ValueSI, cuts[0].UpperTemperature.ValueSI });
            Assert.Equal(new[] { 600.0, 650, 650, 680 }, new[] { cuts[21].LowerTemperature.ValueSI, cuts[21].UpperTemperature.ValueSI,
                cuts[22].LowerTemperature.ValueSI, cuts[22].UpperTemperature.ValueSI });
            int s = Column(assay.MergedRawData, "SulfurByWt");
            Assert.True(assay.MergedRawData[22, s].ValueSI > assay.MergedRawData[1, s].ValueSI);
            Assert.Equal(before[1], MidCut(assay)[1], 3);
        }

        // An overwrite assay recut with its fluid package unchanged gives back the hypo mole yields it was
        // characterized to, not a refit of them.
        [Fact]
        public void UnchangedPackageRecutGivesSavedTable()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = WithPackage(theCase);
            assay.OverWriteType = 1;
            Assert.True(assay.Characterize());
            IAfamPropertiesForCutsTable t = assay.RefSYSPropertyTable;
            int y = Column(t, "CutYieldByMol");
            double[] saved = { t[0, y].ValueSI, t[1, y].ValueSI };
            Assert.True(assay.ReCutRefSYSPropertyTable());
            t = assay.RefSYSPropertyTable;
            y = Column(t, "CutYieldByMol");
            Assert.Equal(saved, new[] { t[0, y].ValueSI, t[1, y].ValueSI });
        }

        // An assay whose input is a CSV table characterizes, and its refsys table holds that table's values.
        [Fact]
        public void CsvInputCharacterizesFromItsOwnTable()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = WithPackage(theCase);
            IAfamPropertiesForCutsTable csv = assay.CreateRawDataTable("InputByCSV");
            csv.Properties.CreatePropertyInstance("CutYieldByWt");
            csv.Properties.CreatePropertyInstance("SulfurByWt");
            double[] bounds = { 36, 250, 800 }, sulfur = { 0.3, 1.8 };
            for (int i = 0; i < 2; i++)
            {
                IAfamCutDescription cut = csv.Cuts.CreateCut();
                cut.LowerTemperature.ValueSI = bounds[i];
                cut.UpperTemperature.ValueSI = bounds[i + 1];
                csv.CreateAt(i, 0).SetValueSI(50);
                csv.CreateAt(i, 1).SetValueSI(sulfur[i]);
            }
            assay.OverWriteType = 2;
            Assert.True(assay.Characterize());
            IAfamPropertiesForCutsTable t = assay.RefSYSPropertyTable;
            int s = Column(t, "SulfurByWt");
            Assert.Equal(sulfur, new[] { t[0, s].ValueSI, t[1, s].ValueSI });
        }
    }
}
