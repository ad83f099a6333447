using System;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    [Collection("Tables")]
    public class PimsTests
    {
        internal static AfamCase Reopen(AfamCase c)
        {
            string dir = Path.Combine(Path.GetTempPath(), "afamcase-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = dir + "\\Case.ara";
            Assert.True(c.StoreAs(file));
            c.Close();
            AfamRandomFile rf = new AfamRandomFile();
            rf.Open(file, FileMode.Open, FileAccess.Read);
            AfamCase back = new AfamCase(AfamCaseManager.GetCaseManager(), rf);
            back.Load();
            return back;
        }

        // J20: PIMS set-up with a cut-crudes block, towers and fractionation models survives save and reopen.
        [Fact]
        public void PimsConfigurationKeptAfterReopen()
        {
            AfamCase c = Cases.New();
            Assert.False(c.hasPIMSTables);
            AfamPIMSTables pt = (AfamPIMSTables)c.PIMSTables;
            pt.PIMSTableName = "Plan";
            ((AfamCutCrudesSetUp)pt.CreateSetup("ARL")).PIMSCrudeName = "Arab Light";
            ((AfamCutCrudesPropertyInfo)pt.CreatePropertyInfo("SPG", c)).PIMSPropertyDesc = "Gravity";
            ((AfamCutCrudesBuyTable)pt.CreateBuyTable("ARL")).BuyTableText = "buy";
            ((AfamCutCrudesCrdDistTable)pt.CreateCrdDistTable("CRDA", false)).CrdDistText = "dist";
            pt.CreateFracModel("LN1").SITop = 0.5;
            AfamCutCrudes cc = (AfamCutCrudes)pt.CreatePIMSTableAssay("ARL").CutCrudes;
            cc.CreateCutInfo("LN1");
            cc.CreateFracModel("LN1").SIBottom = 0.25;
            ((AFAMCutCrudeTowerCutList)((AFAMCutCrudesTowerList)cc.TowerList).Create("CDU").CutList).Create("LN1", AFAMCutCrudesTowerCutType.Product);

            AfamCase back = Reopen(c);
            Assert.True(back.hasPIMSTables);
            AfamPIMSTables bt = (AfamPIMSTables)back.PIMSTables;
            Assert.Equal("Plan", bt.PIMSTableName);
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
        }
    }
}
