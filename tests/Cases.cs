using System.IO;

namespace BelneLia.TorroRex.AfamData.Tests
{
    /// <summary>
    /// Starts behind the licence check, as AfamCaseManager.NewCase does after it.
    /// </summary>
    internal static class Cases
    {
        /// <summary>
        /// Loads the built-in unit, property and component tables once, as the host does at start.
        /// </summary>
        static Cases()
        {
            AfamCaseManager m = AfamCaseManager.GetCaseManager();
            m.UnitTable(true);
            m.ContPropTable();
            m.ComponentTable();
        }

        public static AfamCase New()
        {
            AfamRandomFile rf = new AfamRandomFile();
            rf.Open(null, FileMode.Create, FileAccess.ReadWrite);
            return new AfamCase(AfamCaseManager.GetCaseManager(), rf);
        }
    }
}
