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
    }
}
