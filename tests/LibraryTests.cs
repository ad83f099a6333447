using System;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    [Collection("Tables")]
    public class LibraryTests
    {
        static AfamAssayLibraryManager Mgr()
        {
            return (AfamAssayLibraryManager)AfamCaseManager.GetCaseManager().LibMgr();
        }

        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "afamlib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An assay with one raw table: one cut (100-200 C) holding a density.
        internal static IAfamAssay Fill(AfamCase c, string name, double density)
        {
            AfamAssayTable a = (AfamAssayTable)c.CreateAssay(name);
            IAfamPropertiesForCutsTable t = a.CreateRawDataTable("TBP");
            IAfamCutDescription cut = t.Cuts.CreateCut();
            cut.Name = "C1";
            cut.LowerTemperature.SetValueSI(100.0);
            cut.UpperTemperature.SetValueSI(200.0);
            t.Properties.CreatePropertyInstance("StdLiquidDensity");
            t.CreateAt(0, 0).SetValueSI(density);
            return a;
        }

        internal static double Density(IAfamAssay a)
        {
            return ((IAfamAssayTable)a).namedRawDataCuts["TBP"][0, 0].ValueSI;
        }

        // J17/J18: a library made by the manager takes two assays, reopens from its file with the
        // same names and values, and gives one of them to a case; the built-in libraries open.
        [Fact]
        public void LibraryKeepsAssaysAndCopiesIntoCase()
        {
            AfamCase c = Cases.New();
            Fill(c, "Alpha", 850.0);
            Fill(c, "Beta", 920.0);
            AfamAssayLibraryManager mgr = Mgr();
            string dir = TempDir();
            Assert.True(mgr.CreateUserLibrary(dir, "Lib"));
            AfamAssayLibrary lib = (AfamAssayLibrary)mgr.UserLibraries[dir + "\\Lib.aal"];
            Assert.True(lib.AddToLibrary(c.FindAssay("Alpha")));
            Assert.True(lib.AddToLibrary(c.FindAssay("Beta")));

            AfamAssayLibraryManager mgr2 = Mgr();
            Assert.True(mgr2.LoadUserLibrary(dir, "Lib"));
            AfamAssayLibrary back = (AfamAssayLibrary)mgr2.UserLibraries[dir + "\\Lib.aal"];
            Assert.Equal(new[] { "Alpha", "Beta" }, back.AssayNames.ToArray());
            Assert.Equal(2, back.AssayCount);
            AfamCase target = Cases.New();
            IAfamAssay copy = back.CopyToCase("Beta", target, "B2");
            Assert.Same(copy, target.FindAssay("B2"));
            Assert.Equal(920.0, Density(copy));

            Assert.True(((AfamAssayLibrary)mgr.BuiltInLibrary).IsReadOnly);
            Assert.NotNull(mgr.BuiltInLibOGJ2013);
        }

        // A characterized assay: two cuts (0-200 and 200-600 C) with yields and densities.
        static IAfamAssay Characterized(AfamCase c, string name, string tag, double light, double heavy)
        {
            AfamAssayTable a = (AfamAssayTable)c.CreateAssay(name);
            a.Description.PIMSTag = tag;
            IAfamPropertiesForCutsTable t = a.CreateRawDataTable("TBP");
            double[] lo = { 0, 200 }, hi = { 200, 600 }, yield = { 40, 60 }, dens = { light, heavy };
            t.Properties.CreatePropertyInstance("CutYieldByWt");
            t.Properties.CreatePropertyInstance("StdLiquidDensity");
            for (int i = 0; i < 2; i++)
            {
                IAfamCutDescription cut = t.Cuts.CreateCut();
                cut.LowerTemperature.SetValueSI(lo[i]);
                cut.UpperTemperature.SetValueSI(hi[i]);
                t.CreateAt(i, 0).SetValueSI(yield[i]);
                t.CreateAt(i, 1).SetValueSI(dens[i]);
            }
            Assert.True(a.Characterize());
            return a;
        }

        // J19: a summary of two characterized assays holds their cut and bulk values and a
        // description item, also after save and reopen.
        [Fact]
        public void SummaryHoldsValuesAfterReopen()
        {
            AfamCase c = Cases.New();
            IAfamAssay a = Characterized(c, "A", "TA", 700, 900);
            Characterized(c, "B", "TB", 750, 950);
            AfamSummaryTable st = (AfamSummaryTable)c.AssaySummaryTable;
            IAfamUnitValue degC = AfamUnitTable.GetTable().FindDimension("Temperature").FindValue("C");
            st.AddDescriptionItem(AfamDescriptionItemType.PIMSTag);
            IAfamCutProperty naphtha = st.AddCutProperty("StdLiquidDensity", "Naphtha", 0, 200, degC);
            st.AddBulkProperty("StdLiquidDensity", "Whole");
            double cutA = a.CutProperty(naphtha.Property, 0, 200).ValueSI;
            double bulkA = a.BulkProperty(naphtha.Property).ValueSI;
            Assert.Equal("TA", st[0, 0].StringValue);
            Assert.Equal(cutA, st[1, 0].ValueSI);
            Assert.Equal(bulkA, st[2, 0].ValueSI);
            Assert.NotEqual(cutA, st[1, 1].ValueSI);
            string before = Grid(st);

            AfamSummaryTable back = (AfamSummaryTable)PimsTests.Reopen(c).AssaySummaryTable;
            Assert.Equal(before, Grid(back));
        }

        static string Grid(AfamSummaryTable st)
        {
            string s = "";
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 2; j++)
                    s += " " + (i == 0 ? st[i, j].StringValue : st[i, j].ValueSI.ToString());
            return s;
        }
    }
}
