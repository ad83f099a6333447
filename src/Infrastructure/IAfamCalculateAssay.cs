/*
 * Declares the calculation engine that works on assays. It characterizes them, computes or plots a
 * property for a cut, recuts tables and blends several assays by fraction, and it handles
 * molecular-characterization steps and pure-component table work. It also offers scalar helpers
 * for index conversion and user blend rules. Most members take the assay they act on as an
 * argument instead of holding one, and many report their outcome as a bool or an int.
 */
using System.Collections.Generic;

namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamCalculateAssay
    {
        /// <summary>
        /// The five arguments mirror the IBP, FBP, D2887Option, CurveFitOption and D86Method
        /// members of IAfamDistOptions, with the same types, and set them in one call.
        /// </summary>
        void SetPCOptions(double ibpPercent, double fbpPercent, int d2887Option, int curveFitOption, int d86Method);
        bool CharacterizeAssay(IAfamAssay assay);
        /// <summary>
        /// Takes the cut as an IAfamCutDescription, unlike IAfamAssay.CutProperty, which takes two
        /// temperatures, and receives a caller-supplied result value alongside its bool return.
        /// </summary>
        bool CalculateProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property, IAfamPropertyValue result);
        void ReCut(IAfamAssay assay, IAfamPropertiesForCutsTable table);
        IAfamPlot PlotProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property);
        void ReCharacterizeProperty(IAfamAssay assay, IAfamPropertyInstance property);
        /// <summary>
        /// ConvertToIndex and ConvertFromIndex form a pair keyed by property name: one maps a value
        /// to an index, the other maps an index back.
        /// </summary>
        double ConvertToIndex(double value, string propertyName);
        double ConvertFromIndex(double index, string propertyName);
        /// <summary>
        /// Takes assays and fractions as two separate lists plus isByWeight and a free-form options
        /// string; Blend_CalculationMC and RegressCaseParametersMC share this exact parameter list.
        /// </summary>
        int Blend_Calculation(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend);
        bool SolveBlend(IAfamAssay assay);
        bool IsInputDataValid(IAfamAssay assay);
        void ResetAssayIBPFBP(IAfamAssay assay);
        void FindProfforAssay(IAfamAssay assay);
        /// <summary>
        /// Returns a map from int keys to doubles for the given index.
        /// </summary>
        Dictionary<int, double> PlotSegmentProbability(IAfamAssay assay, int index);
        int GetMCTotalNumberComp(IAfamAssay assay);
        bool GetMCComp(IAfamAssay assay, IAfamAssayMCCompInfo compInfo, string baseType, double tLow, double tHigh, string tempUnit);
        bool RefreshMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesUserSelected);
        bool IDMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesFound);
        /// <summary>
        /// Takes no arguments, so the answer depends only on the engine itself.
        /// </summary>
        bool UseMCCaseRegressionUtility();
        int Blend_CalculationMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend);
        int RegressCaseParametersMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend);
        bool CharacterizeAssayOverWrite(IAfamAssay assay);
        void RecutOverWrite(IAfamAssay assay, IAfamPropertiesForCutsTable source);
        void ReCutRefSYSTable(IAfamAssay assay);
        void PopulateRefsysIDs(IAfamPropertiesForCutsTable refsysTable);
        bool RefitPropertyTableCSV(IAfamAssay assay, IAfamPropertiesForCutsTable pureRecutTable, IAfamPropertiesForCutsTable refsysTable, double totalPureMolePercent, bool useNBP);
        void ReMergePureComponent(string componentName, double molePercent, IAfamPropertiesForCutsTable table);
        bool PopulateSpiralTables(IAfamAssay assay);
        void PrepareChevronForHideRawData(IAfamAssay assay);
        void ChevronSetPureComponents(IAfamAssay assay, IAfamPropertyInstance instance, IAfamComponent component, double value, bool byWt);
        void PropertyAdjustment(IAfamAssay assay, IAfamPropertiesForCutsTable target, IAfamPIMSTables pimsTables, int pimsTableAssayIndex, Dictionary<string, double[]> scdProductComposition);
        /// <summary>
        /// The only member that takes the whole case, together with one tower and an int method
        /// selector.
        /// </summary>
        bool GenerateSCDCalibInitialGuess(IAfamCase afamCase, IAfamCutCrudesSCDCalibTower tower, int method);
        /// <summary>
        /// Rules A to E share one signature: value and fraction arrays, an int named reserved,
        /// mixing parameters and a useEmpty flag. IAfamProperty holds MixingParams as the same
        /// List&lt;double&gt; type but holds UseEmpty as an int, not a bool.
        /// </summary>
        double BlendUserRuleA(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty);
        double BlendUserRuleB(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty);
        double BlendUserRuleC(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty);
        double BlendUserRuleD(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty);
        double BlendUserRuleE(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty);
        /// <summary>
        /// Takes the property definition, not a property instance, plus four doubles for the cut
        /// value and the pure fractions.
        /// </summary>
        double AdjustUserProperty(IAfamProperty property, double cutValue, double pureBlendValue, double knownPureFraction, double totalPureFraction);
        double GetCompViscIdx(IAfamComponent component, double temperatureC);
    }
}
