/*
 * Checks that PIMS tables and their cut-crudes data come back intact through Cases.SaveAndReopen,
 * including a save in the "V8.7" layout. The SCD calibration tests build their data with
 * TowerSetup: one CDU tower whose two cuts, LN1 (30-90) and HN1 (90-180), both start with a
 * fractionation model top of 20. From that set-up the tests check the calibration input, the
 * initial guesses and the transfer of tuned values into the fractionation models. Every test makes
 * its own case with Cases.New, so no state is shared between tests.
 */
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class PimsTests
    {
        // PIMS set-up with a cut-crudes block, towers and fractionation models survives save and reopen.
        [Fact]
        public void PimsConfigurationKeptAfterReopen()
        {
            AfamCase c = Cases.New();
            // This check runs before PIMSTables is first read, so the true value asserted after
            // reopen comes from the set-up below.
            Assert.False(c.hasPIMSTables);
            AfamPIMSTables pt = (AfamPIMSTables)c.PIMSTables;
            pt.PIMSTableName = "Plan";
            ((AfamCutCrudesSetUp)pt.CreateSetup("ARL")).PIMSCrudeName = "Arab Light";
            ((AfamCutCrudesPropertyInfo)pt.CreatePropertyInfo("SPG", c)).PIMSPropertyDesc = "Gravity";
            ((AfamCutCrudesBuyTable)pt.CreateBuyTable("ARL")).BuyTableText = "buy";
            ((AfamCutCrudesCrdDistTable)pt.CreateCrdDistTable("CRDA", false)).CrdDistText = "dist";
            // The table-level model for LN1 gets a top of 0.5 and the cut-crudes model gets a
            // bottom of 0.25, so the asserts after reopen can tell which of the two lists each
            // value came from.
            pt.CreateFracModel("LN1").SITop = 0.5;
            AfamCutCrudes cc = (AfamCutCrudes)pt.CreatePIMSTableAssay("ARL").CutCrudes;
            cc.CreateCutInfo("LN1");
            cc.CreateFracModel("LN1").SIBottom = 0.25;
            ((AFAMCutCrudeTowerCutList)((AFAMCutCrudesTowerList)cc.TowerList).Create("CDU").CutList).Create("LN1", AFAMCutCrudesTowerCutType.Product);

            // The reopened case is a separate object; the remaining asserts read only from it.
            AfamCase back = Cases.SaveAndReopen(c);
            Assert.True(back.hasPIMSTables);
            AfamPIMSTables bt = (AfamPIMSTables)back.PIMSTables;
            Assert.Equal("Plan", bt.PIMSTableName);
            // Single also proves that save and reopen left exactly one entry in each list and
            // added no duplicates.
            Assert.Equal("Arab Light", ((AfamCutCrudesSetUp)bt.SetupList.Single()).PIMSCrudeName);
            Assert.Equal("Gravity", ((AfamCutCrudesPropertyInfo)bt.PropInfoList.Single()).PIMSPropertyDesc);
            Assert.Equal("buy", ((AfamCutCrudesBuyTable)bt.BuyTable.Single()).BuyTableText);
            Assert.Equal("dist", ((AfamCutCrudesCrdDistTable)bt.CrdDistTable.Single()).CrdDistText);
            Assert.Equal(0.5, bt.CrdFractionationList.Single().SITop);
            AfamCutCrudes bcc = (AfamCutCrudes)bt.PIMSTableAssays.Single().CutCrudes;
            Assert.Equal("LN1", bcc.CutInfoList.Single().PIMSCutCode);
            Assert.Equal(0.25, bcc.FindFracModelInfo("LN1").SIBottom);
            IAfamCutCrudesTowerCut cut = ((AFAMCutCrudesTowerList)bcc.TowerList).Find("CDU").CutList.Cuts.Single();
            Assert.Equal(AFAMCutCrudesTowerCutType.Product, cut.Type);

            // A sorted distribution table with a name of fewer than three letters is added.
            bt.CreateCrdDistTable("CR", true);
            // The new "CR" table goes after the reopened "CRDA" table, so both creation order and
            // the two-letter name are checked.
            Assert.Equal(new[] { "CRDA", "CR" }, bt.CrdDistTable.Select(x => x.CrdDistName));
            // The cut-crudes keeps its own distribution list, which had no entries before this
            // call, so Single shows that only this table was added.
            bcc.CreateCrdDistTable("CR", true);
            Assert.Equal("CR", bcc.CrdDistTable.Single().CrdDistName);

            // Saved again in the "V8.7" layout, which has no towers, the cut, the property link and what follows them are kept.
            AfamCutCrudesPropertyInfo sulfur = (AfamCutCrudesPropertyInfo)bt.CreatePropertyInfo("SUL", back);
            sulfur.AssayManagerPropName = "SulfurByWt";
            sulfur.AssayManagerPropInstance = new AfamPropertyInstance(back, "SulfurByWt");
            // The second argument picks the file layout for the save.
            AfamCase oldCase = Cases.SaveAndReopen(back, "V8.7");
            AfamPIMSTables oldTables = (AfamPIMSTables)oldCase.PIMSTables;
            Assert.Equal("buy", ((AfamCutCrudesBuyTable)oldTables.BuyTable.Single()).BuyTableText);
            Assert.Equal("SulfurByWt", oldTables.PropInfoList.Last().AssayManagerPropInstance.Property.Name);
            AfamCutCrudes oldCutCrudes = (AfamCutCrudes)oldTables.PIMSTableAssays.Single().CutCrudes;
            Assert.Equal("LN1", oldCutCrudes.CutInfoList.Single().PIMSCutCode);
            Assert.Equal(0.25, oldCutCrudes.FindFracModelInfo("LN1").SIBottom);
            AfamCaseManager.GetCaseManager().CloseCase(oldCase);
        }

        // Cut-crudes with tower CDU of two activity-model cuts, their boiling ranges and fractionation models.
        private static AfamCutCrudes TowerSetup(AfamCase c)
        {
            AfamCutCrudes cc = (AfamCutCrudes)((AfamPIMSTables)c.PIMSTables).CreatePIMSTableAssay("ARL").CutCrudes;
            AFAMCutCrudeTowerCutList cuts = (AFAMCutCrudeTowerCutList)((AFAMCutCrudesTowerList)cc.TowerList).Create("CDU").CutList;
            // The two cuts share the end point 90, which is LN1's FBP and HN1's IBP.
            string[] codes = { "LN1", "HN1" };
            double[] ibp = { 30, 90 }, fbp = { 90, 180 };
            for (int i = 0; i < 2; i++)
            {
                IAfamCutCrudesCutInfo ci = cc.CreateCutInfo(codes[i]);
                ci.NewIBP = ibp[i];
                ci.NewFBP = fbp[i];
                // Each model starts with a top of 20, so the transfer test can check which models
                // changed.
                cc.CreateFracModel(codes[i]).SITop = 20;
                cuts.Create(codes[i], AFAMCutCrudesTowerCutType.ActivityModel);
            }
            return cc;
        }

        // An SCD calibration of a tower builds its input from the tower configuration, makes
        // initial guesses from the cut end points and passes tuned parameters to the fractionation models.
        [Fact]
        public void ScdCalibrationGuessesAndTransfersTuning()
        {
            AfamCase c = Cases.New();
            AfamCutCrudes cc = TowerSetup(c);
            Assert.True(cc.InitializeSCDCalib());
            AFAMCutCrudesSCDCalibTower t = (AFAMCutCrudesSCDCalibTower)((AFAMCutCrudesSCDCalibTowerList)cc.SCDCalib).Towers["CDU"];
            Assert.True(t.IsFirstTower);
            // "OGS" comes before the two tower cuts, and the cut table built for the heavy stream
            // uses the same names in the same order.
            Assert.Equal(new[] { "OGS", "LN1", "HN1" }, ((AFAMCutCrudesSCDCalibTowerConfg)t.TowerConfiguration).PIMSCutCodes);
            IAfamPropertiesForCutsTable input = t.TowerInput.HeavyStreamInput;
            Assert.Equal(new[] { "OGS", "LN1", "HN1" }, input.Cuts.Cuts.Select(x => x.Name));
            // Index 1 is LN1, and its upper temperature equals the NewFBP of 90 set in TowerSetup.
            Assert.Equal(90.0, input.Cuts.Cuts.ElementAt(1).UpperTemperature.ValueSI);

            Assert.True(t.GenerateCalibInitialGuess());
            double[] guess = ((AFAMCutCrudesSCDCalibConfg)t.TowerCalibConfiguration).InitialGuess["LN1"];
            // Only the first three guess values are checked: LN1's FBP (90), LN1's IBP (30), then
            // HN1's FBP (180).
            Assert.Equal(new[] { 90.0, 30.0, 180.0 }, guess.Take(3));

            // Index 1 of the tuned array goes to the model's top and index 2 to its bottom. The
            // "XX" entry has no matching cut, yet the transfer still returns true.
            t.TowerCalibResults.TunedParam["LN1"] = new[] { 90.0, 15.0, 25.0 };
            t.TowerCalibResults.TunedParam["XX"] = new[] { 1.0, 2.0, 3.0 };
            Assert.True(t.TransferTuningParams());
            Assert.Equal(15.0, cc.FindFracModelInfo("LN1").SITop);
            Assert.Equal(25.0, cc.FindFracModelInfo("LN1").SIBottom);
            // HN1 has no tuned entry, so it keeps the top of 20 from TowerSetup.
            Assert.Equal(20.0, cc.FindFracModelInfo("HN1").SITop);

            // Cut end points given in F are set on the input cuts in SI (C).
            AfamCase fahrenheitCase = Cases.New();
            AfamCutCrudes fahrenheitCutCrudes = TowerSetup(fahrenheitCase);
            foreach (IAfamCutCrudesCutInfo info in fahrenheitCutCrudes.CutInfoList)
            {
                // The unit is set on every cut info before the tower list is read. This test reads
                // SCDCalib without calling InitializeSCDCalib.
                info.TemperatureUnit = "F";
            }
            AFAMCutCrudesSCDCalibTowerList fahrenheitList = (AFAMCutCrudesSCDCalibTowerList)fahrenheitCutCrudes.SCDCalib;
            AFAMCutCrudesSCDCalibTower fahrenheitTower = (AFAMCutCrudesSCDCalibTower)fahrenheitList.Towers["CDU"];
            IAfamPropertiesForCutsTable fahrenheitInput = fahrenheitTower.TowerInput.HeavyStreamInput;
            // For example, LN1's FBP of 90 F becomes (90 - 32) / 1.8, or about 32.22 C.
            Assert.Equal((90.0 - 32.0) / 1.8, fahrenheitInput.Cuts.Cuts.ElementAt(1).UpperTemperature.ValueSI, 9);
        }

        // A calibration (guesses, tuning, tower configuration) and swing-cut options are kept
        // after save and reopen; only known swing-cut tags can be set.
        [Fact]
        public void CalibrationAndSwingOptionsKeptAfterReopen()
        {
            AfamCase c = Cases.New();
            AfamCutCrudes cc = TowerSetup(c);
            AFAMCutCrudesSCDCalibTower t = (AFAMCutCrudesSCDCalibTower)((AFAMCutCrudesSCDCalibTowerList)cc.SCDCalib).Towers["CDU"];
            double[] guess = ((AFAMCutCrudesSCDCalibConfg)t.TowerCalibConfiguration).InitialGuess["LN1"];
            // The guess array is edited in place, and the same array is compared after reopen, so
            // the value 95 must be stored with the case.
            guess[0] = 95.0;
            t.TowerCalibResults.TunedParam["LN1"] = new[] { 90.0, 15.0, 25.0 };
            // SPG is first written to the dictionary directly and then set again through the
            // method; SUL is not a key in the dictionary, so that call returns false.
            cc.UserPropertySwingCutOption["SPG"] = 1;
            Assert.True(cc.SetSwingCutOption("SPG", 0));
            Assert.False(cc.SetSwingCutOption("SUL", 0));

            AfamCase back = Cases.SaveAndReopen(c);
            AfamCutCrudes bc = (AfamCutCrudes)((AfamPIMSTables)back.PIMSTables).PIMSTableAssays.Single().CutCrudes;
            AFAMCutCrudesSCDCalibTower bt = (AFAMCutCrudesSCDCalibTower)((AFAMCutCrudesSCDCalibTowerList)bc.SCDCalib).Towers["CDU"];
            Assert.Equal(guess, ((AFAMCutCrudesSCDCalibConfg)bt.TowerCalibConfiguration).InitialGuess["LN1"]);
            Assert.Equal(15.0, bt.TowerCalibResults.TunedParam["LN1"][1]);
            Assert.Equal(new[] { "OGS", "LN1", "HN1" }, ((AFAMCutCrudesSCDCalibTowerConfg)bt.TowerConfiguration).PIMSCutCodes);
            Assert.Equal(0, bc.UserPropertySwingCutOption["SPG"]);

            // The calibration of a tower since removed from the tower list is left out on reopen.
            AFAMCutCrudesTowerList towers = (AFAMCutCrudesTowerList)bc.TowerList;
            ((AFAMCutCrudesSCDCalibTowerList)bc.SCDCalib).CreateTower(towers.Create("VDU"));
            towers.Remove(towers.Find("CDU"));
            AfamCase again = Cases.SaveAndReopen(back);
            AfamCutCrudes againCutCrudes = (AfamCutCrudes)((AfamPIMSTables)again.PIMSTables).PIMSTableAssays.Single().CutCrudes;
            // After reopen, only VDU is left as a key in the calibration towers.
            Assert.Equal(new[] { "VDU" }, ((AFAMCutCrudesSCDCalibTowerList)againCutCrudes.SCDCalib).Towers.Keys);
        }
    }
}
