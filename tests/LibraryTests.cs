using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    [Collection("Tables")]
    public class LibraryTests
    {
        static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "afamlib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir + "\\" + name;
        }

        // J17/J18
        [Fact]
        public void LibraryKeepsAssaysAndCopiesIntoCase()
        {
            AfamCase c = Cases.New();
            c.CreateAssay("Alpha");
            c.CreateAssay("Beta");
            AfamAssayLibraryManager mgr = (AfamAssayLibraryManager)AfamCaseManager.GetCaseManager().LibMgr();
            string file = TempFile("Lib.aal");
            AfamAssayLibrary lib = (AfamAssayLibrary)mgr.ExternalCreateLibrary(file);
            lib.Close();
            Assert.True(lib.AddToLibrary(c.FindAssay("Alpha")));
            Assert.True(lib.AddToLibrary(c.FindAssay("Beta")));
            AfamAssayLibrary again = (AfamAssayLibrary)mgr.ExternalOpenLibrary(file);
            again.Close();
            Assert.Equal(new[] { "Alpha", "Beta" }, again.AssayNames.ToArray());
            AfamCase target = Cases.New();
            Assert.NotNull(again.CopyToCase("Beta", target, "B2"));
            Assert.NotNull(target.FindAssay("B2"));
        }
    }
}
