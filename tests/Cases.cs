using System.IO;
using BelneLia.TorroRex.Infrastructure;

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

        /// <summary>
        /// A new case file name in the temporary folder.
        /// </summary>
        public static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".afm");
        }

        /// <summary>
        /// Saves the case to a new file through the manager, in the given layout ("" for the current one), closes it and
        /// opens the file again.
        /// </summary>
        public static AfamCase SaveAndReopen(AfamCase theCase, string layout = "")
        {
            AfamCaseManager manager = AfamCaseManager.GetCaseManager();
            string file = TempFile();
            Xunit.Assert.True(manager.SaveCaseAs(theCase, file, layout));
            manager.CloseCase(theCase);
            return Open(file);
        }

        /// <summary>
        /// Opens a case file through the manager, behind the licence check as New() starts.
        /// </summary>
        public static AfamCase Open(string file)
        {
            return (AfamCase)AfamCaseManager.GetCaseManager().OpenCaseLicenseCheck(file, false, false);
        }

        /// <summary>
        /// An assay from plain input: four raw cuts with mass yields, density and sulfur (sulfur times
        /// sulfurScale), and a TBP curve of the whole crude.
        /// </summary>
        public static AfamAssayTable PlainAssay(AfamCase theCase, string name, double sulfurScale = 1.0)
        {
            AfamAssayTable assay = (AfamAssayTable)theCase.CreateAssay(name);
            IAfamPropertiesForCutsTable raw = assay.CreateRawDataTable("Cuts");
            double[] bounds = { -12345, 100, 200, 350, 12345 };
            double[] yields = { 18, 27, 30, 25 }, density = { 700, 780, 850, 960 }, sulfur = { 0.02, 0.1, 0.9, 2.5 };
            raw.Properties.CreatePropertyInstance("CutYieldByWt");
            raw.Properties.CreatePropertyInstance("StdLiquidDensity");
            raw.Properties.CreatePropertyInstance("SulfurByWt");
            for (int i = 0; i < 4; i++)
            {
                IAfamCutDescription cut = raw.Cuts.CreateCut();
                cut.Name = "C" + i;
                cut.LowerTemperature.ValueSI = bounds[i];
                cut.UpperTemperature.ValueSI = bounds[i + 1];
                raw.CreateAt(i, 0).SetValueSI(yields[i]);
                raw.CreateAt(i, 1).SetValueSI(density[i]);
                raw.CreateAt(i, 2).SetValueSI(sulfur[i] * sulfurScale);
            }
            IAfamPropertiesForCutsTable dist = assay.DistillationData;
            IAfamCutDescription whole = dist.Cuts.CreateCut();
            whole.LowerTemperature.ValueSI = -12345;
            whole.UpperTemperature.ValueSI = 12345;
            double[] pct = { 0, 10, 30, 50, 70, 90, 100 }, tbp = { 20, 80, 180, 270, 380, 520, 750 };
            for (int j = 0; j < pct.Length; j++)
            {
                IAfamPropertyInstance p = dist.Properties.CreatePropertyInstance("Distillation Mass @ X Pct");
                p.Parameter.ValueSI = pct[j];
                p.Method = "TBP";
                dist.CreateAt(0, j).SetValueSI(tbp[j]);
            }
            return assay;
        }
    }
}
