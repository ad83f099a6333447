using System;
using System.Collections.Generic;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class DefinitionTests
    {
        private static readonly AfamCaseManager _manager = AfamCaseManager.GetCaseManager();

        // Temperature and API gravity convert both ways; a unit set falls back to its base;
        // a case keeps its own unit set, and a column its own unit, after save and reopen.
        [Fact]
        public void UnitsConvertBothWays()
        {
            Cases.New();
            AfamUnitTable ut = (AfamUnitTable)_manager.UnitTable(true);
            IAfamUnitValue f = ut.FindDimension("temperature").FindValue("f");
            Assert.Equal(100.0, f.ConvertToSI(212.0), 9);
            Assert.Equal(212.0, f.ConvertSIToThis(100.0), 9);
            IAfamUnitValue api = ut.FindDimension("Density").FindValue("API");
            Assert.Equal(999.01, api.ConvertToSI(10.0), 6);
            Assert.Equal(10.0, api.ConvertSIToThis(999.01), 6);

            AfamUnitSet mine = (AfamUnitSet)ut.CreateUnitSet("Mine", ut.FindUnitSet("ENG"));
            Assert.Null(ut.CreateUnitSet("MINE", null));
            Assert.True(mine.SetUnitValueForDimension("K", "Temperature"));
            Assert.False(mine.SetUnitValueForDimension("K", "Density"));
            Assert.Equal("K", mine.GetUnitValueForDimension("Temperature").Name);
            Assert.Equal("API", mine.GetUnitValueForDimension("Density").Name);
            Assert.Equal("%", mine.GetUnitValueForDimension("Percent").Name);

            AfamCase c = Cases.New();
            c.CurrentUnits = mine;
            AfamPropertyValue v = new AfamPropertyValue(AfamPropertyList.GetTable().Find("StdLiquidDensity"), c);
            v.SetValueInUnits(10.0, api);
            Assert.Equal(999.01, v.ValueSI, 6);
            Assert.Equal(10.0, v.GetValueInUnits(api), 6);
            Assert.Equal(10.0, v.ValueInCurrentUnits, 6);
            IAfamPropertiesForCutsTable raw = ((AfamAssayTable)c.CreateAssay("A")).CreateRawDataTable("Cuts");
            raw.Properties.CreatePropertyInstance("StdLiquidDensity").UnitValue = ut.FindDimension("Density").FindValue("kg/m3");

            AfamCase r = Cases.SaveAndReopen(c);
            Assert.Equal("Mine", r.CurrentUnits.Name);
            Assert.Equal("K", r.CurrentUnits.GetUnitValueForDimension("Temperature").Name);
            // A column's own unit comes back with the case.
            IAfamPropertiesForCutsTable reopenedRaw = ((AfamAssayTable)r.FindAssay("A")).namedRawDataCuts["Cuts"];
            Assert.Equal("kg/m3", reopenedRaw.Properties[0].UnitValue.Name);
            // A unit set without the property's dimension leaves a value in current units as it is.
            r.CurrentUnits = ut.CreateUnitSet("Bare", null);
            AfamPropertyValue w = new AfamPropertyValue(AfamPropertyList.GetTable().Find("StdLiquidDensity"), r);
            w.ValueInCurrentUnits = 900.0;
            Assert.Equal(900.0, w.ValueSI, 6);
            _manager.CloseCase(r);
        }

        // A user and a formula property are added to the current case, kept with it, removed.
        [Fact]
        public void UserPropertiesKeptAndRemoved()
        {
            AfamCase c = Cases.New();
            AfamPropertyList pt = (AfamPropertyList)_manager.PropertyTable(true);
            Assert.NotNull(pt.Find("Temperature"));
            _manager.CurrentCase = c;
            IAfamProperty p = pt.CreateProperty("UserProp");
            Assert.Null(pt.CreateProperty("UserProp"));
            pt.CreateFormulaProperty("UserFormula", "Physical", "2*[StdLiquidDensity]", "2*x1",
                new List<string> { "StdLiquidDensity" });
            Assert.Same(p, c.CaseProps.Find("UserProp"));
            AfamCase r = Cases.SaveAndReopen(c);
            _manager.CurrentCase = r;
            Assert.NotNull(r.CaseProps.Find("UserProp"));
            Assert.True(r.CaseProps.Find("UserFormula").IsFormula);
            Assert.Contains(r.CaseProps.Find("UserFormula"), ((AfamPropertyList)r.CaseProps).GroupList.Find("Physical").Properties);
            Assert.True(r.RemoveUserProperty(r.CaseProps.Find("UserProp")));
            Assert.Null(r.CaseProps.Find("UserProp"));
            _manager.CurrentCase = null;
            _manager.CloseCase(r);
        }

        // A user component is added, kept with the case, and removed; a built-in one is not.
        [Fact]
        public void UserComponentAddedAndRemoved()
        {
            AfamCase c = Cases.New();
            _manager.CurrentCase = c;
            AfamComponentList cl = (AfamComponentList)_manager.ComponentTable();
            Assert.NotNull(cl.FindComponent("n2"));
            cl.AddComponent("MyComp", "9999-00-1", "C10H22", "User");
            Assert.NotNull(cl.FindComponent("mycomp"));
            c.SetPureProp("MolecularWeight", "MYCOMP", 142.0);
            // Each edit of a built-in component's value is kept with the case, not only the first.
            IAfamPropertyValue density = cl.FindComponent("WATER").GetPropertyByName("StdLiquidDensity");
            density.ValueSI = 990.0;
            density.ValueSI = 995.0;
            AfamCase r = Cases.SaveAndReopen(c);
            _manager.CurrentCase = r;
            Assert.Equal(142.0, r.PureCaseProps["MolecularWeight"]["MYCOMP"]);
            IAfamComponent water = ((AfamComponentList)r.CaseComps).FindComponent("WATER");
            Assert.Equal(995.0, water.GetPropertyByName("StdLiquidDensity").ValueSI);
            Assert.NotNull(((AfamComponentList)r.CaseComps).FindComponent("MyComp"));
            Assert.False(cl.RemoveComponent("NITROGEN"));
            Assert.True(cl.RemoveComponent("MyComp"));
            Assert.Null(cl.FindComponent("MyComp"));
            // A user component moved into a new group is listed there; a rename onto a taken name is
            // refused and leaves the component as it was.
            AfamComponent other = (AfamComponent)cl.AddComponent("Other", "9999-00-2", "C12H26", "User");
            other.GroupName = "Mine";
            Assert.Contains("OTHER", cl.ComponentNamesByGroup("Mine"));
            Assert.Throws<ArgumentException>(() => { other.Name = "NITROGEN"; });
            Assert.Equal("OTHER", other.Name);
            Assert.True(cl.RemoveComponent("Other"));
            Assert.NotNull(cl.FindComponent("NITROGEN"));
            _manager.CurrentCase = null;
            _manager.CloseCase(r);
        }

        // The assay description, its levels and its bulk detail values (filled on
        // characterization) are kept after save and reopen.
        [Fact]
        public void DescriptionKeptAfterReopen()
        {
            AfamCase c = Cases.New();
            AfamAssay a = Cases.PlainAssay(c, "A");
            AfamAssayDescription d = (AfamAssayDescription)a.Description;
            d.Country = "Norway";
            d.Region = null;
            d.Well = "W1";
            d.PIMSTag = "NOR";
            d.SampleDate = new DateTime(2015, 3, 4);
            d.CharacterizationNotes = "n";
            d.SulfurLevel = AfamAssaySulfurLevel.High;
            d.WeightLevel = AfamAssayWeightLevel.Light;
            d.DetailProperties.CreatePropertyInstance("StdLiquidDensity");
            Assert.True(a.Characterize());
            double bulk = d.DetailBulkValue(0).ValueSI;
            AfamCase r = Cases.SaveAndReopen(c);
            AfamAssayDescription e = (AfamAssayDescription)r.FindAssay("A").Description;
            Assert.Equal(new object[] { "Norway", "W1", "NOR", new DateTime(2015, 3, 4), "n",
                    AfamAssaySulfurLevel.High, AfamAssayWeightLevel.Light, AfamAssayStatus.Successful },
                new object[] { e.Country, e.Well, e.PIMSTag, e.SampleDate, e.CharacterizationNotes,
                    e.SulfurLevel, e.WeightLevel, e.CCStatus });
            Assert.Equal("StdLiquidDensity", e.DetailProperties[0].Property.Name);
            Assert.Equal(bulk, e.DetailBulkValue(0).ValueSI);
            _manager.CloseCase(r);
        }

        // Distillation options reach the engine (a higher IBP percent gives a higher IBP) and
        // are handed on again from a reopened case when it becomes current.
        [Fact]
        public void DistOptionsReachEngine()
        {
            AfamCase c = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(c, "A");
            try
            {
                c.DistOptions.IBP = 1.0;
                Assert.True(a.Characterize());
                double ibp1 = a.InitialBoilingPoint.ValueSI;
                c.DistOptions.IBP = 10.0;
                c.DistOptions.FBP = 90.0;
                Assert.True(a.Characterize());
                double ibp10 = a.InitialBoilingPoint.ValueSI;
                Assert.True(ibp10 > ibp1);
                AfamCase r = Cases.SaveAndReopen(c);
                Assert.Equal(new[] { 10.0, 90.0 }, new[] { r.DistOptions.IBP, r.DistOptions.FBP });
                c.DistOptions.IBP = 1.0;
                _manager.CurrentCase = r;
                AfamAssay ra = (AfamAssay)r.FindAssay("A");
                Assert.True(ra.Characterize());
                Assert.Equal(ibp10, ra.InitialBoilingPoint.ValueSI, 6);
                _manager.CurrentCase = null;
                _manager.CloseCase(r);
            }
            finally
            {
                // The engine is the manager's, shared by all cases: it gets back the options a new case has.
                Cases.New().DistOptions.SetPropCalculator();
            }
        }
    }
}
