using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class DataTests
    {
        // The shipped property and component tables and the two built-in library files load through the
        // manager, and a cut on a new case finds its Temperature property.
        [Fact]
        public void ShippedTablesAndLibrariesLoad()
        {
            AfamCase theCase = Cases.New();
            AfamCaseManager manager = AfamCaseManager.GetCaseManager();
            IAfamPropertyList props = manager.PropertyTable(true);
            Assert.Equal("Temperature", props.Find("KinematicViscosity").ParameterName);
            Assert.Equal(-60.3, ((AfamComponentList)manager.ComponentTable()).FindComponent("H2S").BoilingPoint.ValueSI, 1);
            AfamAssayLibraryManager libs = (AfamAssayLibraryManager)manager.LibMgr();
            Assert.NotNull(libs.BuiltInLibrary);
            Assert.NotNull(libs.BuiltInLibOGJ2013);
            IAfamAssay assay = theCase.CreateAssay("A");
            IAfamCutDescription cut = assay.CreateCut();
            Assert.Equal("Temperature", ((AfamPropertyValue)cut.LowerTemperature).Property.Name);
        }
    }
}
