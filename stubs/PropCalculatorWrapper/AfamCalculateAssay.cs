using System;
using System.Collections.Generic;
using BelneLia.TorroRex.AfamData;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.PropCalculatorWrapper
{
    public class AfamCalculateAssay : IAfamCalculateAssay
    {
        public static IAfamCalculateAssay PropWrapper(AfamCaseManager manager)
        {
            return new AfamCalculateAssay();
        }

        public void SetPCOptions(double ibpPercent, double fbpPercent, int d2887Option, int curveFitOption, int d86Method) { throw new NotImplementedException(); }
        public bool CharacterizeAssay(IAfamAssay assay) { throw new NotImplementedException(); }
        public bool CalculateProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property, IAfamPropertyValue result) { throw new NotImplementedException(); }
        public void ReCut(IAfamAssay assay, IAfamPropertiesForCutsTable table) { throw new NotImplementedException(); }
        public IAfamPlot PlotProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property) { throw new NotImplementedException(); }
        public void ReCharacterizeProperty(IAfamAssay assay, IAfamPropertyInstance property) { throw new NotImplementedException(); }
        public double ConvertToIndex(double value, string propertyName) { throw new NotImplementedException(); }
        public double ConvertFromIndex(double index, string propertyName) { throw new NotImplementedException(); }
        public int Blend_Calculation(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend) { throw new NotImplementedException(); }
        public bool SolveBlend(IAfamAssay assay) { throw new NotImplementedException(); }
        public bool IsInputDataValid(IAfamAssay assay) { throw new NotImplementedException(); }
        public void ResetAssayIBPFBP(IAfamAssay assay) { throw new NotImplementedException(); }
        public void FindProfforAssay(IAfamAssay assay) { throw new NotImplementedException(); }
        public Dictionary<int, double> PlotSegmentProbability(IAfamAssay assay, int index) { throw new NotImplementedException(); }
        public int GetMCTotalNumberComp(IAfamAssay assay) { throw new NotImplementedException(); }
        public bool GetMCComp(IAfamAssay assay, IAfamAssayMCCompInfo compInfo, string baseType, double tLow, double tHigh, string tempUnit) { throw new NotImplementedException(); }
        public bool RefreshMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesUserSelected) { throw new NotImplementedException(); }
        public bool IDMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesFound) { throw new NotImplementedException(); }
        public bool UseMCCaseRegressionUtility() { throw new NotImplementedException(); }
        public int Blend_CalculationMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend) { throw new NotImplementedException(); }
        public int RegressCaseParametersMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend) { throw new NotImplementedException(); }
        public bool CharacterizeAssayOverWrite(IAfamAssay assay) { throw new NotImplementedException(); }
        public void RecutOverWrite(IAfamAssay assay, IAfamPropertiesForCutsTable source) { throw new NotImplementedException(); }
        public void ReCutRefSYSTable(IAfamAssay assay) { throw new NotImplementedException(); }
        public void PopulateRefsysIDs(IAfamPropertiesForCutsTable refsysTable) { throw new NotImplementedException(); }
        public bool RefitPropertyTableCSV(IAfamAssay assay, IAfamPropertiesForCutsTable pureRecutTable, IAfamPropertiesForCutsTable refsysTable, double totalPureMolePercent, bool useNBP) { throw new NotImplementedException(); }
        public void ReMergePureComponent(string componentName, double molePercent, IAfamPropertiesForCutsTable table) { throw new NotImplementedException(); }
        public bool PopulateSpiralTables(IAfamAssay assay) { throw new NotImplementedException(); }
        public void PrepareChevronForHideRawData(IAfamAssay assay) { throw new NotImplementedException(); }
        public void ChevronSetPureComponents(IAfamAssay assay, IAfamPropertyInstance instance, IAfamComponent component, double value, bool byWt) { throw new NotImplementedException(); }
        public void PropertyAdjustment(IAfamAssay assay, IAfamPropertiesForCutsTable target, IAfamPIMSTables pimsTables, int pimsTableAssayIndex, Dictionary<string, double[]> scdProductComposition) { throw new NotImplementedException(); }
        public bool GenerateSCDCalibInitialGuess(IAfamCase afamCase, IAfamCutCrudesSCDCalibTower tower, int method) { throw new NotImplementedException(); }
        public double BlendUserRuleA(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { throw new NotImplementedException(); }
        public double BlendUserRuleB(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { throw new NotImplementedException(); }
        public double BlendUserRuleC(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { throw new NotImplementedException(); }
        public double BlendUserRuleD(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { throw new NotImplementedException(); }
        public double BlendUserRuleE(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { throw new NotImplementedException(); }
        public double AdjustUserProperty(IAfamProperty property, double cutValue, double pureBlendValue, double knownPureFraction, double totalPureFraction) { throw new NotImplementedException(); }
        public double GetCompViscIdx(IAfamComponent component, double temperatureC) { throw new NotImplementedException(); }
    }
}
