// Stand-in for the native assay calculation engine (the property calculator wrapper). The native engine is not
// in the tree; this class lets the library's calculations run and computes every result from what the caller hands in,
// with deliberately plain models:
// - Grid: the assay's micro cuts (assay.MicroCuts, built by the caller). Material is spread uniformly in
//   temperature inside a grid cut; open ends (+-12345) of grid cuts are taken as -273.15 and 1350 C.
// - Characterization: one cumulative mass curve from the input (a chain of non-overlapping raw cuts with
//   CutYieldByWt, light-end components of ComponentData at their boiling points, TBP points of DistillationData
//   shaping the curve between them); grid yields are differences along it, normalised to 100. Volume yields come
//   from raw CutYieldByVol / volume TBP, else from wt/density; mole yields from wt/MolecularWeight.
// - Other properties: raw cut values placed at their mid cumulative mass yield and interpolated linearly (flat
//   beyond the data) at each grid cut's mid yield, then shifted so each input cut averages back to its input value;
//   a property known only for the whole crude fills every grid cut.
//   Compositions sit wholly in the grid cut holding the component's boiling point.
// - Cut properties (CalculateProperty, ReCut): yields and distillation points from the grid curve; everything else
//   averaged over the overlapped grid cuts, weighted by the yield on the property's blending basis (mass, volume
//   or mole); viscosity is averaged as the index ln(ln(v + 0.8)), all other index conversions are identity.
// - Blends: members' grid yields and values mixed by fraction (volume/mass converted with bulk density); the blend's
//   IBP/FBP are its lightest member's IBP and heaviest member's FBP.
// - Back-blend: heavy cuts spread uniformly, light-stream components placed at their boiling points.
// - Molecular characterization: each grid cut with yield is one pseudo-component (no molecular model).
// - Refsys/spiral/chevron/PIMS/SCD/user mixing rules: plain recuts and linear mixing (see AfamCalculateAssay.BlendsRefsysPims.cs).
// Only TBP curves are modelled; of the distillation options only the IBP and FBP percents are used.
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.AfamData;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.PropCalculatorWrapper
{
    /// <summary>
    /// Plain plot of a property: x = mid temperature of a grid cut (C), y = its value.
    /// </summary>
    public class AfamEnginePlot : IAfamPlot
    {
        public List<KeyValuePair<double, double>> Points { get; } = new List<KeyValuePair<double, double>>();
    }

    public partial class AfamCalculateAssay : IAfamCalculateAssay
    {
        internal const double FEMPTY = -32767d;
        private const double LowestTemperature = -273.15;
        private const double HighestTemperature = 1350;
        private const double OpenBound = 12345;
        private const int MassBasis = 0;
        private const int VolumeBasis = 1;
        private const int MoleBasis = 2;
        private static readonly string[] _indexedPropertyNames =
        {
            "CloudPoint", "FlashPoint", "PourPoint", "RVP", "SmokePt", "KinematicViscosity"
        };
        private static readonly string[] _yieldNames = { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol" };
        private static readonly string[] _compositionNames = { "MassComposition", "VolumeComposition", "MoleComposition" };
        private static readonly string[] _distillationNames =
        {
            "Distillation Mass @ X Pct", "Distillation Vol @ X Pct", "Distillation Mole @ X Pct"
        };

        private double _ibpPercent = 1.0;
        private double _fbpPercent = 99.999;

        public static IAfamCalculateAssay PropWrapper(AfamCaseManager manager)
        {
            return new AfamCalculateAssay();
        }

        #region Grid model

        /// <summary>
        /// The micro model of one assay: a chain of non-overlapping grid cuts with yields per basis (NaN = unknown).
        /// </summary>
        internal class Grid
        {
            public Grid(AfamAssay assay, AfamPropertiesForCutsTable table, int[] rows)
            {
                Assay = assay;
                Table = table;
                Rows = rows;
                Lower = new double[rows.Length];
                Upper = new double[rows.Length];
                Yields = new double[3][];
            }

            public AfamAssay Assay { get; }

            public AfamPropertiesForCutsTable Table { get; }

            /// <summary>
            /// The table row of each grid cut.
            /// </summary>
            public int[] Rows { get; }

            /// <summary>
            /// Lower and upper temperature (C) of each grid cut.
            /// </summary>
            public double[] Lower { get; }

            public double[] Upper { get; }

            /// <summary>
            /// Yield (%) of each grid cut per basis: 0 mass, 1 volume, 2 mole.
            /// </summary>
            public double[][] Yields { get; }

            public int Count
            {
                get { return Rows.Length; }
            }

            /// <summary>
            /// Share of grid cut k that lies between lower and upper; a zero-width cut counts whole when inside.
            /// </summary>
            public double Share(int k, double lower, double upper)
            {
                if (Upper[k] <= Lower[k])
                {
                    return (Lower[k] >= lower && Lower[k] <= upper) ? 1 : 0;
                }
                double overlap = Math.Min(upper, Upper[k]) - Math.Max(lower, Lower[k]);
                return overlap <= 0 ? 0 : Math.Min(1, overlap / (Upper[k] - Lower[k]));
            }

            /// <summary>
            /// True when the basis has some known yields adding up to more than 0.
            /// </summary>
            public bool HasYields(int basis)
            {
                double[] yields = Yields[basis];
                return yields != null && yields.Any(v => !double.IsNaN(v)) && yields.Sum(v => double.IsNaN(v) ? 0 : v) > 0;
            }

            /// <summary>
            /// Yield of the basis between lower and upper.
            /// </summary>
            public double Yield(int basis, double lower, double upper)
            {
                double sum = 0;
                for (int k = 0; k < Lower.Length; k++)
                {
                    if (!double.IsNaN(Yields[basis][k]))
                    {
                        sum += Share(k, lower, upper) * Yields[basis][k];
                    }
                }
                return sum;
            }

            /// <summary>
            /// Temperature at which the cumulative yield reaches target (linear inside a grid cut).
            /// </summary>
            public double TemperatureAt(int basis, double target)
            {
                double cumulative = 0;
                for (int k = 0; k < Lower.Length; k++)
                {
                    double yield = double.IsNaN(Yields[basis][k]) ? 0 : Yields[basis][k];
                    if (yield > 0 && cumulative + yield >= target)
                    {
                        return Lower[k] + (Upper[k] - Lower[k]) * Math.Max(0, target - cumulative) / yield;
                    }
                    cumulative += yield;
                }
                return Upper[Upper.Length - 1];
            }

            /// <summary>
            /// The grid cut holding a temperature: the last one starting at or below it, else the first.
            /// </summary>
            public int CutHolding(double temperature)
            {
                return LastStartingAtOrBelow(Lower, temperature);
            }
        }

        /// <summary>
        /// Index of the last of the lower bounds at or below the temperature, else 0.
        /// </summary>
        private static int LastStartingAtOrBelow(double[] lowerBounds, double temperature)
        {
            return Math.Max(0, Array.FindLastIndex(lowerBounds, lower => lower <= temperature));
        }

        /// <summary>
        /// The number in a value, FEMPTY when there is none.
        /// </summary>
        internal static double NumberOf(IAfamPropertyValue value)
        {
            return (value != null && value.VType == AfamValueType.Real) ? value.ValueSI : FEMPTY;
        }

        /// <summary>
        /// Cut bound in C; missing or open bounds give -inf (lower) or +inf (upper).
        /// </summary>
        internal static double BoundOf(IAfamPropertyValue value, bool upper)
        {
            double temperature = double.NaN;
            if (value != null && value.VType == AfamValueType.Real)
            {
                temperature = value.ValueSI;
            }
            else if (value != null && value.VType == AfamValueType.Relative)
            {
                temperature = value.RelativeValueSI;
            }
            if (double.IsNaN(temperature))
            {
                return upper ? double.PositiveInfinity : double.NegativeInfinity;
            }
            if (temperature <= -OpenBound)
            {
                return double.NegativeInfinity;
            }
            if (temperature >= OpenBound)
            {
                return double.PositiveInfinity;
            }
            return temperature;
        }

        /// <summary>
        /// True for a cut open at both ends: the whole crude.
        /// </summary>
        internal static bool IsWholeCrude(IAfamCutDescription cut)
        {
            return double.IsInfinity(BoundOf(cut.LowerTemperature, false)) && double.IsInfinity(BoundOf(cut.UpperTemperature, true));
        }

        /// <summary>
        /// Column of the first instance of a property in a table, -1 when there is none.
        /// </summary>
        internal static int ColumnOf(IAfamPropertiesForCutsTable table, string propertyName)
        {
            IAfamPropertyInstance instance = table.Properties.PropertyInstancesForProperty(propertyName).FirstOrDefault();
            return instance == null ? -1 : table.Properties.IndexOf(instance);
        }

        /// <summary>
        /// The yield basis a property name speaks of: 1 volume, 2 mole, else 0 mass.
        /// </summary>
        internal static int BasisOf(string propertyName)
        {
            if (propertyName.EndsWith("Vol") || propertyName.StartsWith("Volume") || propertyName.Contains(" Vol "))
            {
                return VolumeBasis;
            }
            if (propertyName.EndsWith("Mol") || propertyName.StartsWith("Mole") || propertyName.Contains(" Mole "))
            {
                return MoleBasis;
            }
            return MassBasis;
        }

        /// <summary>
        /// The yield basis a property blends on: 1 volume, 2 mole, else 0 mass.
        /// </summary>
        internal static int BlendBasis(IAfamProperty property)
        {
            AfamProperty afamProperty = property as AfamProperty;
            string blendingMethod = afamProperty != null ? afamProperty.BlendingMethod : null;
            if (blendingMethod == "VolumeBlend")
            {
                return VolumeBasis;
            }
            return blendingMethod == "MoleBlend" ? MoleBasis : MassBasis;
        }

        internal static bool IsComposition(string propertyName)
        {
            return _compositionNames.Contains(propertyName);
        }

        /// <summary>
        /// Properties computed from the yield curve rather than stored per grid cut.
        /// </summary>
        internal static bool IsDerived(string propertyName)
        {
            return propertyName.StartsWith("CutYieldBy") || propertyName.StartsWith("CumulativeYieldBy")
                || propertyName.StartsWith("Distillation ") || propertyName == "CentroidBoilTemp";
        }

        /// <summary>
        /// Indexes of a table's cuts forming a non-overlapping chain in temperature order; the whole crude and cuts
        /// overlapping an earlier one are skipped, as are pure-component cuts.
        /// </summary>
        internal static List<int> ChainOf(IAfamPropertiesForCutsTable table)
        {
            var ordered = Enumerable.Range(0, table.Cuts.Length)
                .Where(i => table.Cuts[i].isHypo)
                .Select(i => new
                {
                    Index = i,
                    Lower = BoundOf(table.Cuts[i].LowerTemperature, false),
                    Upper = BoundOf(table.Cuts[i].UpperTemperature, true)
                })
                .Where(cut => !(double.IsInfinity(cut.Lower) && double.IsInfinity(cut.Upper)) && cut.Upper >= cut.Lower)
                .OrderBy(cut => cut.Lower)
                .ThenBy(cut => cut.Upper)
                .ToList();
            var chain = new List<int>();
            double end = double.NegativeInfinity;
            foreach (var cut in ordered)
            {
                if (cut.Lower >= end || chain.Count == 0)
                {
                    chain.Add(cut.Index);
                    end = cut.Upper;
                }
            }
            return chain;
        }

        /// <summary>
        /// The grid of an assay: its micro cuts, or the given table, with the yields stored there.
        /// </summary>
        internal static Grid GridOf(IAfamAssay assay, IAfamPropertiesForCutsTable table = null)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            var gridTable = (AfamPropertiesForCutsTable)(table ?? afamAssay.MicroCuts);
            var grid = new Grid(afamAssay, gridTable, ChainOf(gridTable).ToArray());
            for (int k = 0; k < grid.Count; k++)
            {
                IAfamCutDescription cut = gridTable.Cuts[grid.Rows[k]];
                grid.Lower[k] = Math.Max(LowestTemperature, BoundOf(cut.LowerTemperature, false));
                grid.Upper[k] = Math.Min(Math.Max(HighestTemperature, grid.Lower[k]), BoundOf(cut.UpperTemperature, true));
            }
            for (int basis = 0; basis < 3; basis++)
            {
                int column = ColumnOf(gridTable, _yieldNames[basis]);
                grid.Yields[basis] = new double[grid.Count];
                for (int k = 0; k < grid.Count; k++)
                {
                    double value = column < 0 ? FEMPTY : NumberOf(gridTable[grid.Rows[k], column]);
                    grid.Yields[basis][k] = value == FEMPTY ? double.NaN : value;
                }
            }
            return grid;
        }

        /// <summary>
        /// Column of the grid table holding this instance; for a composition any basis of the same component.
        /// </summary>
        internal static int ColumnFor(AfamPropertiesForCutsTable table, IAfamPropertyInstance instance)
        {
            int column = table.Properties.IndexOf(instance);
            if (column >= 0 || !IsComposition(instance.Property.Name) || instance.Parameter == null)
            {
                return column;
            }
            string component = instance.Parameter.StringValue;
            for (int j = 0; j < table.Properties.Length; j++)
            {
                IAfamPropertyInstance other = table.Properties[j];
                if (IsComposition(other.Property.Name) && other.Parameter != null && other.Parameter.StringValue == component)
                {
                    return j;
                }
            }
            return -1;
        }

        /// <summary>
        /// Makes sure the grid table has the three yield columns.
        /// </summary>
        private static void AddYieldColumns(IAfamPropertiesForCutsTable table)
        {
            foreach (string yieldName in _yieldNames)
            {
                if (ColumnOf(table, yieldName) < 0)
                {
                    table.Properties.CreatePropertyInstance(yieldName);
                }
            }
        }

        /// <summary>
        /// Writes the grid's yields of the bases from firstBasis on into its table (NaN as FEMPTY).
        /// </summary>
        private static void WriteYields(Grid grid, int firstBasis)
        {
            for (int basis = firstBasis; basis < 3; basis++)
            {
                int column = ColumnOf(grid.Table, _yieldNames[basis]);
                for (int k = 0; k < grid.Count; k++)
                {
                    double yield = grid.Yields[basis][k];
                    WriteCell(grid.Table, grid.Rows[k], column, double.IsNaN(yield) ? FEMPTY : yield);
                }
            }
        }

        #endregion

        #region Core calculation

        /// <summary>
        /// Keeps the cumulative percents that define IBP and FBP; the D2887, curve-fit and D86 options are not modelled.
        /// </summary>
        public void SetPCOptions(double ibpPercent, double fbpPercent, int d2887Option, int curveFitOption, int d86Method)
        {
            _ibpPercent = ibpPercent;
            _fbpPercent = fbpPercent;
        }

        public bool CalculateProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property, IAfamPropertyValue result)
        {
            double value = Calculate(GridOf(assay), cut, property);
            result.ValueSI = value;
            return value != FEMPTY;
        }

        /// <summary>
        /// The value of one property on one cut from the grid model; FEMPTY when it cannot be computed.
        /// </summary>
        internal double Calculate(Grid grid, IAfamCutDescription cut, IAfamPropertyInstance instance)
        {
            string name = instance.Property.Name;
            if (grid.Count == 0)
            {
                return FEMPTY;
            }
            if (!cut.isHypo)
            {
                return CalculatePure(grid, cut, instance);
            }
            double lower = BoundOf(cut.LowerTemperature, false);
            double upper = BoundOf(cut.UpperTemperature, true);
            int basis = BasisOf(name);
            if (name.StartsWith("CutYieldBy"))
            {
                return grid.HasYields(basis) ? grid.Yield(basis, lower, upper) : FEMPTY;
            }
            if (name.StartsWith("CumulativeYieldBy"))
            {
                return grid.HasYields(basis) ? grid.Yield(basis, double.NegativeInfinity, upper) : FEMPTY;
            }
            if (name.StartsWith("Distillation ") || name == "CentroidBoilTemp")
            {
                return Distillation(grid, instance, lower, upper);
            }
            int column = ColumnFor(grid.Table, instance);
            if (column < 0)
            {
                return IsComposition(name) ? 0 : FEMPTY;
            }
            if (lower == upper)
            {
                for (int k = 0; k < grid.Count; k++)
                {
                    if (lower >= grid.Lower[k] && lower <= grid.Upper[k])
                    {
                        return NumberOf(grid.Table[grid.Rows[k], column]);
                    }
                }
                return FEMPTY;
            }
            return GridAverage(grid, instance, column, lower, upper);
        }

        /// <summary>
        /// A distillation point or the centroid of the cut from lower to upper: the temperature at a percent of the
        /// cut's yield, or the percent distilled at a temperature. Only TBP is modelled.
        /// </summary>
        private static double Distillation(Grid grid, IAfamPropertyInstance instance, double lower, double upper)
        {
            string name = instance.Property.Name;
            int basis = name == "CentroidBoilTemp" ? MassBasis : BasisOf(name);
            if (!grid.HasYields(basis) || (instance.Method != null && instance.Method != "" && instance.Method != "TBP"))
            {
                return FEMPTY;
            }
            double before = grid.Yield(basis, double.NegativeInfinity, lower);
            double cutYield = grid.Yield(basis, lower, upper);
            if (cutYield <= 0)
            {
                return FEMPTY;
            }
            if (name.EndsWith("@ Temp"))
            {
                double temperature = NumberOf(instance.Parameter);
                return temperature == FEMPTY ? FEMPTY : 100 * grid.Yield(basis, lower, Math.Min(temperature, upper)) / cutYield;
            }
            double percent = name == "CentroidBoilTemp" ? 50 : NumberOf(instance.Parameter);
            if (percent == FEMPTY)
            {
                return FEMPTY;
            }
            return grid.TemperatureAt(basis, before + cutYield * Math.Max(0, Math.Min(100, percent)) / 100);
        }

        /// <summary>
        /// Average of a stored column over the grid cuts between lower and upper, weighted by the yield on the
        /// property's blending basis (on the component's basis for a composition).
        /// </summary>
        private double GridAverage(Grid grid, IAfamPropertyInstance instance, int column, double lower, double upper)
        {
            string name = instance.Property.Name;
            int basis = IsComposition(name) ? BasisOf(name) : BlendBasis(instance.Property);
            if (!grid.HasYields(basis))
            {
                basis = MassBasis;
            }
            bool isIndexed = _indexedPropertyNames.Contains(name);
            double weightSum = 0;
            double valueSum = 0;
            for (int k = 0; k < grid.Count; k++)
            {
                double weight = grid.Share(k, lower, upper) * (double.IsNaN(grid.Yields[basis][k]) ? 0 : grid.Yields[basis][k]);
                double value = NumberOf(grid.Table[grid.Rows[k], column]);
                if (weight <= 0 || value == FEMPTY)
                {
                    continue;
                }
                if (isIndexed)
                {
                    value = ConvertToIndex(value, name);
                }
                if (value == FEMPTY)
                {
                    continue;
                }
                weightSum += weight;
                valueSum += weight * value;
            }
            if (weightSum <= 0)
            {
                return IsComposition(name) && grid.HasYields(basis) ? 0 : FEMPTY;
            }
            return isIndexed ? ConvertFromIndex(valueSum / weightSum, name) : valueSum / weightSum;
        }

        /// <summary>
        /// A pure-component cut: its yield is the component's share of the crude, its composition 100 % of
        /// itself, other properties come from the component table.
        /// </summary>
        private double CalculatePure(Grid grid, IAfamCutDescription cut, IAfamPropertyInstance instance)
        {
            string name = instance.Property.Name;
            string component = cut.ComponentName;
            if (IsComposition(name))
            {
                return instance.Parameter != null && instance.Parameter.StringValue == component ? 100 : 0;
            }
            if (name.StartsWith("CutYieldBy"))
            {
                IAfamPropertyInstance composition = grid.Assay.CreatePropertyInstance(_compositionNames[BasisOf(name)]);
                composition.Parameter.StringValue = component;
                IAfamCutDescription whole = grid.Assay.CreateCut();
                double share = Calculate(grid, whole, composition);
                double total = grid.Yield(BasisOf(name), double.NegativeInfinity, double.PositiveInfinity);
                return share == FEMPTY ? FEMPTY : share * total / 100;
            }
            IAfamComponent found = AfamComponentList.GetTable().FindComponent(component);
            return found == null ? FEMPTY : NumberOf(found.GetPropertyByName(name));
        }

        public void ReCut(IAfamAssay assay, IAfamPropertiesForCutsTable table)
        {
            Grid grid = GridOf(assay);
            for (int i = 0; i < table.Cuts.Length; i++)
            {
                for (int j = 0; j < table.Properties.Length; j++)
                {
                    WriteCell(table, i, j, Calculate(grid, table.Cuts[i], table.Properties[j]));
                }
            }
        }

        /// <summary>
        /// Writes a number into a cell, creating the cell when missing; raises no change event.
        /// </summary>
        internal static void WriteCell(IAfamPropertiesForCutsTable table, int row, int column, double value)
        {
            IAfamPropertyValue cell = table[row, column] ?? table.CreateAt(row, column);
            cell.SetValueSI(value, false);
        }

        public IAfamPlot PlotProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property)
        {
            Grid grid = GridOf(assay);
            double lower = BoundOf(cut.LowerTemperature, false);
            double upper = BoundOf(cut.UpperTemperature, true);
            var plot = new AfamEnginePlot();
            for (int k = 0; k < grid.Count; k++)
            {
                if (grid.Share(k, lower, upper) <= 0)
                {
                    continue;
                }
                double value = Calculate(grid, grid.Table.Cuts[grid.Rows[k]], property);
                if (value != FEMPTY)
                {
                    plot.Points.Add(new KeyValuePair<double, double>((grid.Lower[k] + grid.Upper[k]) / 2, value));
                }
            }
            return plot.Points.Count > 0 ? plot : null;
        }

        public double ConvertToIndex(double value, string propertyName)
        {
            if (value == FEMPTY || propertyName != "KinematicViscosity")
            {
                return value;
            }
            return value <= 0.2 ? FEMPTY : Math.Log(Math.Log(value + 0.8));
        }

        public double ConvertFromIndex(double index, string propertyName)
        {
            if (index == FEMPTY || propertyName != "KinematicViscosity")
            {
                return index;
            }
            return Math.Exp(Math.Exp(index)) - 0.8;
        }

        #endregion

        #region Characterization

        /// <summary>
        /// Point on the cumulative curve; fixed points come from raw cut yields, soft ones (TBP) only shape it.
        /// </summary>
        private struct CurvePoint
        {
            public CurvePoint(double temperature, double cumulative, bool isFixed)
            {
                Temperature = temperature;
                Cumulative = cumulative;
                IsFixed = isFixed;
            }

            public double Temperature { get; }

            public double Cumulative { get; }

            public bool IsFixed { get; }
        }

        /// <summary>
        /// Cumulative curve of one basis from raw cut yields, light-end components and TBP points.
        /// </summary>
        private static List<CurvePoint> Curve(AfamAssay assay, int basis, bool withComponents)
        {
            var points = new List<CurvePoint>();
            IAfamPropertiesForCutsTable raw = assay.MergedRawData;
            int yieldColumn = raw == null ? -1 : ColumnOf(raw, _yieldNames[basis]);
            List<int> chain = yieldColumn < 0 ? new List<int>() : ChainOf(raw).Where(i => NumberOf(raw[i, yieldColumn]) != FEMPTY).ToList();
            double start = chain.Count > 0 ? BoundOf(raw.Cuts[chain[0]].LowerTemperature, false) : double.PositiveInfinity;
            double cumulative = 0;
            if (withComponents)
            {
                foreach (KeyValuePair<double, double> lightEnd in LightEnds(assay).Where(end => end.Key < start).OrderBy(end => end.Key))
                {
                    points.Add(new CurvePoint(lightEnd.Key, cumulative, chain.Count > 0));
                    cumulative += lightEnd.Value;
                    points.Add(new CurvePoint(lightEnd.Key, cumulative, chain.Count > 0));
                }
            }
            foreach (int i in chain)
            {
                double lower = Math.Max(LowestTemperature, BoundOf(raw.Cuts[i].LowerTemperature, false));
                double upper = Math.Min(HighestTemperature, BoundOf(raw.Cuts[i].UpperTemperature, true));
                points.Add(new CurvePoint(lower, cumulative, true));
                cumulative += Math.Max(0, NumberOf(raw[i, yieldColumn]));
                points.Add(new CurvePoint(Math.Max(lower, upper), cumulative, true));
            }
            AddTbpPoints(assay.DistillationData, basis, points);
            if (points.Count == 0)
            {
                return points;
            }
            return Shaped(points.OrderBy(p => p.Temperature).ThenBy(p => p.Cumulative).ToList());
        }

        /// <summary>
        /// Soft points of the basis's TBP curves in the distillation table.
        /// </summary>
        private static void AddTbpPoints(IAfamPropertiesForCutsTable distillation, int basis, List<CurvePoint> points)
        {
            if (distillation == null)
            {
                return;
            }
            foreach (IAfamPropertyInstance instance in distillation.Properties.PropertyInstancesForProperty(_distillationNames[basis]))
            {
                if (instance.Method != null && instance.Method != "" && instance.Method != "TBP")
                {
                    continue;
                }
                double percent = NumberOf(instance.Parameter);
                int column = distillation.Properties.IndexOf(instance);
                for (int i = 0; i < distillation.Cuts.Length; i++)
                {
                    double temperature = NumberOf(distillation[i, column]);
                    if (percent != FEMPTY && temperature != FEMPTY)
                    {
                        points.Add(new CurvePoint(temperature, percent, false));
                    }
                }
            }
        }

        /// <summary>
        /// The sorted points made a curve: soft points stay between the fixed points around them, the whole curve
        /// is made monotone, and it starts from 0 and (when it ends on a soft point) ends at 100.
        /// </summary>
        private static List<CurvePoint> Shaped(List<CurvePoint> points)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].IsFixed)
                {
                    continue;
                }
                double lowest = points.Take(i).Where(p => p.IsFixed).Select(p => p.Cumulative)
                    .DefaultIfEmpty(double.NegativeInfinity).Max();
                double highest = points.Skip(i + 1).Where(p => p.IsFixed).Select(p => p.Cumulative)
                    .DefaultIfEmpty(double.PositiveInfinity).Min();
                points[i] = new CurvePoint(points[i].Temperature, Math.Max(lowest, Math.Min(highest, points[i].Cumulative)), false);
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].Cumulative < points[i - 1].Cumulative)
                {
                    points[i] = new CurvePoint(points[i].Temperature, points[i - 1].Cumulative, points[i].IsFixed);
                }
            }
            if (points[0].Cumulative > 0)
            {
                points.Insert(0, new CurvePoint(LowestTemperature, 0, false));
            }
            CurvePoint last = points[points.Count - 1];
            if (!last.IsFixed && last.Cumulative < 100 && last.Temperature < HighestTemperature)
            {
                points.Add(new CurvePoint(HighestTemperature, 100, false));
            }
            return points;
        }

        /// <summary>
        /// Light-end components of ComponentData (whole-crude row): boiling point (C) and mass % of crude.
        /// </summary>
        private static List<KeyValuePair<double, double>> LightEnds(AfamAssay assay)
        {
            var lightEnds = new List<KeyValuePair<double, double>>();
            IAfamPropertiesForCutsTable components = assay.ComponentData;
            if (components == null || components.Cuts.Length == 0)
            {
                return lightEnds;
            }
            foreach (IAfamPropertyInstance instance in components.Properties.PropertyInstancesForProperty("MassComposition"))
            {
                IAfamComponent component = FindComponent(instance);
                double share = NumberOf(components[0, components.Properties.IndexOf(instance)]);
                if (component != null && share != FEMPTY && share > 0 && NumberOf(component.BoilingPoint) != FEMPTY)
                {
                    lightEnds.Add(new KeyValuePair<double, double>(NumberOf(component.BoilingPoint), share));
                }
            }
            return lightEnds;
        }

        /// <summary>
        /// The component named by a composition instance's parameter, null when none.
        /// </summary>
        private static IAfamComponent FindComponent(IAfamPropertyInstance instance)
        {
            return instance.Parameter == null ? null : AfamComponentList.GetTable().FindComponent(instance.Parameter.StringValue);
        }

        /// <summary>
        /// Cumulative value of the curve at a temperature (linear between points).
        /// </summary>
        private static double CumulativeAt(List<CurvePoint> points, double temperature)
        {
            if (temperature <= points[0].Temperature)
            {
                if (temperature < points[0].Temperature)
                {
                    return 0;
                }
                return points.Where(p => p.Temperature == temperature).Max(p => p.Cumulative);
            }
            for (int i = points.Count - 1; i >= 0; i--)
            {
                if (points[i].Temperature <= temperature)
                {
                    if (i == points.Count - 1)
                    {
                        return points[i].Cumulative;
                    }
                    CurvePoint next = points[i + 1];
                    if (next.Temperature == points[i].Temperature)
                    {
                        return next.Cumulative;
                    }
                    return points[i].Cumulative + (next.Cumulative - points[i].Cumulative) * (temperature - points[i].Temperature)
                        / (next.Temperature - points[i].Temperature);
                }
            }
            return 0;
        }

        /// <summary>
        /// Temperature at which the input curve reaches the cumulative value.
        /// </summary>
        private static double TemperatureOnCurve(List<CurvePoint> points, double cumulative)
        {
            for (int i = 1; i < points.Count; i++)
            {
                CurvePoint previous = points[i - 1];
                if (points[i].Cumulative >= cumulative && points[i].Cumulative > previous.Cumulative)
                {
                    double width = points[i].Temperature - previous.Temperature;
                    double rise = points[i].Cumulative - previous.Cumulative;
                    return previous.Temperature + width * Math.Max(0, cumulative - previous.Cumulative) / rise;
                }
            }
            return points[points.Count - 1].Temperature;
        }

        public bool CharacterizeAssay(IAfamAssay assay)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            List<CurvePoint> massCurve = Curve(afamAssay, MassBasis, true);
            if (massCurve.Count == 0)
            {
                afamAssay.AddError("No yield or distillation data to characterize.");
                return false;
            }
            var micro = (AfamPropertiesForCutsTable)afamAssay.MicroCuts;
            // Every input column gets a grid column, so any raw property can be recut.
            foreach (IAfamPropertiesForCutsTable source in new[] { afamAssay.MergedRawData, afamAssay.ComponentData })
            {
                foreach (IAfamPropertyInstance instance in source.Properties.PropertyInstances)
                {
                    if (!IsDerived(instance.Property.Name) && micro.Properties.IndexOf(instance) < 0)
                    {
                        CopyInstance(micro.Properties, instance);
                    }
                }
            }
            AddYieldColumns(micro);
            Grid grid = GridOf(afamAssay);
            double first = CumulativeAt(massCurve, LowestTemperature);
            double total = CumulativeAt(massCurve, HighestTemperature) - first;
            if (Math.Abs(total - 100) > 1)
            {
                afamAssay.AddError(string.Format("Input yields total {0:F2} %; normalized to 100 %.", total));
            }
            for (int k = 0; k < grid.Count; k++)
            {
                grid.Yields[MassBasis][k] = total > 0
                    ? 100 * (CumulativeAt(massCurve, grid.Upper[k]) - CumulativeAt(massCurve, grid.Lower[k])) / total
                    : 0;
            }
            FillProperties(afamAssay, grid);
            List<CurvePoint> volumeCurve = Curve(afamAssay, VolumeBasis, false);
            if (volumeCurve.Count > 0 && volumeCurve.Any(p => p.IsFixed))
            {
                double volumeTotal = CumulativeAt(volumeCurve, HighestTemperature) - CumulativeAt(volumeCurve, LowestTemperature);
                for (int k = 0; k < grid.Count; k++)
                {
                    grid.Yields[VolumeBasis][k] = volumeTotal > 0
                        ? 100 * (CumulativeAt(volumeCurve, grid.Upper[k]) - CumulativeAt(volumeCurve, grid.Lower[k])) / volumeTotal
                        : double.NaN;
                }
            }
            else
            {
                grid.Yields[VolumeBasis] = YieldsOverColumn(grid, ColumnOf(micro, "StdLiquidDensity"));
            }
            grid.Yields[MoleBasis] = YieldsOverColumn(grid, ColumnOf(micro, "MolecularWeight"));
            WriteYields(grid, MassBasis);
            FillDerived(grid);
            afamAssay.InitialBoilingPoint.ValueSI = TemperatureOnCurve(massCurve, first + total * _ibpPercent / 100);
            afamAssay.FinalBoilingPoint.ValueSI = TemperatureOnCurve(massCurve, first + total * _fbpPercent / 100);
            ReCut(afamAssay, afamAssay.Characterization);
            ReCut(afamAssay, afamAssay.CharacterizedComponents);
            ReCut(afamAssay, afamAssay.CharacterizedDistillation);
            if (afamAssay.MolecularCharacterization)
            {
                FindProfforAssay(afamAssay);
            }
            return true;
        }

        /// <summary>
        /// Yields on another basis from the mass yields and a per-cut divisor column (density or MW); all NaN when
        /// a divisor is missing.
        /// </summary>
        private static double[] YieldsOverColumn(Grid grid, int column)
        {
            var yields = new double[grid.Count];
            double sum = 0;
            for (int k = 0; k < yields.Length; k++)
            {
                double divisor = column < 0 ? FEMPTY : NumberOf(grid.Table[grid.Rows[k], column]);
                double massYield = grid.Yields[MassBasis][k];
                if (massYield <= 0)
                {
                    yields[k] = 0;
                }
                else
                {
                    yields[k] = divisor == FEMPTY || divisor <= 0 ? double.NaN : massYield / divisor;
                }
                sum += double.IsNaN(yields[k]) ? 0 : yields[k];
            }
            if (yields.Any(double.IsNaN) || sum <= 0)
            {
                return yields.Select(v => double.NaN).ToArray();
            }
            return yields.Select(v => 100 * v / sum).ToArray();
        }

        /// <summary>
        /// Adds a copy of an instance (name, method and parameter) to a list.
        /// </summary>
        internal static void CopyInstance(IAfamPropertyInstanceList list, IAfamPropertyInstance source)
        {
            IAfamPropertyInstance copy = list.CreatePropertyInstance(source.Property.Name);
            copy.Method = source.Method;
            if (source.Parameter == null || copy.Parameter == null)
            {
                return;
            }
            if (source.Parameter.VType == AfamValueType.Real)
            {
                copy.Parameter.ValueSI = source.Parameter.ValueSI;
            }
            else if (source.Parameter.VType == AfamValueType.String)
            {
                copy.Parameter.StringValue = source.Parameter.StringValue;
            }
        }

        /// <summary>
        /// Grid values of the stored (non-derived) columns, or of the one column given: compositions at boiling
        /// points, the rest interpolated on mid cumulative mass yield.
        /// </summary>
        private void FillProperties(AfamAssay assay, Grid grid, IAfamPropertyInstance only = null)
        {
            var midYields = new double[grid.Count];
            double cumulative = 0;
            for (int k = 0; k < grid.Count; k++)
            {
                midYields[k] = cumulative + grid.Yields[MassBasis][k] / 2;
                cumulative += grid.Yields[MassBasis][k];
            }
            IAfamPropertiesForCutsTable raw = assay.MergedRawData;
            IAfamPropertiesForCutsTable components = assay.ComponentData;
            for (int j = 0; j < grid.Table.Properties.Length; j++)
            {
                IAfamPropertyInstance instance = grid.Table.Properties[j];
                if (IsDerived(instance.Property.Name) || (only != null && grid.Table.Properties.IndexOf(only) != j))
                {
                    continue;
                }
                double[] values = IsComposition(instance.Property.Name)
                    ? CompositionValues(grid, components, instance)
                    : InterpolatedValues(assay, grid, raw, components, instance, midYields, only);
                for (int k = 0; k < grid.Count; k++)
                {
                    WriteCell(grid.Table, grid.Rows[k], j, values[k]);
                }
            }
        }

        /// <summary>
        /// A component's whole-crude composition put wholly in the grid cut holding its boiling point.
        /// </summary>
        private static double[] CompositionValues(Grid grid, IAfamPropertiesForCutsTable components, IAfamPropertyInstance instance)
        {
            var values = new double[grid.Count];
            int column = components.Properties.IndexOf(instance);
            double share = column < 0 || components.Cuts.Length == 0 ? FEMPTY : NumberOf(components[0, column]);
            IAfamComponent component = FindComponent(instance);
            double boilingPoint = component == null ? FEMPTY : NumberOf(component.BoilingPoint);
            int holding = boilingPoint == FEMPTY ? 0 : grid.CutHolding(boilingPoint);
            for (int k = 0; k < grid.Count; k++)
            {
                double massYield = grid.Yields[MassBasis][k];
                if (share == FEMPTY)
                {
                    values[k] = FEMPTY;
                }
                else
                {
                    values[k] = k == holding && massYield > 0 ? Math.Min(100, 100 * share / massYield) : 0;
                }
            }
            return values;
        }

        /// <summary>
        /// Grid values of a property from the input cuts (or, for one property, from its guide points) placed at
        /// their mid cumulative mass yield and interpolated at the grid cuts' mid yields; the whole-crude value when
        /// no cut has one. Kept within the property's limits.
        /// </summary>
        private double[] InterpolatedValues(AfamAssay assay, Grid grid, IAfamPropertiesForCutsTable raw,
            IAfamPropertiesForCutsTable components, IAfamPropertyInstance instance, double[] midYields, IAfamPropertyInstance only)
        {
            string name = instance.Property.Name;
            var points = new List<KeyValuePair<double, double>>();
            double bulk = FEMPTY;
            int column = raw.Properties.IndexOf(instance);
            if (column < 0)
            {
                column = components.Properties.IndexOf(instance);
            }
            IAfamPropertiesForCutsTable source = raw.Properties.IndexOf(instance) >= 0 ? raw : components;
            bool isIndexed = _indexedPropertyNames.Contains(name);
            if (only != null && assay.GuidePointForProperty(only) is AfamGuidePointTable guidePoints)
            {
                foreach (KeyValuePair<IAfamCutDescription, IAfamPropertyValue> specification in guidePoints.Specifications)
                {
                    AddPoint(grid, points, specification.Key, NumberOf(specification.Value), isIndexed, name);
                }
            }
            for (int i = 0; column >= 0 && i < source.Cuts.Length; i++)
            {
                double value = NumberOf(source[i, column]);
                IAfamCutDescription cut = source.Cuts[i];
                if (IsWholeCrude(cut))
                {
                    bulk = value;
                }
                else if (only == null)
                {
                    AddPoint(grid, points, cut, value, isIndexed, name);
                }
            }
            points = points.OrderBy(p => p.Key).ToList();
            var values = new double[grid.Count];
            for (int k = 0; k < grid.Count; k++)
            {
                double value = points.Count == 0 ? bulk : Interpolate(points, midYields[k]);
                if (points.Count > 0 && isIndexed)
                {
                    value = ConvertFromIndex(value, name);
                }
                values[k] = value;
            }
            if (points.Count > 1 && !isIndexed && only == null)
            {
                MatchInputAverages(grid, source, column, values);
            }
            AfamProperty property = instance.Property as AfamProperty;
            for (int k = 0; property != null && k < grid.Count; k++)
            {
                if (values[k] != FEMPTY)
                {
                    values[k] = Math.Max(property.LowerLimit, Math.Min(property.UpperLimit, values[k]));
                }
            }
            return values;
        }

        /// <summary>
        /// A few passes shift the grid values so that each input cut averages back to its input value.
        /// </summary>
        private static void MatchInputAverages(Grid grid, IAfamPropertiesForCutsTable source, int column, double[] values)
        {
            for (int pass = 0; pass < 20; pass++)
            {
                for (int i = 0; i < source.Cuts.Length; i++)
                {
                    double input = NumberOf(source[i, column]);
                    double lower = BoundOf(source.Cuts[i].LowerTemperature, false);
                    double upper = BoundOf(source.Cuts[i].UpperTemperature, true);
                    double weightSum = 0;
                    double valueSum = 0;
                    for (int k = 0; k < grid.Count && input != FEMPTY; k++)
                    {
                        double weight = grid.Share(k, lower, upper) * grid.Yields[MassBasis][k];
                        weightSum += weight;
                        valueSum += weight * values[k];
                    }
                    if (weightSum <= 0 || (double.IsInfinity(lower) && double.IsInfinity(upper)))
                    {
                        continue;
                    }
                    for (int k = 0; k < grid.Count; k++)
                    {
                        values[k] += (input - valueSum / weightSum) * grid.Share(k, lower, upper);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a cut's value (as an index where the property has one) at the cut's mid cumulative mass yield.
        /// </summary>
        private void AddPoint(Grid grid, List<KeyValuePair<double, double>> points, IAfamCutDescription cut, double value,
            bool isIndexed, string name)
        {
            if (value == FEMPTY)
            {
                return;
            }
            if (isIndexed)
            {
                value = ConvertToIndex(value, name);
            }
            if (value == FEMPTY)
            {
                return;
            }
            double lower = BoundOf(cut.LowerTemperature, false);
            double upper = BoundOf(cut.UpperTemperature, true);
            double midYield = grid.Yield(MassBasis, double.NegativeInfinity, lower) + grid.Yield(MassBasis, lower, upper) / 2;
            points.Add(new KeyValuePair<double, double>(midYield, value));
        }

        /// <summary>
        /// Linear interpolation in points sorted by key, flat beyond them.
        /// </summary>
        private static double Interpolate(List<KeyValuePair<double, double>> points, double x)
        {
            if (x <= points[0].Key)
            {
                return points[0].Value;
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (x <= points[i].Key)
                {
                    double width = points[i].Key - points[i - 1].Key;
                    if (width <= 0)
                    {
                        return points[i].Value;
                    }
                    return points[i - 1].Value + (points[i].Value - points[i - 1].Value) * (x - points[i - 1].Key) / width;
                }
            }
            return points[points.Count - 1].Value;
        }

        /// <summary>
        /// Grid columns computed from the yields (cumulative yields, distillation points) get their values.
        /// </summary>
        private void FillDerived(Grid grid)
        {
            for (int j = 0; j < grid.Table.Properties.Length; j++)
            {
                IAfamPropertyInstance instance = grid.Table.Properties[j];
                if (!IsDerived(instance.Property.Name) || instance.Property.Name.StartsWith("CutYieldBy"))
                {
                    continue;
                }
                for (int k = 0; k < grid.Count; k++)
                {
                    WriteCell(grid.Table, grid.Rows[k], j, Calculate(grid, grid.Table.Cuts[grid.Rows[k]], instance));
                }
            }
        }

        public void ResetAssayIBPFBP(IAfamAssay assay)
        {
            Grid grid = GridOf(assay);
            if (!grid.HasYields(MassBasis))
            {
                return;
            }
            double total = grid.Yield(MassBasis, double.NegativeInfinity, double.PositiveInfinity);
            assay.InitialBoilingPoint.ValueSI = grid.TemperatureAt(MassBasis, total * _ibpPercent / 100);
            assay.FinalBoilingPoint.ValueSI = grid.TemperatureAt(MassBasis, total * _fbpPercent / 100);
        }

        public void ReCharacterizeProperty(IAfamAssay assay, IAfamPropertyInstance property)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            Grid grid = GridOf(afamAssay);
            if (!grid.HasYields(MassBasis) || grid.Table.Properties.IndexOf(property) < 0)
            {
                return;
            }
            FillProperties(afamAssay, grid, property);
            if (afamAssay.GuidePointForProperty(property) is AfamGuidePointTable guidePoints)
            {
                foreach (IAfamCutDescription cut in guidePoints.AllCuts.ToList())
                {
                    IAfamPropertyValue predicted = guidePoints[cut, AfamGuidePointTableColumns.AdjustedPredictedValue];
                    double value = Calculate(grid, cut, property);
                    if (predicted != null)
                    {
                        predicted.SetValueSI(value, false);
                    }
                }
            }
            ReCut(afamAssay, afamAssay.Characterization);
        }

        public bool IsInputDataValid(IAfamAssay assay)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            if (!afamAssay.IsBackBlend)
            {
                return Curve(afamAssay, MassBasis, true).Count > 0;
            }
            IAfamPropertiesForCutsTable heavy = afamAssay.BackBlend.HeavyStreamRaw;
            int yieldColumn = ColumnOf(heavy, "CutYieldByVol");
            if (yieldColumn < 0)
            {
                yieldColumn = ColumnOf(heavy, "CutYieldByWt");
            }
            bool any = false;
            for (int i = 0; yieldColumn >= 0 && i < heavy.Cuts.Length; i++)
            {
                double yield = NumberOf(heavy[i, yieldColumn]);
                if (yield != FEMPTY && yield < 0)
                {
                    return false;
                }
                IAfamCutDescription cut = heavy.Cuts[i];
                bool isClosed = !double.IsInfinity(BoundOf(cut.LowerTemperature, false))
                    && !double.IsInfinity(BoundOf(cut.UpperTemperature, true));
                if (yield > 0 && isClosed)
                {
                    any = true;
                }
            }
            return any;
        }

        #endregion
    }
}
