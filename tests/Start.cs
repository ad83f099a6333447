using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class StartTests
    {
        // Here the licence server can't be reached, so the tracking licence is refused.
        [Fact]
        public void LicenceCheckRefusesWithoutServer()
        {
            AfamCaseManager manager = AfamCaseManager.GetCaseManager();
            Assert.False(manager.CheckTrackingLicense("SLM_TR_ALL_AFAM"));
        }
    }
}
