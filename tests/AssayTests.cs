using System.Linq;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class AssayTests
    {
        private static int Column(IAfamPropertiesForCutsTable table, string property)
        {
            return table.Properties.IndexOf(table.Properties.PropertyInstancesForProperty(property).First());
        }

        // J6, J7: input is stored and marks the assay changed; characterization fills its tables from it.
        [Fact]
        public void CharacterizeFromPlainInput()
        {
            AfamCase theCase = Cases.New();
            AfamAssayTable assay = Cases.PlainAssay(theCase, "A");
            Assert.Equal(AfamAssayStatus.NotCharacterized, assay.Description.Status);
            Assert.True(assay.Characterize());
            Assert.Equal(AfamAssayStatus.Successful, assay.Description.Status);
            IAfamPropertiesForCutsTable ch = assay.Characterization;
            int yield = Column(ch, "CutYieldByWt");
            double sum = 0;
            for (int i = 0; i < ch.Cuts.Length; i++)
            {
                if (ch.Cuts[i].LowerTemperature.ValueSI > -12345 || ch.Cuts[i].UpperTemperature.ValueSI < 12345)
                    sum += ch[i, yield].ValueSI;
            }
            Assert.Equal(100.0, sum, 6);
            Assert.True(assay.InitialBoilingPoint.ValueSI < assay.FinalBoilingPoint.ValueSI);
            IAfamPropertiesForCutsTable raw = assay.namedRawDataCuts["Cuts"];
            raw[1, Column(raw, "SulfurByWt")].ValueSI = 0.2;
            Assert.Equal(AfamAssayStatus.ChangedInputs, assay.Description.Status);
        }
    }
}
