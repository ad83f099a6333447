using System.IO;

namespace BelneLia.TorroRex.AfamData.Tests
{
    /// <summary>
    /// Starts behind the licence check, as AfamCaseManager.NewCase does after it.
    /// </summary>
    internal static class Cases
    {
        // The host loads the unit table before the property table, whose units it names. The first
        // property list it builds (ContPropTable) becomes the global table over the built-in one.
        static Cases()
        {
            AfamCaseManager.GetCaseManager().UnitTable(true);
            AfamCaseManager.GetCaseManager().ContPropTable();
            AfamCaseManager.GetCaseManager().PropertyTable(true);
        }

        public static AfamCase New()
        {
            AfamRandomFile rf = new AfamRandomFile();
            rf.Open(null, FileMode.Create, FileAccess.ReadWrite);
            return new AfamCase(AfamCaseManager.GetCaseManager(), rf);
        }
    }
}
