using System;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class LibraryTests
    {
        private static AfamAssayLibraryManager LibraryManager()
        {
            return (AfamAssayLibraryManager)AfamCaseManager.GetCaseManager().LibMgr();
        }

        private static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "afamlib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An assay with one raw table: one cut (100-200 C) holding a density.
        private static IAfamAssay Fill(AfamCase c, string name, double density)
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

        private static double Density(IAfamAssay a)
        {
            return ((IAfamAssayTable)a).namedRawDataCuts["TBP"][0, 0].ValueSI;
        }

        // A library made by the manager takes two assays, reopens from its file with the
        // same names and values, and gives one of them to a case; opened read-only, it turns on
        // cold property consistency in a copy by index as by name.
        [Fact]
        public void LibraryKeepsAssaysAndCopiesIntoCase()
        {
            AfamCase c = Cases.New();
            Fill(c, "Alpha", 850.0);
            Fill(c, "Beta", 920.0).AdvSetting.IsColdPropertyConsistency = false;
            AfamAssayLibraryManager mgr = LibraryManager();
            string dir = TempFolder();
            Assert.True(mgr.CreateUserLibrary(dir, "Lib"));
            AfamAssayLibrary lib = (AfamAssayLibrary)mgr.UserLibraries[dir + "\\Lib.aal"];
            Assert.True(lib.AddToLibrary(c.FindAssay("Alpha")));
            Assert.True(lib.AddToLibrary(c.FindAssay("Beta")));

            AfamAssayLibraryManager mgr2 = LibraryManager();
            Assert.True(mgr2.LoadUserLibrary(dir, "Lib"));
            AfamAssayLibrary back = (AfamAssayLibrary)mgr2.UserLibraries[dir + "\\Lib.aal"];
            Assert.Equal(new[] { "Alpha", "Beta" }, back.AssayNames.ToArray());
            Assert.Equal(2, back.AssayCount);
            AfamCase target = Cases.New();
            IAfamAssay copy = back.CopyToCase("Beta", target, "B2");
            Assert.Same(copy, target.FindAssay("B2"));
            Assert.Equal(920.0, Density(copy));

            AfamAssayLibraryManager mgr3 = LibraryManager();
            Assert.True(mgr3.LoadUserLibraryReadOnly(dir, "Lib"));
            AfamAssayLibrary readOnly = (AfamAssayLibrary)mgr3.UserLibraries[dir + "\\Lib.aal"];
            Assert.True(readOnly.CopyToCase("Beta", Cases.New(), "B3").AdvSetting.IsColdPropertyConsistency);
            Assert.True(readOnly.CopyToCase(1, Cases.New(), "B4").AdvSetting.IsColdPropertyConsistency);
        }

        // A characterized assay: two cuts (0-200 and 200-600 C) with yields and densities.
        private static IAfamAssay Characterized(AfamCase c, string name, string tag, double light, double heavy)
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

        // A summary of two characterized assays holds their cut and bulk values and a
        // description item, also after save and reopen, which drops a row with neither property nor item.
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
            st.AddDescriptionItemAt(1, AfamDescriptionItemType.Country);
            st.CutProperties.ElementAt(1).DescriptionItem = AfamDescriptionItemType.NotItem;

            AfamSummaryTable back = (AfamSummaryTable)Cases.SaveAndReopen(c).AssaySummaryTable;
            Assert.Equal(before, Grid(back));

            // Exporting names one absent and one twice still reads back as just that column.
            var stream = new MemoryStream();
            st.Save(stream, new System.Collections.Generic.List<string> { "B", "Missing", "B" });
            stream.Position = 0;
            var onlyB = new AfamSummaryTable(c);
            onlyB.Restore(stream);
            Assert.Equal(new[] { "B" }, onlyB.Assays.Select(x => x.Name));
            Assert.Equal("TB", onlyB[0, 0].StringValue);
        }

        private static string Grid(AfamSummaryTable st)
        {
            string s = "";
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 2; j++)
                    s += " " + (i == 0 ? st[i, j].StringValue : st[i, j].ValueSI.ToString());
            return s;
        }

        // Library edits reach the file: a same-named assay replaces the old one, rename and remove
        // are kept, also after a copy of a missing name; an existing file isn't created over, a missing
        // one isn't loaded; built-ins refuse edits.
        [Fact]
        public void LibraryEditsKeptAndRefusals()
        {
            AfamCase c = Cases.New(), d = Cases.New();
            string dir = TempFolder(), key = dir + "\\Lib.aal";
            AfamAssayLibraryManager mgr = LibraryManager();
            Assert.True(mgr.CreateUserLibrary(dir, "Lib"));
            Assert.False(mgr.CreateUserLibrary(dir, "Lib"));
            Assert.False(mgr.LoadUserLibrary(dir, "Missing"));
            AfamAssayLibrary lib = (AfamAssayLibrary)mgr.UserLibraries[key];
            Assert.True(lib.AddToLibrary(Fill(c, "Alpha", 850.0)));
            Assert.True(lib.AddToLibrary(Fill(d, "Alpha", 860.0)));
            Assert.Null(lib.CopyToCase("Missing", Cases.New(), "M"));
            Assert.True(lib.AddToLibrary(Fill(c, "Beta", 920.0)));
            Assert.True(lib.RenameAssayInLibrary("Alpha", "Gamma"));
            Assert.False(lib.RenameAssayInLibrary("Alpha", "Delta"));
            Assert.True(lib.RemoveFromLibrary("Beta"));
            Assert.False(lib.RemoveFromLibrary("Beta"));

            AfamAssayLibraryManager mgr2 = LibraryManager();
            Assert.True(mgr2.LoadUserLibrary(dir, "Lib"));
            AfamAssayLibrary back = (AfamAssayLibrary)mgr2.UserLibraries[key];
            Assert.Equal(new[] { "Gamma" }, back.AssayNames.ToArray());
            Assert.Equal(860.0, Density(back.CopyToCase(0, Cases.New(), "G")));

            AfamAssayLibrary builtIn = (AfamAssayLibrary)mgr.BuiltInLibrary;
            Assert.False(builtIn.AddToLibrary(c.FindAssay("Beta")));
            Assert.False(builtIn.RemoveFromLibrary("Beta"));
            Assert.False(builtIn.RenameAssayInLibrary("Beta", "X"));

            // The default user library, in a temporary data folder: one that fails to load is kept, a missing one is made.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), temp = TempFolder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            try
            {
                string userFile = AfamCaseManager.LocalFileLocation.Replace('\\', '/') + "/UserAssayLibrary.aal";
                Assert.StartsWith(temp, userFile);
                Directory.CreateDirectory(Path.GetDirectoryName(userFile));
                File.WriteAllBytes(userFile, new byte[] { 1, 2, 3 });
                Assert.Null(LibraryManager().UserLibrary);
                Assert.False(LibraryManager().ResetUserLibrary());
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(userFile));
                File.Delete(userFile);
                Assert.NotNull(LibraryManager().UserLibrary);
                Assert.True(new FileInfo(userFile).Length > 0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }

        // Summary columns follow the case: a copy inserted at an index, a removal and a rename;
        // a removed row takes its values with it.
        [Fact]
        public void SummaryFollowsCaseAssays()
        {
            AfamCase c = Cases.New();
            IAfamAssay a = Characterized(c, "A", "TA", 700, 900);
            Characterized(c, "B", "TB", 750, 950);
            AfamSummaryTable st = (AfamSummaryTable)c.AssaySummaryTable;
            st.AddBulkProperty("StdLiquidDensity", "Whole");
            st.AddDescriptionItem(AfamDescriptionItemType.PIMSTag);
            double bulkB = st[0, 1].ValueSI;
            a.Description.PIMSTag = "TC";
            c.CopyAssay(a, "C", 1);
            Assert.Equal(new[] { "TA", "TC", "TB" }, Enumerable.Range(0, 3).Select(j => st[1, j].StringValue));
            Assert.Equal(bulkB, st[0, 2].ValueSI);
            Assert.True(c.RemoveAssay("A"));
            Assert.True(c.RenameAssay(c.FindAssay("B"), "B2"));
            Assert.Equal(new[] { "C", "B2" }, st.Assays.Select(x => x.Name));
            Assert.Equal(bulkB, st[0, 1].ValueSI);
            Assert.True(st.RemoveCutProperty(0));
            Assert.Equal("TB", st[0, 1].StringValue);
            Assert.Null(st[1, 0]);

            // A copy whose bulk value can't be computed yet gets an empty cell, which a parameter
            // set later fills.
            IAfamCutProperty mass = st.AddBulkProperty("Distillation Mass @ X Pct", "Whole");
            c.CopyAssay(c.FindAssay("C"), "D");
            mass.Property.Parameter.ValueSI = 50.0;
            Assert.Equal(st[1, 0].ValueSI, st[1, 2].ValueSI);

            // A column whose assay description can no longer be found shows empty description items.
            c.FindAssay("D").Description.Name = "E";
            st.Refresh();
            Assert.Equal(AfamValueType.None, st[0, 2].VType);
        }
    }
}
