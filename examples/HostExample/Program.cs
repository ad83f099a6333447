using System;
using BelneLia.TorroRex.AfamData;
using BelneLia.TorroRex.Infrastructure;

namespace HostExample
{
    /// <summary>
    /// Does the planning host's part as the README lists it: starts the case manager in its run mode, loads the
    /// unit table, the global property list and the property table, and asks for a new case.
    /// It holds no licence cookie, so the library checks the licence itself.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            AfamCaseManager manager = AfamCaseManager.GetCaseManager();
            manager.SetAFAMRunMode((int)RunMode.PIMS);
            manager.UnitTable(true);
            manager.ContPropTable();
            manager.PropertyTable(true);
            IAfamCase theCase = manager.NewCase();
            if (theCase == null)
            {
                Console.WriteLine("The case manager refused: no case was opened.");
                return 1;
            }
            Console.WriteLine("A new case was opened.");
            return 0;
        }
    }
}
