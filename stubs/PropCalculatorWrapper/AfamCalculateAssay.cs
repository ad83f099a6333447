// Stand-in for the native assay calculation engine (the property calculator wrapper). The native engine is not
// in the tree; this class lets the library's jobs run and computes every result from what the caller hands in,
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
// - Refsys/spiral/chevron/PIMS/SCD/user mixing rules: plain recuts and linear mixing (see the second file).
// Only TBP curves are modelled; D86/D2887 options and curve fitting are stored but not used.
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
        public List<KeyValuePair<double, double>> Points = new List<KeyValuePair<double, double>>();
    }

    public partial class AfamCalculateAssay : IAfamCalculateAssay
    {
        internal const double FEMPTY = -32767d;
        private const double TMIN = -273.15;
        private const double TMAX = 1350;
        private const double OPEN = 12345;
        private static readonly string[] IndexNames = { "CloudPoint", "FlashPoint", "PourPoint", "RVP", "SmokePt", "KinematicViscosity" };

        private double _ibpPct = 1.0;
        private double _fbpPct = 99.999;
        private int _d2887Option, _curveFitOption, _d86Method;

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
            public AfamAssay Assay;
            public AfamPropertiesForCutsTable Table;
            public int[] Rows;
            public double[] Lo, Hi;
            public double[][] Y = new double[3][];   // 0 wt, 1 vol, 2 mol

            public double Phi(int k, double a, double b)
            {
                if (Hi[k] <= Lo[k])
                    return (Lo[k] >= a && Lo[k] <= b) ? 1 : 0;
                double ov = Math.Min(b, Hi[k]) - Math.Max(a, Lo[k]);
                return ov <= 0 ? 0 : Math.Min(1, ov / (Hi[k] - Lo[k]));
            }

            public bool Has(int basis)
            {
                return Y[basis] != null && Y[basis].Any(v => !double.IsNaN(v)) && Y[basis].Sum(v => double.IsNaN(v) ? 0 : v) > 0;
            }

            public double Yield(int basis, double a, double b)
            {
                double s = 0;
                for (int k = 0; k < Lo.Length; k++)
                    if (!double.IsNaN(Y[basis][k])) s += Phi(k, a, b) * Y[basis][k];
                return s;
            }

            /// <summary>
            /// Temperature at which the cumulative yield reaches target (linear inside a grid cut).
            /// </summary>
            public double TAt(int basis, double target)
            {
                double c = 0;
                for (int k = 0; k < Lo.Length; k++)
                {
                    double y = double.IsNaN(Y[basis][k]) ? 0 : Y[basis][k];
                    if (y > 0 && c + y >= target)
                        return Lo[k] + (Hi[k] - Lo[k]) * Math.Max(0, target - c) / y;
                    c += y;
                }
                return Hi[Hi.Length - 1];
            }
        }

        internal static double Num(IAfamPropertyValue v)
        {
            return (v != null && v.VType == AfamValueType.Real) ? v.ValueSI : FEMPTY;
        }

        /// <summary>
        /// Cut bound in C; missing or open bounds give -inf (lower) or +inf (upper).
        /// </summary>
        internal static double Bound(IAfamPropertyValue v, bool upper)
        {
            double t = double.NaN;
            if (v != null && v.VType == AfamValueType.Real) t = v.ValueSI;
            else if (v != null && v.VType == AfamValueType.Relative) t = v.RelativeValueSI;
            if (double.IsNaN(t) || t <= -OPEN || t >= OPEN)
                return double.IsNaN(t) ? (upper ? double.PositiveInfinity : double.NegativeInfinity) : (t <= -OPEN ? double.NegativeInfinity : double.PositiveInfinity);
            return t;
        }

        internal static int Col(IAfamPropertiesForCutsTable t, string name)
        {
            var inst = t.Properties.PropertyInstancesForProperty(name).FirstOrDefault();
            return inst == null ? -1 : t.Properties.IndexOf(inst);
        }

        internal static int BasisOf(string name)
        {
            return name.EndsWith("Vol") || name.StartsWith("Volume") || name.Contains(" Vol ") ? 1 : (name.EndsWith("Mol") || name.StartsWith("Mole") || name.Contains(" Mole ") ? 2 : 0);
        }

        internal static int BlendBasis(IAfamProperty p)
        {
            string bm = (p as AfamProperty) != null ? ((AfamProperty)p).BlendingMethod : null;
            return bm == "VolumeBlend" ? 1 : (bm == "MoleBlend" ? 2 : 0);
        }

        internal static bool IsComposition(string name)
        {
            return name == "MassComposition" || name == "VolumeComposition" || name == "MoleComposition";
        }

        /// <summary>
        /// Properties computed from the yield curve rather than stored per grid cut.
        /// </summary>
        internal static bool IsDerived(string name)
        {
            return name.StartsWith("CutYieldBy") || name.StartsWith("CumulativeYieldBy") || name.StartsWith("Distillation ") || name == "CentroidBoilTemp";
        }

        /// <summary>
        /// Indexes of a table's cuts forming a non-overlapping chain in temperature order; the whole crude and cuts
        /// overlapping an earlier one are skipped, as are pure-component cuts.
        /// </summary>
        internal static List<int> Chain(IAfamPropertiesForCutsTable t)
        {
            var order = Enumerable.Range(0, t.Cuts.Length).Where(i => t.Cuts[i].isHypo)
                .Select(i => new { i, lo = Bound(t.Cuts[i].LowerTemperature, false), hi = Bound(t.Cuts[i].UpperTemperature, true) })
                .Where(c => !(double.IsInfinity(c.lo) && double.IsInfinity(c.hi)) && c.hi >= c.lo)
                .OrderBy(c => c.lo).ThenBy(c => c.hi).ToList();
            var chain = new List<int>();
            double end = double.NegativeInfinity;
            foreach (var c in order)
            {
                if (c.lo >= end || (chain.Count == 0))
                {
                    chain.Add(c.i);
                    end = c.hi;
                }
            }
            return chain;
        }

        internal static Grid GridOf(IAfamAssay assay, IAfamPropertiesForCutsTable table = null)
        {
            var g = new Grid();
            g.Assay = (AfamAssay)assay;
            g.Table = (AfamPropertiesForCutsTable)(table ?? g.Assay.MicroCuts);
            g.Rows = Chain(g.Table).ToArray();
            int n = g.Rows.Length;
            g.Lo = new double[n];
            g.Hi = new double[n];
            for (int k = 0; k < n; k++)
            {
                IAfamCutDescription c = g.Table.Cuts[g.Rows[k]];
                g.Lo[k] = Math.Max(TMIN, Bound(c.LowerTemperature, false));
                g.Hi[k] = Math.Min(Math.Max(TMAX, g.Lo[k]), Bound(c.UpperTemperature, true));
            }
            string[] yn = { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol" };
            for (int b = 0; b < 3; b++)
            {
                int j = Col(g.Table, yn[b]);
                g.Y[b] = new double[n];
                for (int k = 0; k < n; k++)
                {
                    double v = j < 0 ? FEMPTY : Num(g.Table[g.Rows[k], j]);
                    g.Y[b][k] = v == FEMPTY ? double.NaN : v;
                }
            }
            return g;
        }

        /// <summary>
        /// Column of the grid table holding this instance; for a composition any basis of the same component.
        /// </summary>
        internal static int ColumnFor(AfamPropertiesForCutsTable t, IAfamPropertyInstance inst)
        {
            int j = t.Properties.IndexOf(inst);
            if (j >= 0 || !IsComposition(inst.Property.Name) || inst.Parameter == null)
                return j;
            string comp = inst.Parameter.StringValue;
            for (int i = 0; i < t.Properties.Length; i++)
            {
                var p = t.Properties[i];
                if (IsComposition(p.Property.Name) && p.Parameter != null && p.Parameter.StringValue == comp)
                    return i;
            }
            return -1;
        }

        #endregion

        #region Core calculation

        public void SetPCOptions(double ibpPercent, double fbpPercent, int d2887Option, int curveFitOption, int d86Method)
        {
            _ibpPct = ibpPercent;
            _fbpPct = fbpPercent;
            _d2887Option = d2887Option;
            _curveFitOption = curveFitOption;
            _d86Method = d86Method;
        }

        public bool CalculateProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property, IAfamPropertyValue result)
        {
            double v = Calc(GridOf(assay), cut, property);
            result.ValueSI = v;
            return v != FEMPTY;
        }

        /// <summary>
        /// The value of one property on one cut from the grid model; FEMPTY when it cannot be computed.
        /// </summary>
        internal double Calc(Grid g, IAfamCutDescription cut, IAfamPropertyInstance inst)
        {
            string name = inst.Property.Name;
            if (g.Lo.Length == 0)
                return FEMPTY;
            if (!cut.isHypo)
                return CalcPure(g, cut, inst);
            double a = Bound(cut.LowerTemperature, false), b = Bound(cut.UpperTemperature, true);
            int basis = BasisOf(name);
            if (name.StartsWith("CutYieldBy"))
                return g.Has(basis) ? g.Yield(basis, a, b) : FEMPTY;
            if (name.StartsWith("CumulativeYieldBy"))
                return g.Has(basis) ? g.Yield(basis, double.NegativeInfinity, b) : FEMPTY;
            if (name.StartsWith("Distillation ") || name == "CentroidBoilTemp")
            {
                if (name == "CentroidBoilTemp") basis = 0;
                if (!g.Has(basis) || (inst.Method != null && inst.Method != "" && inst.Method != "TBP"))
                    return FEMPTY;
                double c0 = g.Yield(basis, double.NegativeInfinity, a), cy = g.Yield(basis, a, b);
                if (cy <= 0)
                    return FEMPTY;
                if (name.EndsWith("@ Temp"))
                {
                    double t = Num(inst.Parameter);
                    return t == FEMPTY ? FEMPTY : 100 * g.Yield(basis, a, Math.Min(t, b)) / cy;
                }
                double pct = name == "CentroidBoilTemp" ? 50 : Num(inst.Parameter);
                return pct == FEMPTY ? FEMPTY : g.TAt(basis, c0 + cy * Math.Max(0, Math.Min(100, pct)) / 100);
            }
            int j = ColumnFor(g.Table, inst);
            if (j < 0)
                return IsComposition(name) ? 0 : FEMPTY;
            if (a == b)
            {
                for (int k = 0; k < g.Lo.Length; k++)
                    if (a >= g.Lo[k] && a <= g.Hi[k]) return Num(g.Table[g.Rows[k], j]);
                return FEMPTY;
            }
            int bb = IsComposition(name) ? basis : BlendBasis(inst.Property);
            if (!g.Has(bb)) bb = 0;
            bool idx = IndexNames.Contains(name);
            double sw = 0, sv = 0;
            for (int k = 0; k < g.Lo.Length; k++)
            {
                double w = g.Phi(k, a, b) * (double.IsNaN(g.Y[bb][k]) ? 0 : g.Y[bb][k]);
                double v = Num(g.Table[g.Rows[k], j]);
                if (w <= 0 || v == FEMPTY) continue;
                if (idx) v = ConvertToIndex(v, name);
                if (v == FEMPTY) continue;
                sw += w;
                sv += w * v;
            }
            if (sw <= 0)
                return IsComposition(name) && g.Has(bb) ? 0 : FEMPTY;
            return idx ? ConvertFromIndex(sv / sw, name) : sv / sw;
        }

        /// <summary>
        /// A pure-component cut: its yield is the component's share of the crude, its composition 100 % of
        /// itself, other properties come from the component table.
        /// </summary>
        private double CalcPure(Grid g, IAfamCutDescription cut, IAfamPropertyInstance inst)
        {
            string name = inst.Property.Name, comp = cut.ComponentName;
            if (IsComposition(name))
                return inst.Parameter != null && inst.Parameter.StringValue == comp ? 100 : 0;
            if (name.StartsWith("CutYieldBy"))
            {
                var ci = g.Assay.CreatePropertyInstance(new[] { "MassComposition", "VolumeComposition", "MoleComposition" }[BasisOf(name)]);
                ci.Parameter.StringValue = comp;
                var whole = g.Assay.CreateCut();
                double x = Calc(g, whole, ci), y = g.Yield(BasisOf(name), double.NegativeInfinity, double.PositiveInfinity);
                return x == FEMPTY ? FEMPTY : x * y / 100;
            }
            IAfamComponent c = AfamComponentList.GetTable().FindComponent(comp);
            return c == null ? FEMPTY : Num(c.GetPropertyByName(name));
        }

        public void ReCut(IAfamAssay assay, IAfamPropertiesForCutsTable table)
        {
            Grid g = GridOf(assay);
            for (int i = 0; i < table.Cuts.Length; i++)
                for (int j = 0; j < table.Properties.Length; j++)
                    Write(table, i, j, Calc(g, table.Cuts[i], table.Properties[j]));
        }

        internal static void Write(IAfamPropertiesForCutsTable t, int i, int j, double v)
        {
            IAfamPropertyValue cell = t[i, j] ?? t.CreateAt(i, j);
            cell.SetValueSI(v, false);
        }

        public IAfamPlot PlotProperty(IAfamAssay assay, IAfamCutDescription cut, IAfamPropertyInstance property)
        {
            Grid g = GridOf(assay);
            double a = Bound(cut.LowerTemperature, false), b = Bound(cut.UpperTemperature, true);
            var plot = new AfamEnginePlot();
            for (int k = 0; k < g.Lo.Length; k++)
            {
                if (g.Phi(k, a, b) <= 0) continue;
                double v = Calc(g, g.Table.Cuts[g.Rows[k]], property);
                if (v != FEMPTY) plot.Points.Add(new KeyValuePair<double, double>((g.Lo[k] + g.Hi[k]) / 2, v));
            }
            return plot.Points.Count > 0 ? plot : null;
        }

        public double ConvertToIndex(double value, string propertyName)
        {
            if (value == FEMPTY || propertyName != "KinematicViscosity")
                return value;
            return value <= 0.2 ? FEMPTY : Math.Log(Math.Log(value + 0.8));
        }

        public double ConvertFromIndex(double index, string propertyName)
        {
            if (index == FEMPTY || propertyName != "KinematicViscosity")
                return index;
            return Math.Exp(Math.Exp(index)) - 0.8;
        }

        #endregion

        #region Characterization

        /// <summary>
        /// Point on the cumulative curve; fixed points come from raw cut yields, soft ones (TBP) only shape it.
        /// </summary>
        private struct CPoint
        {
            public double T, C;
            public bool Fixed;
            public CPoint(double t, double c, bool f) { T = t; C = c; Fixed = f; }
        }

        /// <summary>
        /// Cumulative curve of one basis from raw cut yields, light-end components and TBP points.
        /// </summary>
        private static List<CPoint> Curve(AfamAssay a, int basis, bool withComponents)
        {
            string[] yn = { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol" };
            string[] dn = { "Distillation Mass @ X Pct", "Distillation Vol @ X Pct", "Distillation Mole @ X Pct" };
            var pts = new List<CPoint>();
            IAfamPropertiesForCutsTable raw = a.MergedRawData;
            int jy = raw == null ? -1 : Col(raw, yn[basis]);
            var chain = jy < 0 ? new List<int>() : Chain(raw).Where(i => Num(raw[i, jy]) != FEMPTY).ToList();
            double start = chain.Count > 0 ? Bound(raw.Cuts[chain[0]].LowerTemperature, false) : double.PositiveInfinity;
            double cum = 0;
            if (withComponents)
            {
                foreach (var lc in Components(a).Where(x => x.Key < start).OrderBy(x => x.Key))
                {
                    pts.Add(new CPoint(lc.Key, cum, chain.Count > 0));
                    cum += lc.Value;
                    pts.Add(new CPoint(lc.Key, cum, chain.Count > 0));
                }
            }
            foreach (int i in chain)
            {
                double lo = Math.Max(TMIN, Bound(raw.Cuts[i].LowerTemperature, false));
                double hi = Math.Min(TMAX, Bound(raw.Cuts[i].UpperTemperature, true));
                pts.Add(new CPoint(lo, cum, true));
                cum += Math.Max(0, Num(raw[i, jy]));
                pts.Add(new CPoint(Math.Max(lo, hi), cum, true));
            }
            IAfamPropertiesForCutsTable dist = a.DistillationData;
            if (dist != null)
            {
                foreach (IAfamPropertyInstance inst in dist.Properties.PropertyInstancesForProperty(dn[basis]))
                {
                    if (inst.Method != null && inst.Method != "" && inst.Method != "TBP") continue;
                    double pct = Num(inst.Parameter);
                    int j = dist.Properties.IndexOf(inst);
                    for (int i = 0; i < dist.Cuts.Length; i++)
                    {
                        double t = Num(dist[i, j]);
                        if (pct != FEMPTY && t != FEMPTY) pts.Add(new CPoint(t, pct, false));
                    }
                }
            }
            if (pts.Count == 0)
                return pts;
            pts = pts.OrderBy(p => p.T).ThenBy(p => p.C).ToList();
            // Soft points stay between the fixed points around them; the whole curve is made monotone.
            for (int i = 0; i < pts.Count; i++)
            {
                if (pts[i].Fixed) continue;
                double lo = pts.Take(i).Where(p => p.Fixed).Select(p => p.C).DefaultIfEmpty(double.NegativeInfinity).Max();
                double hi = pts.Skip(i + 1).Where(p => p.Fixed).Select(p => p.C).DefaultIfEmpty(double.PositiveInfinity).Min();
                pts[i] = new CPoint(pts[i].T, Math.Max(lo, Math.Min(hi, pts[i].C)), false);
            }
            for (int i = 1; i < pts.Count; i++)
                if (pts[i].C < pts[i - 1].C) pts[i] = new CPoint(pts[i].T, pts[i - 1].C, pts[i].Fixed);
            if (pts[0].C > 0)
                pts.Insert(0, new CPoint(TMIN, 0, false));
            CPoint last = pts[pts.Count - 1];
            if (!last.Fixed && last.C < 100 && last.T < TMAX)
                pts.Add(new CPoint(TMAX, 100, false));
            return pts;
        }

        /// <summary>
        /// Light-end components of ComponentData (whole-crude row): boiling point (C) and mass % of crude.
        /// </summary>
        private static List<KeyValuePair<double, double>> Components(AfamAssay a)
        {
            var list = new List<KeyValuePair<double, double>>();
            IAfamPropertiesForCutsTable ct = a.ComponentData;
            if (ct == null || ct.Cuts.Length == 0) return list;
            foreach (IAfamPropertyInstance inst in ct.Properties.PropertyInstancesForProperty("MassComposition"))
            {
                IAfamComponent c = inst.Parameter == null ? null : AfamComponentList.GetTable().FindComponent(inst.Parameter.StringValue);
                double x = Num(ct[0, ct.Properties.IndexOf(inst)]);
                if (c != null && x != FEMPTY && x > 0 && Num(c.BoilingPoint) != FEMPTY)
                    list.Add(new KeyValuePair<double, double>(Num(c.BoilingPoint), x));
            }
            return list;
        }

        private static double At(List<CPoint> pts, double t)
        {
            if (t <= pts[0].T) return t < pts[0].T ? 0 : pts.Where(p => p.T == t).Max(p => p.C);
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                if (pts[i].T <= t)
                {
                    if (i == pts.Count - 1) return pts[i].C;
                    CPoint n = pts[i + 1];
                    return n.T == pts[i].T ? n.C : pts[i].C + (n.C - pts[i].C) * (t - pts[i].T) / (n.T - pts[i].T);
                }
            }
            return 0;
        }

        /// <summary>
        /// Temperature at which the input curve reaches cumulative c.
        /// </summary>
        private static double TOf(List<CPoint> pts, double c)
        {
            for (int i = 1; i < pts.Count; i++)
                if (pts[i].C >= c && pts[i].C > pts[i - 1].C)
                    return pts[i - 1].T + (pts[i].T - pts[i - 1].T) * Math.Max(0, c - pts[i - 1].C) / (pts[i].C - pts[i - 1].C);
            return pts[pts.Count - 1].T;
        }

        public bool CharacterizeAssay(IAfamAssay assay)
        {
            AfamAssay a = (AfamAssay)assay;
            if (a.MolecularCharacterization)
                a.AddError("Molecular characterization is modelled as the conventional one with grid cuts as pseudo-components.");
            List<CPoint> wt = Curve(a, 0, true);
            if (wt.Count == 0)
            {
                a.AddError("No yield or distillation data to characterize.");
                return false;
            }
            var micro = (AfamPropertiesForCutsTable)a.MicroCuts;
            // Every input column gets a grid column, so any raw property can be recut.
            foreach (IAfamPropertiesForCutsTable src in new[] { a.MergedRawData, a.ComponentData })
                foreach (IAfamPropertyInstance inst in src.Properties.PropertyInstances)
                    if (!IsDerived(inst.Property.Name) && micro.Properties.IndexOf(inst) < 0)
                        CopyInstance(micro.Properties, inst);
            foreach (string yn in new[] { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol" })
                if (Col(micro, yn) < 0) micro.Properties.CreatePropertyInstance(yn);
            Grid g = GridOf(a);
            int n = g.Lo.Length;
            double total = At(wt, TMAX) - At(wt, TMIN);
            if (Math.Abs(total - 100) > 1)
                a.AddError(string.Format("Input yields total {0:F2} %; normalized to 100 %.", total));
            for (int k = 0; k < n; k++)
                g.Y[0][k] = total > 0 ? 100 * (At(wt, g.Hi[k]) - At(wt, g.Lo[k])) / total : 0;
            FillProperties(a, g);
            List<CPoint> vol = Curve(a, 1, false);
            int jd = Col(micro, "StdLiquidDensity"), jm = Col(micro, "MolecularWeight");
            if (vol.Count > 0 && vol.Any(p => p.Fixed))
            {
                double tv = At(vol, TMAX) - At(vol, TMIN);
                for (int k = 0; k < n; k++) g.Y[1][k] = tv > 0 ? 100 * (At(vol, g.Hi[k]) - At(vol, g.Lo[k])) / tv : double.NaN;
            }
            else
                g.Y[1] = Divide(g, jd);
            g.Y[2] = Divide(g, jm);
            for (int b = 0; b < 3; b++)
            {
                int j = Col(micro, new[] { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol" }[b]);
                for (int k = 0; k < n; k++)
                    Write(micro, g.Rows[k], j, double.IsNaN(g.Y[b][k]) ? FEMPTY : g.Y[b][k]);
            }
            FillDerived(g);
            a.InitialBoilingPoint.ValueSI = TOf(wt, At(wt, TMIN) + total * _ibpPct / 100);
            a.FinalBoilingPoint.ValueSI = TOf(wt, At(wt, TMIN) + total * _fbpPct / 100);
            ReCut(a, a.Characterization);
            ReCut(a, a.CharacterizedComponents);
            ReCut(a, a.CharacterizedDistillation);
            return true;
        }

        /// <summary>
        /// Yields on another basis from the weight yields and a per-cut divisor column (density or MW).
        /// </summary>
        private static double[] Divide(Grid g, int j)
        {
            var y = new double[g.Lo.Length];
            double s = 0;
            for (int k = 0; k < y.Length; k++)
            {
                double d = j < 0 ? FEMPTY : Num(g.Table[g.Rows[k], j]);
                y[k] = g.Y[0][k] <= 0 ? 0 : (d == FEMPTY || d <= 0 ? double.NaN : g.Y[0][k] / d);
                s += double.IsNaN(y[k]) ? 0 : y[k];
            }
            if (y.Any(double.IsNaN) || s <= 0)
                return y.Select(v => double.NaN).ToArray();
            return y.Select(v => 100 * v / s).ToArray();
        }

        internal static void CopyInstance(IAfamPropertyInstanceList list, IAfamPropertyInstance src)
        {
            IAfamPropertyInstance p = list.CreatePropertyInstance(src.Property.Name);
            p.Method = src.Method;
            if (src.Parameter == null || p.Parameter == null) return;
            if (src.Parameter.VType == AfamValueType.Real) p.Parameter.ValueSI = src.Parameter.ValueSI;
            else if (src.Parameter.VType == AfamValueType.String) p.Parameter.StringValue = src.Parameter.StringValue;
        }

        /// <summary>
        /// Grid values of the stored (non-derived) columns: compositions at boiling points, the rest interpolated on
        /// mid cumulative mass yield from the raw cuts, or the whole-crude value when no cut has one.
        /// </summary>
        private void FillProperties(AfamAssay a, Grid g, IAfamPropertyInstance only = null)
        {
            int n = g.Lo.Length;
            var mid = new double[n];
            double c = 0;
            for (int k = 0; k < n; k++) { mid[k] = c + g.Y[0][k] / 2; c += g.Y[0][k]; }
            IAfamPropertiesForCutsTable raw = a.MergedRawData, comps = a.ComponentData;
            for (int j = 0; j < g.Table.Properties.Length; j++)
            {
                IAfamPropertyInstance inst = g.Table.Properties[j];
                string name = inst.Property.Name;
                if (IsDerived(name) || (only != null && g.Table.Properties.IndexOf(only) != j)) continue;
                var vals = new double[n];
                if (IsComposition(name))
                {
                    int jc = comps.Properties.IndexOf(inst);
                    double x = jc < 0 || comps.Cuts.Length == 0 ? FEMPTY : Num(comps[0, jc]);
                    IAfamComponent cp = inst.Parameter == null ? null : AfamComponentList.GetTable().FindComponent(inst.Parameter.StringValue);
                    double bp = cp == null ? FEMPTY : Num(cp.BoilingPoint);
                    int kb = bp == FEMPTY ? 0 : Math.Max(0, Array.FindLastIndex(g.Lo, lo => lo <= bp));
                    for (int k = 0; k < n; k++)
                        vals[k] = x == FEMPTY ? FEMPTY : (k == kb && g.Y[0][k] > 0 ? Math.Min(100, 100 * x / g.Y[0][k]) : 0);
                }
                else
                {
                    var pts = new List<KeyValuePair<double, double>>();
                    double bulk = FEMPTY;
                    int jr = raw.Properties.IndexOf(inst);
                    if (jr < 0) jr = comps.Properties.IndexOf(inst);
                    IAfamPropertiesForCutsTable src = raw.Properties.IndexOf(inst) >= 0 ? raw : comps;
                    bool idx = IndexNames.Contains(name);
                    if (only != null && a.GuidePointForProperty(only) is AfamGuidePointTable gp)
                    {
                        foreach (var s in gp.Specifications)
                            AddPoint(g, pts, s.Key, Num(s.Value), idx, name);
                    }
                    for (int i = 0; jr >= 0 && i < src.Cuts.Length; i++)
                    {
                        double v = Num(src[i, jr]);
                        IAfamCutDescription cut = src.Cuts[i];
                        if (double.IsInfinity(Bound(cut.LowerTemperature, false)) && double.IsInfinity(Bound(cut.UpperTemperature, true)))
                            bulk = v;
                        else if (only == null)
                            AddPoint(g, pts, cut, v, idx, name);
                    }
                    pts = pts.OrderBy(p => p.Key).ToList();
                    AfamProperty ap = inst.Property as AfamProperty;
                    for (int k = 0; k < n; k++)
                    {
                        double v = pts.Count == 0 ? bulk : Interp(pts, mid[k]);
                        if (pts.Count > 0 && idx) v = ConvertFromIndex(v, name);
                        vals[k] = v;
                    }
                    // A few passes shift the grid values so that each input cut averages back to its input value.
                    for (int pass = 0; pass < 20 && pts.Count > 1 && !idx && only == null; pass++)
                    {
                        for (int i = 0; i < src.Cuts.Length; i++)
                        {
                            double v = Num(src[i, jr]), lo = Bound(src.Cuts[i].LowerTemperature, false), hi = Bound(src.Cuts[i].UpperTemperature, true);
                            double sw = 0, sv = 0;
                            for (int k = 0; k < n && v != FEMPTY; k++) { double w = g.Phi(k, lo, hi) * g.Y[0][k]; sw += w; sv += w * vals[k]; }
                            if (sw <= 0 || (double.IsInfinity(lo) && double.IsInfinity(hi))) continue;
                            for (int k = 0; k < n; k++) vals[k] += (v - sv / sw) * g.Phi(k, lo, hi);
                        }
                    }
                    for (int k = 0; k < n && ap != null; k++)
                        if (vals[k] != FEMPTY) vals[k] = Math.Max(ap.LowerLimit, Math.Min(ap.UpperLimit, vals[k]));
                }
                for (int k = 0; k < n; k++)
                    Write(g.Table, g.Rows[k], j, vals[k]);
            }
        }

        private void AddPoint(Grid g, List<KeyValuePair<double, double>> pts, IAfamCutDescription cut, double v, bool idx, string name)
        {
            if (v == FEMPTY) return;
            if (idx) v = ConvertToIndex(v, name);
            if (v == FEMPTY) return;
            double lo = Bound(cut.LowerTemperature, false), hi = Bound(cut.UpperTemperature, true);
            double x = g.Yield(0, double.NegativeInfinity, lo) + g.Yield(0, lo, hi) / 2;
            pts.Add(new KeyValuePair<double, double>(x, v));
        }

        private static double Interp(List<KeyValuePair<double, double>> pts, double x)
        {
            if (x <= pts[0].Key) return pts[0].Value;
            for (int i = 1; i < pts.Count; i++)
            {
                if (x <= pts[i].Key)
                {
                    double dx = pts[i].Key - pts[i - 1].Key;
                    return dx <= 0 ? pts[i].Value : pts[i - 1].Value + (pts[i].Value - pts[i - 1].Value) * (x - pts[i - 1].Key) / dx;
                }
            }
            return pts[pts.Count - 1].Value;
        }

        /// <summary>
        /// Grid columns computed from the yields (cumulative yields, distillation points) get their values.
        /// </summary>
        private void FillDerived(Grid g)
        {
            for (int j = 0; j < g.Table.Properties.Length; j++)
            {
                IAfamPropertyInstance inst = g.Table.Properties[j];
                if (!IsDerived(inst.Property.Name) || inst.Property.Name.StartsWith("CutYieldBy")) continue;
                for (int k = 0; k < g.Lo.Length; k++)
                    Write(g.Table, g.Rows[k], j, Calc(g, g.Table.Cuts[g.Rows[k]], inst));
            }
        }

        public void ResetAssayIBPFBP(IAfamAssay assay)
        {
            Grid g = GridOf(assay);
            if (!g.Has(0)) return;
            double total = g.Yield(0, double.NegativeInfinity, double.PositiveInfinity);
            assay.InitialBoilingPoint.ValueSI = g.TAt(0, total * _ibpPct / 100);
            assay.FinalBoilingPoint.ValueSI = g.TAt(0, total * _fbpPct / 100);
        }

        public void ReCharacterizeProperty(IAfamAssay assay, IAfamPropertyInstance property)
        {
            AfamAssay a = (AfamAssay)assay;
            Grid g = GridOf(a);
            if (!g.Has(0) || g.Table.Properties.IndexOf(property) < 0) return;
            FillProperties(a, g, property);
            if (a.GuidePointForProperty(property) is AfamGuidePointTable gp)
            {
                foreach (IAfamCutDescription cut in gp.AllCuts.ToList())
                {
                    IAfamPropertyValue pv = gp[cut, AfamGuidePointTableColumns.AdjustedPredictedValue];
                    double v = Calc(g, cut, property);
                    if (pv != null) pv.SetValueSI(v, false);
                }
            }
            ReCut(a, a.Characterization);
        }

        public bool IsInputDataValid(IAfamAssay assay)
        {
            AfamAssay a = (AfamAssay)assay;
            if (!a.IsBackBlend)
                return Curve(a, 0, true).Count > 0;
            IAfamPropertiesForCutsTable heavy = ((Backblend)a.BackBlend).HeavyStreamRaw;
            int jy = Col(heavy, "CutYieldByVol");
            if (jy < 0) jy = Col(heavy, "CutYieldByWt");
            bool any = false;
            for (int i = 0; jy >= 0 && i < heavy.Cuts.Length; i++)
            {
                double y = Num(heavy[i, jy]);
                if (y != FEMPTY && y < 0) return false;
                if (y > 0 && !double.IsInfinity(Bound(heavy.Cuts[i].LowerTemperature, false)) && !double.IsInfinity(Bound(heavy.Cuts[i].UpperTemperature, true)))
                    any = true;
            }
            return any;
        }

        #endregion
    }
}
