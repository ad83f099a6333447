using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class BlendTests
    {
        private static double Whole(IAfamAssay assay, string property)
        {
            IAfamPropertyInstance inst = assay.Characterization.Properties.PropertyInstancesForProperty(property).First();
            return assay.BulkProperty(inst).ValueSI;
        }

        // A blend of two characterized assays lies between them, moves with the fractions, is kept as an assay.
        [Fact]
        public void BlendTwoAssaysAndSaveAsAssay()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(theCase, "A"), b = Cases.PlainAssay(theCase, "B", 3.0);
            Assert.True(a.Characterize() && b.Characterize());
            double sa = Whole(a, "SulfurByWt"), sb = Whole(b, "SulfurByWt");
            AfamBlend blend = (AfamBlend)theCase.CreateBlend();
            blend.AddAssay(a, 0.25);
            blend.AddAssay(b, 0.75);
            Assert.True(blend.Blend());
            double s1 = Whole(blend, "SulfurByWt");
            Assert.Equal(0.25 * sa + 0.75 * sb, s1, 6);
            Assert.True(blend.SetFraction(a, 0.75) && blend.SetFraction(b, 0.25));
            Assert.True(blend.Blend());
            double s2 = Whole(blend, "SulfurByWt");
            Assert.True(sa < s2 && s2 < s1 && s1 < sb);
            Assert.True(blend.SaveAsAssay("AB"));
            IAfamAssay kept = theCase.FindAssay("AB");
            Assert.Equal(AfamAssayType.Blend, kept.AssayType);
            Assert.Equal(s2, Whole(kept, "SulfurByWt"), 6);
            Assert.Equal(s2, Whole(Cases.SaveAndReopen(theCase).FindAssay("AB"), "SulfurByWt"), 6);
        }

        // A back-blend of a light stream (components) and a heavy stream (cuts) fills both result tables.
        [Fact]
        public void BackBlendFillsStreamTables()
        {
            AfamCase theCase = Cases.New();
            AfamAssay assay = (AfamAssay)theCase.CreateAssay("BB");
            assay.IsBackBlend = true;
            Backblend bb = (Backblend)assay.BackBlend;
            bb.InitTables();
            IAfamPropertiesForCutsTable heavy = bb.HeavyStreamRaw, light = bb.LightStreamRaw;
            double[] yv = { 30, 40, 30 }, rho = { 750, 850, 950 }, sul = { 0.1, 1.0, 2.0 };
            for (int i = 0; i < 3; i++)
            {
                heavy[i, 0].ValueSI = yv[i];
                heavy[i, 1].ValueSI = rho[i];
                heavy[i, 2].ValueSI = sul[i];
            }
            IAfamCutDescription lc = light.Cuts.CreateCut();
            lc.Name = "Gas";
            lc.LightBasis = "mass";
            light.Properties.CreatePropertyInstance("MassComposition").Parameter.StringValue = "Propane";
            light.Properties.CreatePropertyInstance("MassComposition").Parameter.StringValue = "n-Butane";
            light.CreateAt(0, 0).SetValueSI(5);
            light.CreateAt(0, 1).SetValueSI(40);
            light.CreateAt(0, 2).SetValueSI(60);
            Assert.True(assay.Characterize());
            IAfamPropertiesForCutsTable ht = bb.HeavyStreamTable, lt = bb.LightStreamTable;
            int s = ht.Properties.IndexOf(ht.Properties.PropertyInstancesForProperty("SulfurByWt").First());
            // The heavy cuts' volumes weigh by their densities; the light stream's 5 is mass beside the heavy mass.
            double heavyMass = 0, heavySulfur = 0;
            for (int i = 0; i < 3; i++)
            {
                heavyMass += yv[i] * rho[i] / 1000;
                heavySulfur += yv[i] * rho[i] / 1000 * sul[i];
            }
            double lightShare = 5 / (5 + heavyMass);
            Assert.Equal(40 * lightShare, lt[0, 1].ValueSI, 6);
            Assert.Equal(60 * lightShare, lt[0, 2].ValueSI, 6);
            Assert.Equal(heavySulfur / heavyMass, ht[0, s].ValueSI, 6);
            // A copy of the back-blend assay keeps its options, also after save and reopen.
            bb.Options["H2S by Difference"].BooleanValue = true;
            Assert.True(((Backblend)((AfamAssay)theCase.CopyAssay(assay, "BB2")).BackBlend).Options["H2S by Difference"].BooleanValue);
            AfamCase reopened = Cases.SaveAndReopen(theCase);
            Backblend back = (Backblend)((AfamAssay)reopened.FindAssay("BB")).BackBlend;
            Assert.Equal(lt[0, 1].ValueSI, back.LightStreamTable[0, 1].ValueSI);
            Assert.Equal(ht[0, s].ValueSI, back.HeavyStreamTable[0, s].ValueSI);
            Assert.True(((Backblend)((AfamAssay)reopened.FindAssay("BB2")).BackBlend).Options["H2S by Difference"].BooleanValue);
            // A viscosity column, whose temperature parameter is set after it is added, can be added to the heavy input.
            Assert.NotNull(back.HeavyStreamRaw.Properties.CreatePropertyInstance("KinematicViscosity"));
        }

        // An assay characterized with MC on gives MC results from its own data; they come back
        // after save and reopen.
        [Fact]
        public void MolecularCharacterizationKeptAfterReopen()
        {
            AfamCase theCase = Cases.New();
            theCase.bMolecularCharacterization = true;
            AfamAssayTable assay = Cases.PlainAssay(theCase, "M");
            Assert.True(assay.MolecularCharacterization);
            Assert.True(assay.Characterize());
            double[] mass = theCase.GetMBMassComposition(assay.uuid, "Mass");
            Assert.Equal(100.0, mass.Sum() * 100, 6);
            var info = (AfamAssayMCCompInfo)assay.GetMCCompInfo("Mass", -300, 1400, "C");
            Assert.Equal(mass, info.MassFrac);
            Assert.Equal(info.MassFrac, assay.PlotMCSegmentProbability(0).Values.ToArray());
            Assert.Equal(0.18, ((AfamAssayMCCompInfo)assay.GetMCCompInfo("Mass", -300, 100, "C")).MassFrac.Sum(), 3);
            // The reactor results are not stored (generated by the math): what is kept is the MC flag, the
            // mass fractions and the grid they come from, and characterizing again gives the same results.
            AfamCase reopened = Cases.SaveAndReopen(theCase);
            AfamAssay back = (AfamAssay)reopened.FindAssay("M");
            Assert.True(back.MolecularCharacterization);
            Assert.Equal(mass, ((AfamAssayMolecularCharacterization)back.MolChar).MassFrac);
            Assert.Equal(info.MassFrac, ((AfamAssayMCCompInfo)back.GetMCCompInfo("Mass", -300, 1400, "C")).MassFrac);
            Assert.True(back.Characterize());
            Assert.Equal(mass, reopened.GetMBMassComposition(back.uuid, "Mass"));
        }

        // The blend holds copies: a member's edit reaches it only through UpdateAssay; a removed member is no
        // longer tracked.
        [Fact]
        public void BlendTracksMemberEditsUntilUpdated()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(theCase, "A"), b = Cases.PlainAssay(theCase, "B", 3.0);
            Assert.True(a.Characterize() && b.Characterize());
            AfamBlend blend = (AfamBlend)theCase.CreateBlend();
            blend.AddAssay(a, 0.5);
            blend.AddAssay(b, 0.5);
            Assert.True(blend.Blend());
            double s0 = Whole(blend, "SulfurByWt");
            IAfamPropertiesForCutsTable raw = a.namedRawDataCuts["Cuts"];
            a.Name = "A2";
            raw[3, 2].ValueSI = 5.0;
            Assert.True(a.Characterize());
            Assert.Equal(new[] { "A2" }, blend.UpdatedAssays.ToArray());
            Assert.True(blend.Blend());
            Assert.Equal(s0, Whole(blend, "SulfurByWt"), 9);
            blend.UpdateAssay("A2");
            Assert.Empty(blend.UpdatedAssays);
            Assert.True(blend.Blend());
            Assert.True(Whole(blend, "SulfurByWt") > s0);
            Assert.True(blend.RemoveAssay(b));
            b.namedRawDataCuts["Cuts"][3, 2].ValueSI = 1.0;
            Assert.Empty(blend.UpdatedAssays);
            // A blend in the older layout (version 1) names its members: one the case no longer holds is left
            // out, and the other's rename and characterization are tracked.
            var stream = new System.IO.MemoryStream();
            ((AfamBlend)theCase.CreateBlend()).Save(stream);
            // The empty blend's version 2, by-weight flag and member count give way to the version 1 ones and members.
            stream.SetLength(stream.Length - 9);
            var older = new System.IO.BinaryWriter(stream);
            older.Seek(0, System.IO.SeekOrigin.End);
            older.Write(1);
            older.Write(true);
            older.Write(2);
            older.Write("A2");
            older.Write(0.5);
            older.Write("Gone");
            older.Write(0.5);
            // Restore starts past the blend tag, as RestoreAssay reads it.
            stream.Position = 4;
            AfamBlend restored = new AfamBlend(theCase, new AfamAssayDescription(theCase));
            restored.Restore(stream);
            Assert.Equal(new[] { "A2" }, restored.Assays.Select(x => x.Name).ToArray());
            a.Name = "A3";
            Assert.True(a.Characterize());
            Assert.Equal(new[] { "A3" }, restored.UpdatedAssays.ToArray());
        }

        // A blend with a member not characterized fails and is marked dirty; a blend is not kept under a taken name.
        [Fact]
        public void BlendErrorPaths()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(theCase, "A"), b = Cases.PlainAssay(theCase, "B");
            Assert.True(a.Characterize());
            AfamBlend blend = (AfamBlend)theCase.CreateBlend();
            blend.AddAssay(a, 0.5);
            blend.AddAssay(b, 0.5);
            Assert.False(blend.Blend());
            Assert.Equal(AfamAssayStatus.Dirty, blend.Description.Status);
            Assert.False(blend.SaveAsAssay("A"));
            Assert.Same(a, theCase.FindAssay("A"));
        }

        // With MC on, BlendMC gives the blend MC results mixed from its members' by the fractions.
        [Fact]
        public void BlendMCMixesMemberProfiles()
        {
            AfamCase theCase = Cases.New();
            theCase.bMolecularCharacterization = true;
            AfamAssayTable a = Cases.PlainAssay(theCase, "A"), b = Cases.PlainAssay(theCase, "B", 3.0);
            double[] bounds = { -300, 100, 200, 350, 1400 }, yieldsA = { 18, 27, 30, 25 }, yieldsB = { 30, 30, 25, 15 };
            for (int i = 0; i < 4; i++)
            {
                b.namedRawDataCuts["Cuts"][i, 0].ValueSI = yieldsB[i];
            }
            Assert.True(a.Characterize() && b.Characterize());
            AfamBlend blend = (AfamBlend)theCase.CreateBlend();
            blend.AddAssay(a, 0.25);
            blend.AddAssay(b, 0.75);
            Assert.True(blend.BlendMC());
            // Each input cut's share of the blend's MC mass profile mixes the members' cut yields by the fractions.
            for (int i = 0; i < 4; i++)
            {
                var cutInfo = (AfamAssayMCCompInfo)blend.GetMCCompInfo("Mass", bounds[i], bounds[i + 1], "C");
                Assert.Equal((0.25 * yieldsA[i] + 0.75 * yieldsB[i]) / 100, cutInfo.MassFrac.Sum(), 6);
            }
        }

        // Switching MC on for a case profiles its characterized assays from their grid and shows their MC
        // status (not yet regressed); switching it off shows the conventional status again.
        [Fact]
        public void CaseMCSwitchProfilesCharacterizedAssays()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(theCase, "A");
            Assert.True(a.Characterize());
            Assert.Null(theCase.GetMBMassComposition(a.uuid, "Mass"));
            theCase.bMolecularCharacterization = true;
            Assert.Equal(AfamAssayStatus.AFAM_ASSAYSTATUS_REGRESSION, a.Description.Status);
            Assert.Equal(1.0, theCase.GetMBMassComposition(a.uuid, "Mass").Sum(), 9);
            theCase.bMolecularCharacterization = false;
            Assert.Equal(AfamAssayStatus.AFAM_ASSAYSTATUS_UPTODATE, a.Description.Status);
        }

        // A member removed by name is no longer tracked; editing it leaves the blend alone.
        [Fact]
        public void MemberRemovedByNameNoLongerTracked()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(theCase, "A"), b = Cases.PlainAssay(theCase, "B", 3.0);
            AfamBlend blend = (AfamBlend)theCase.CreateBlend();
            blend.AddAssay(a, 0.5);
            blend.AddAssay(b, 0.5);
            Assert.True(blend.RemoveAssay("B"));
            b.namedRawDataCuts["Cuts"][3, 2].ValueSI = 1.0;
            Assert.Equal(new[] { "A" }, blend.Assays.Select(x => x.Name).ToArray());
            Assert.Empty(blend.UpdatedAssays);
        }
    }
}
