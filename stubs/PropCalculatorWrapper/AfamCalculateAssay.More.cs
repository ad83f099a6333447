// Stand-in for the native calculation engine, second part (see AfamCalculateAssay.cs for the model): blends,
// back-blend, molecular characterization on grid pseudo-components, refsys tables, spiral/chevron entry points,
// PIMS adjustments, SCD initial guesses and user-property mixing rules, each computed plainly from its input.
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.AfamData;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.PropCalculatorWrapper
{
    public partial class AfamCalculateAssay
    {
        private static readonly string[] YieldNames = { "CutYieldByWt", "CutYieldByVol", "CutYieldByMol" };

        #region Blends

        /// <summary>
        /// Mixes the members' grid yields and values into the blend's grid by fraction. Returns 0 on success,
        /// 1 without members, 2 when a member is not characterized, 3 when the fractions add up to 0.
        /// </summary>
        public int Blend_Calculation(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend)
        {
            if (assays == null || assays.Count == 0 || fractions.Count != assays.Count)
                return 1;
            AfamAssay b = (AfamAssay)blend;
            List<Grid> members = assays.Select(m => GridOf(m)).ToList();
            if (members.Any(m => !m.Has(0)))
                return 2;
            double fs = fractions.Sum();
            if (fs <= 0)
                return 3;
            var whole = b.CreateCut();
            double[] rho = members.Select(m => Calc(m, whole, b.CreatePropertyInstance("StdLiquidDensity"))).ToArray();
            double[] mw = members.Select(m => Calc(m, whole, b.CreatePropertyInstance("MolecularWeight"))).ToArray();
            double[][] F = new double[3][];
            double[] f = fractions.Select(x => x / fs).ToArray();
            bool dens = rho.All(r => r != FEMPTY && r > 0);
            if (!dens)
                b.AddError("Member densities unknown; volume and mass fractions taken as equal.");
            F[isByWeight ? 0 : 1] = f;
            F[isByWeight ? 1 : 0] = Norm(f.Select((x, i) => dens ? (isByWeight ? x / rho[i] : x * rho[i]) : x));
            F[2] = mw.All(m => m != FEMPTY && m > 0) ? Norm(F[0].Select((x, i) => x / mw[i])) : F[0];

            var micro = (AfamPropertiesForCutsTable)b.MicroCuts;
            foreach (Grid m in members)
                foreach (IAfamPropertyInstance inst in m.Table.Properties.PropertyInstances)
                    if (micro.Properties.IndexOf(inst) < 0 && !IsDerived(inst.Property.Name))
                        CopyInstance(micro.Properties, inst);
            foreach (string yn in YieldNames)
                if (Col(micro, yn) < 0) micro.Properties.CreatePropertyInstance(yn);
            Grid g = GridOf(b);
            int n = g.Lo.Length;
            for (int k = 0; k < n; k++)
            {
                IAfamCutDescription cut = g.Table.Cuts[g.Rows[k]];
                for (int bs = 0; bs < 3; bs++)
                    g.Y[bs][k] = members.All(m => m.Has(bs)) ? members.Select((m, i) => F[bs][i] * m.Yield(bs, g.Lo[k], g.Hi[k])).Sum() : double.NaN;
                for (int j = 0; j < micro.Properties.Length; j++)
                {
                    IAfamPropertyInstance inst = micro.Properties[j];
                    string name = inst.Property.Name;
                    if (IsDerived(name)) continue;
                    int bb = IsComposition(name) ? BasisOf(name) : BlendBasis(inst.Property);
                    if (!members.All(m => m.Has(bb))) bb = 0;
                    bool idx = IndexNames.Contains(name);
                    double sw = 0, sv = 0;
                    for (int i = 0; i < members.Count; i++)
                    {
                        double w = F[bb][i] * members[i].Yield(bb, g.Lo[k], g.Hi[k]);
                        double v = Calc(members[i], cut, inst);
                        if (idx && v != FEMPTY) v = ConvertToIndex(v, name);
                        if (w <= 0 || v == FEMPTY) continue;
                        sw += w;
                        sv += w * v;
                    }
                    Write(micro, g.Rows[k], j, sw <= 0 ? FEMPTY : (idx ? ConvertFromIndex(sv / sw, name) : sv / sw));
                }
            }
            for (int bs = 0; bs < 3; bs++)
                for (int k = 0; k < n; k++)
                    Write(micro, g.Rows[k], Col(micro, YieldNames[bs]), double.IsNaN(g.Y[bs][k]) ? FEMPTY : g.Y[bs][k]);
            FillDerived(g);
            // The grid's first cut runs from absolute zero, so the blend boils from its lightest to its heaviest member.
            b.InitialBoilingPoint.ValueSI = assays.Min(m => Num(m.InitialBoilingPoint) == FEMPTY ? double.PositiveInfinity : m.InitialBoilingPoint.ValueSI);
            b.FinalBoilingPoint.ValueSI = assays.Max(m => Num(m.FinalBoilingPoint) == FEMPTY ? double.NegativeInfinity : m.FinalBoilingPoint.ValueSI);
            if (double.IsInfinity(b.InitialBoilingPoint.ValueSI) || double.IsInfinity(b.FinalBoilingPoint.ValueSI))
                ResetAssayIBPFBP(b);
            ReCut(b, b.Characterization);
            return 0;
        }

        private static double[] Norm(IEnumerable<double> x)
        {
            double s = x.Sum();
            return x.Select(v => s > 0 ? v / s : 0).ToArray();
        }

        /// <summary>
        /// Back-blend: heavy cuts spread uniformly over their range (volume turned to mass with their density),
        /// light-stream components placed at their boiling points; heavy-cut values are laid flat on the grid.
        /// </summary>
        public bool SolveBlend(IAfamAssay assay)
        {
            AfamAssay a = (AfamAssay)assay;
            Backblend bb = (Backblend)a.BackBlend;
            IAfamPropertiesForCutsTable heavy = bb.HeavyStreamRaw, light = bb.LightStreamRaw;
            var micro = (AfamPropertiesForCutsTable)a.MicroCuts;
            foreach (IAfamPropertiesForCutsTable src in new[] { heavy, light })
                foreach (IAfamPropertyInstance inst in src.Properties.PropertyInstances)
                    if (micro.Properties.IndexOf(inst) < 0 && !IsDerived(inst.Property.Name) && inst.Property.Name != "MassFlow")
                        CopyInstance(micro.Properties, inst);
            foreach (string yn in YieldNames)
                if (Col(micro, yn) < 0) micro.Properties.CreatePropertyInstance(yn);
            Grid g = GridOf(a);
            int n = g.Lo.Length;
            double[] wt = new double[n], vol = new double[n];
            var comp = new Dictionary<string, double[]>();
            int hv = Col(heavy, "CutYieldByVol"), hw = Col(heavy, "CutYieldByWt"), hd = Col(heavy, "StdLiquidDensity");
            var props = Enumerable.Range(0, micro.Properties.Length).ToDictionary(j => j, j => new double[2 * n]);
            for (int i = 0; i < heavy.Cuts.Length; i++)
            {
                double lo = Math.Max(TMIN, Bound(heavy.Cuts[i].LowerTemperature, false)), hi = Math.Min(TMAX, Bound(heavy.Cuts[i].UpperTemperature, true));
                double yv = hv < 0 ? FEMPTY : Num(heavy[i, hv]), yw = hw < 0 ? FEMPTY : Num(heavy[i, hw]), d = hd < 0 ? FEMPTY : Num(heavy[i, hd]);
                if (yw == FEMPTY && yv != FEMPTY) yw = d != FEMPTY && d > 0 ? yv * d / 1000 : yv;
                if (yv == FEMPTY) yv = yw;
                if (yw == FEMPTY || yw <= 0 || hi <= lo) continue;
                for (int k = 0; k < n; k++)
                {
                    double ov = Math.Max(0, Math.Min(hi, g.Hi[k]) - Math.Max(lo, g.Lo[k])) / (hi - lo);
                    if (ov <= 0) continue;
                    wt[k] += ov * yw;
                    vol[k] += ov * yv;
                    foreach (var p in props)
                    {
                        int jh = heavy.Properties.IndexOf(micro.Properties[p.Key]);
                        double v = jh < 0 ? FEMPTY : Num(heavy[i, jh]);
                        if (v == FEMPTY) continue;
                        p.Value[k] += ov * yw * v;
                        p.Value[n + k] += ov * yw;
                    }
                }
            }
            int lv = Col(light, "CutYieldByVol");
            for (int i = 0; lv >= 0 && i < light.Cuts.Length; i++)
            {
                double ys = Num(light[i, lv]);
                string basis = light.Cuts[i].LightBasis;
                string cname = basis == "mole" ? "MoleComposition" : (basis == "volume" ? "VolumeComposition" : "MassComposition");
                if (ys == FEMPTY || ys <= 0) continue;
                var shares = new List<KeyValuePair<IAfamPropertyInstance, double>>();
                foreach (IAfamPropertyInstance inst in light.Properties.PropertyInstancesForProperty(cname))
                {
                    double x = Num(light[i, light.Properties.IndexOf(inst)]);
                    if (x != FEMPTY && x > 0) shares.Add(new KeyValuePair<IAfamPropertyInstance, double>(inst, x));
                }
                double xs = shares.Sum(s => s.Value);
                foreach (var s in shares)
                {
                    IAfamComponent c = AfamComponentList.GetTable().FindComponent(s.Key.Parameter.StringValue);
                    double bp = c == null ? FEMPTY : Num(c.BoilingPoint);
                    if (bp == FEMPTY) continue;
                    int k = Math.Max(0, Array.FindLastIndex(g.Lo, lo => lo <= bp));
                    double m = ys * s.Value / xs;
                    wt[k] += m;
                    vol[k] += m;
                    // Keyed by the name as the columns give it, which is how the results are read below.
                    string key = s.Key.Parameter.StringValue;
                    if (!comp.ContainsKey(key)) comp[key] = new double[n];
                    comp[key][k] += m;
                }
            }
            double tw = wt.Sum(), tv = vol.Sum();
            if (tw <= 0)
                return false;
            g.Y[0] = wt.Select(v => 100 * v / tw).ToArray();
            g.Y[1] = vol.Select(v => 100 * v / tv).ToArray();
            foreach (var p in props)
            {
                IAfamPropertyInstance inst = micro.Properties[p.Key];
                string name = inst.Property.Name;
                if (IsDerived(name)) continue;
                for (int k = 0; k < n; k++)
                {
                    double v = p.Value[n + k] > 0 ? p.Value[k] / p.Value[n + k] : FEMPTY;
                    if (IsComposition(name) && inst.Parameter != null)
                        v = comp.ContainsKey(inst.Parameter.StringValue) && wt[k] > 0 ? 100 * comp[inst.Parameter.StringValue][k] / wt[k] : 0;
                    Write(micro, g.Rows[k], p.Key, v);
                }
            }
            g.Y[2] = Divide(g, Col(micro, "MolecularWeight"));
            for (int bs = 0; bs < 3; bs++)
                for (int k = 0; k < n; k++)
                    Write(micro, g.Rows[k], Col(micro, YieldNames[bs]), double.IsNaN(g.Y[bs][k]) ? FEMPTY : g.Y[bs][k]);
            FillDerived(g);
            ResetAssayIBPFBP(a);
            ReCut(a, bb.HeavyStreamTable);
            ReCut(a, bb.LightStreamTable);
            return true;
        }

        #endregion

        #region Molecular characterization on grid pseudo-components

        private static List<int> Pseudo(Grid g)
        {
            return Enumerable.Range(0, g.Lo.Length).Where(k => !double.IsNaN(g.Y[0][k]) && g.Y[0][k] > 0).ToList();
        }

        /// <summary>
        /// Mass fractions of the pseudo-components; the reactor results map each one to itself (there is no
        /// molecular-based library), on every basis the grid has.
        /// </summary>
        public void FindProfforAssay(IAfamAssay assay)
        {
            Grid g = GridOf(assay);
            List<int> pc = Pseudo(g);
            var mc = (AfamAssayMolecularCharacterization)((AfamAssay)assay).MolChar;
            mc.MassFrac = pc.Select(k => g.Y[0][k] / 100).ToArray();
            string[] names = pc.Select(k => g.Table.Cuts[g.Rows[k]].Name).ToArray();
            Func<int, double[]> frac = bs => g.Has(bs) ? pc.Select(k => g.Y[bs][k] / 100).ToArray() : null;
            mc.MBReactorResults = new MCToMBReactorData { NumberOfComponents = pc.Count, MBComponentName = names, SPCComponentName = names,
                MBMassFractionComposition = frac(0), MBVolumeFractionComposition = frac(1), MBMolFractionComposition = frac(2), MBMassFractionTotal = mc.MassFrac.Sum() };
        }

        /// <summary>
        /// Normalized mass distribution over the pseudo-components; the segment index has no meaning in the
        /// plain model (there are no molecular segments), so every index gives the same distribution.
        /// </summary>
        public Dictionary<int, double> PlotSegmentProbability(IAfamAssay assay, int index)
        {
            Grid g = GridOf(assay);
            List<int> pc = Pseudo(g);
            double s = pc.Sum(k => g.Y[0][k]);
            return pc.Select((k, i) => new { i, p = g.Y[0][k] / s }).ToDictionary(x => x.i, x => x.p);
        }

        public int GetMCTotalNumberComp(IAfamAssay assay)
        {
            return Pseudo(GridOf(assay)).Count;
        }

        public bool GetMCComp(IAfamAssay assay, IAfamAssayMCCompInfo compInfo, string baseType, double tLow, double tHigh, string tempUnit)
        {
            Grid g = GridOf(assay);
            var info = (AfamAssayMCCompInfo)compInfo;
            IAfamUnitValue unit = AfamUnitTable.GetTable().FindDimension("Temperature").FindValue(tempUnit);
            double lo = unit == null ? tLow : AfamPropertyValueIn(tLow, unit), hi = unit == null ? tHigh : AfamPropertyValueIn(tHigh, unit);
            int bs = BasisOf(baseType ?? "");
            if (!g.Has(bs)) bs = 0;
            List<int> pc = Pseudo(g);
            bool any = false;
            for (int i = 0; i < pc.Count && i < info.CompID.Length; i++)
            {
                int k = pc[i];
                double mid = (g.Lo[k] + g.Hi[k]) / 2;
                info.CompID[i] = g.Table.Cuts[g.Rows[k]].Name;
                info.MolFormula[i] = "";
                info.MolType[i] = 0;
                info.MassFrac[i] = mid >= lo && mid <= hi ? g.Y[bs][k] / 100 : 0;
                any |= info.MassFrac[i] > 0;
            }
            return any;
        }

        private static double AfamPropertyValueIn(double value, IAfamUnitValue unit)
        {
            var v = new AfamPropertyValue(AfamPropertyList.GetTable().Find("Temperature"));
            v.SetValueInUnits(value, unit);
            return v.ValueSI;
        }

        /// <summary>
        /// The user-selected classes are kept; true when the assay has pseudo-components to profile.
        /// </summary>
        public bool RefreshMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesUserSelected)
        {
            return Pseudo(GridOf(assay)).Count > 0;
        }

        /// <summary>
        /// Reports each pseudo-component as a found class with its mass fraction.
        /// </summary>
        public bool IDMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesFound)
        {
            Grid g = GridOf(assay);
            foreach (int k in Pseudo(g))
                advClassesFound[g.Table.Cuts[g.Rows[k]].Name] = (g.Y[0][k] / 100).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return advClassesFound.Count > 0;
        }

        /// <summary>
        /// There is no case regression utility in the plain model, so blends take the MC blend path.
        /// </summary>
        public bool UseMCCaseRegressionUtility()
        {
            return false;
        }

        public int Blend_CalculationMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend)
        {
            int r = Blend_Calculation(assays, fractions, isByWeight, options, blend);
            if (r == 0) FindProfforAssay((IAfamAssay)blend);
            return r;
        }

        public int RegressCaseParametersMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend)
        {
            return Blend_CalculationMC(assays, fractions, isByWeight, options, blend);
        }

        #endregion

        #region Refsys, overwrite, spiral, chevron

        /// <summary>
        /// Fills the refsys table (cuts already made by the caller) from grid g: yield/MW columns, every grid
        /// column and properties with a refsys name; every cell gets a number, FEMPTY when unknown.
        /// </summary>
        private void FillRefsys(AfamAssay a, Grid g)
        {
            var t = a.RefSYSPropertyTable;
            foreach (string nm in new[] { "CutYieldByMol", "MolecularWeight" })
                if (Col(t, nm) < 0) t.Properties.CreatePropertyInstance(nm);
            foreach (IAfamPropertyInstance inst in g.Table.Properties.PropertyInstances)
                if (t.Properties.IndexOf(inst) < 0 && !IsComposition(inst.Property.Name) && !IsDerived(inst.Property.Name))
                    CopyInstance(t.Properties, inst);
            foreach (IAfamProperty p in ((IAfamPropertyList)AfamPropertyList.GetTable()).Properties)
                if (!string.IsNullOrEmpty(((AfamProperty)p).RefsysName) && p.ParameterName == null && Col(t, p.Name) < 0)
                    t.Properties.CreatePropertyInstance(p.Name);
            if (!g.Has(2))
                a.AddError("Mole yields unknown (no molecular weight); refsys CutYieldByMol holds mass yields.");
            var ids = new Dictionary<int, IAfamPropertyInstance>();
            var names = new Dictionary<string, IAfamPropertyInstance>();
            for (int j = 0; j < t.Properties.Length; j++)
            {
                IAfamPropertyInstance inst = t.Properties[j];
                bool molAsWt = inst.Property.Name == "CutYieldByMol" && !g.Has(2);
                IAfamPropertyInstance q = molAsWt ? a.CreatePropertyInstance("CutYieldByWt") : inst;
                for (int i = 0; i < t.Cuts.Length; i++)
                    Write(t, i, j, Calc(g, t.Cuts[i], q));
                string rn = ((AfamProperty)inst.Property).RefsysName;
                string key = (string.IsNullOrEmpty(rn) ? inst.Property.Name : rn) + (inst.Parameter != null && inst.Parameter.VType == AfamValueType.Real ? "@" + inst.Parameter.ValueSI : "");
                ids[j] = inst;
                names[key] = inst;
            }
            a.RefsysPropIDs = ids;
            a.RefsysPropNames = names;
        }

        public void ReCutRefSYSTable(IAfamAssay assay)
        {
            FillRefsys((AfamAssay)assay, GridOf(assay));
        }

        public void RecutOverWrite(IAfamAssay assay, IAfamPropertiesForCutsTable source)
        {
            FillRefsys((AfamAssay)assay, GridOf(assay, source));
        }

        /// <summary>
        /// The dictionaries describe the columns in column order; the table cannot reach its assay, and the
        /// assay's dictionaries resolve instances by value, so the map rebuilt here is the column order check.
        /// </summary>
        public void PopulateRefsysIDs(IAfamPropertiesForCutsTable refsysTable)
        {
            for (int j = 0; j < refsysTable.Properties.Length; j++)
                for (int i = 0; i < refsysTable.Cuts.Length; i++)
                    if (refsysTable[i, j] == null) Write(refsysTable, i, j, FEMPTY);
        }

        /// <summary>
        /// Overwrite mode: the grid is the raw cuts; their input values are copied in, then the refsys table and
        /// the pure fractions are filled.
        /// </summary>
        public bool CharacterizeAssayOverWrite(IAfamAssay assay)
        {
            AfamAssay a = (AfamAssay)assay;
            var micro = (AfamPropertiesForCutsTable)a.MicroCuts;
            IAfamPropertiesForCutsTable src = a.OverWriteType == 2 && a.namedRawDataCuts.ContainsKey("InputByCSV") ? a.namedRawDataCuts["InputByCSV"] : a.MergedRawData;
            for (int i = 0; i < micro.Cuts.Length; i++)
            {
                int si = src.Cuts.IndexOf(micro.Cuts[i]);
                for (int j = 0; j < micro.Properties.Length; j++)
                {
                    int sj = src.Properties.IndexOf(micro.Properties[j]);
                    Write(micro, i, j, si < 0 || sj < 0 ? FEMPTY : Num(src[si, sj]));
                }
            }
            foreach (string yn in YieldNames)
                if (Col(micro, yn) < 0) micro.Properties.CreatePropertyInstance(yn);
            Grid g = GridOf(a);
            if (!g.Has(0))
            {
                a.AddError("No yield data to characterize.");
                return false;
            }
            for (int k = 0; k < g.Lo.Length; k++) if (double.IsNaN(g.Y[0][k])) g.Y[0][k] = 0;
            if (!g.Has(1)) g.Y[1] = Divide(g, Col(micro, "StdLiquidDensity"));
            if (!g.Has(2)) g.Y[2] = Divide(g, Col(micro, "MolecularWeight"));
            for (int bs = 1; bs < 3; bs++)
                for (int k = 0; k < g.Lo.Length; k++)
                    Write(micro, g.Rows[k], Col(micro, YieldNames[bs]), double.IsNaN(g.Y[bs][k]) ? FEMPTY : g.Y[bs][k]);
            ResetAssayIBPFBP(a);
            FillRefsys(a, g);
            FillPures(a, g);
            ReCut(a, a.Characterization);
            return true;
        }

        /// <summary>
        /// Whole-crude mole % of each refsys pure component, from the CSV fractions or else the grid.
        /// </summary>
        private void FillPures(AfamAssay a, Grid g)
        {
            var pures = new Dictionary<string, double>();
            var whole = a.CreateCut();
            foreach (IRefsysComponent rc in a.RefsysComponentList ?? new List<IRefsysComponent>())
            {
                if (rc.IsHypo) continue;
                double x;
                if (a.CSVMolFraction != null && a.CSVMolFraction.TryGetValue(rc.AfamName, out x))
                    x *= 100;
                else
                {
                    var ci = a.CreatePropertyInstance("MoleComposition");
                    ci.Parameter.StringValue = rc.AfamName;
                    x = Calc(g, whole, ci);
                }
                pures[rc.AfamName] = x == FEMPTY ? 0 : x;
            }
            a.PureRefsysCompProps = pures;
        }

        public bool RefitPropertyTableCSV(IAfamAssay assay, IAfamPropertiesForCutsTable pureRecutTable, IAfamPropertiesForCutsTable refsysTable, double totalPureMolePercent, bool useNBP)
        {
            if (pureRecutTable == null || pureRecutTable.Cuts.Length == 0)
                return false;
            AfamAssay a = (AfamAssay)assay;
            foreach (IAfamPropertyInstance inst in pureRecutTable.Properties.PropertyInstances)
                if (refsysTable.Properties.IndexOf(inst) < 0) CopyInstance(refsysTable.Properties, inst);
            int ym = Col(pureRecutTable, "CutYieldByMol");
            if (ym < 0) return false;
            double ibp = Num(a.InitialBoilingPoint), fbp = Num(a.FinalBoilingPoint);
            int nn = refsysTable.Cuts.Length;
            double[] lo = new double[nn], hi = new double[nn];
            for (int i = 0; i < nn; i++) { lo[i] = Bound(refsysTable.Cuts[i].LowerTemperature, false); hi[i] = Bound(refsysTable.Cuts[i].UpperTemperature, true); }
            var sums = new double[nn, refsysTable.Properties.Length * 2];
            for (int o = 0; o < pureRecutTable.Cuts.Length; o++)
            {
                IAfamCutDescription oc = pureRecutTable.Cuts[o];
                double y = Num(pureRecutTable[o, ym]);
                if (y == FEMPTY || y <= 0) continue;
                var share = new double[nn];
                double nbp;
                if (useNBP && a.CSVBoilingPoint != null && a.CSVBoilingPoint.TryGetValue(oc.Name, out nbp))
                    share[Math.Max(0, Array.FindLastIndex(lo, l => l <= nbp))] = 1;
                else
                {
                    // The old cut's material spreads uniformly over its own range (open ends taken at IBP/FBP).
                    double ol = Math.Max(ibp, Bound(oc.LowerTemperature, false)), oh = Math.Min(fbp, Bound(oc.UpperTemperature, true));
                    for (int i = 0; i < nn; i++)
                        share[i] = oh > ol ? Math.Max(0, Math.Min(oh, hi[i]) - Math.Max(ol, lo[i])) / (oh - ol) : 1.0 / nn;
                }
                for (int j = 0; j < refsysTable.Properties.Length; j++)
                {
                    IAfamPropertyInstance inst = refsysTable.Properties[j];
                    int oj = pureRecutTable.Properties.IndexOf(inst);
                    double v = oj < 0 ? FEMPTY : Num(pureRecutTable[o, oj]);
                    if (v == FEMPTY) continue;
                    for (int i = 0; i < nn; i++)
                    {
                        bool isYield = inst.Property.Name.StartsWith("CutYieldBy");
                        sums[i, 2 * j] += share[i] * (isYield ? v : y * v);
                        sums[i, 2 * j + 1] += share[i] * y;
                    }
                }
            }
            for (int i = 0; i < nn; i++)
                for (int j = 0; j < refsysTable.Properties.Length; j++)
                {
                    bool isYield = refsysTable.Properties[j].Property.Name.StartsWith("CutYieldBy");
                    Write(refsysTable, i, j, isYield ? sums[i, 2 * j] : (sums[i, 2 * j + 1] > 0 ? sums[i, 2 * j] / sums[i, 2 * j + 1] : FEMPTY));
                }
            return true;
        }

        /// <summary>
        /// Puts a dropped pure's mole % back into the hypo cut holding its boiling point, mole-blending the
        /// columns the component has values for.
        /// </summary>
        public void ReMergePureComponent(string componentName, double molePercent, IAfamPropertiesForCutsTable table)
        {
            IAfamComponent c = AfamComponentList.GetTable().FindComponent(componentName);
            int ym = Col(table, "CutYieldByMol");
            if (c == null || ym < 0 || table.Cuts.Length == 0) return;
            double bp = Num(c.BoilingPoint);
            int k = 0;
            for (int i = 0; i < table.Cuts.Length; i++)
                if (Bound(table.Cuts[i].LowerTemperature, false) <= bp) k = i;
            double y0 = Math.Max(0, Num(table[k, ym]));
            for (int j = 0; j < table.Properties.Length; j++)
            {
                if (j == ym) continue;
                double v0 = Num(table[k, j]), vc = Num(c.GetPropertyByName(table.Properties[j].Property.Name));
                if (vc == FEMPTY) continue;
                Write(table, k, j, v0 == FEMPTY ? vc : (y0 * v0 + molePercent * vc) / (y0 + molePercent));
            }
            Write(table, k, ym, y0 + molePercent);
        }

        public bool PopulateSpiralTables(IAfamAssay assay)
        {
            AfamAssay a = (AfamAssay)assay;
            var hypos = (a.RefsysComponentList ?? new List<IRefsysComponent>()).Where(rc => rc.IsHypo).ToList();
            if (!(a.RefsysFluidPkg is AfamAssayRefsys fp) || !fp.IsValid || hypos.Count == 0)
                return false;
            Grid g = GridOf(a);
            if (!g.Has(0))
                g = GridOf(a, a.MergedRawData);
            if (!g.Has(0))
                return false;
            a.RefSYSPropertyTable.Reset();
            foreach (IRefsysComponent rc in hypos)
            {
                var cut = a.RefSYSPropertyTable.Cuts.CreateCut();
                cut.Name = rc.RefsysName;
                cut.LowerTemperature.ValueSI = rc.IBP;
                cut.UpperTemperature.ValueSI = rc.FBP;
            }
            FillRefsys(a, g);
            FillPures(a, g);
            return true;
        }

        public void PrepareChevronForHideRawData(IAfamAssay assay)
        {
            CharacterizeAssay(assay);
        }

        public void ChevronSetPureComponents(IAfamAssay assay, IAfamPropertyInstance instance, IAfamComponent component, double value, bool byWt)
        {
            IAfamPropertiesForCutsTable ct = assay.ComponentData;
            IAfamCutDescription whole = ct.Cuts.Cuts.FirstOrDefault(cu => double.IsInfinity(Bound(cu.LowerTemperature, false)) && double.IsInfinity(Bound(cu.UpperTemperature, true)));
            if (whole == null)
            {
                whole = ct.Cuts.CreateCut();
                whole.Name = "Whole Crude";
                whole.LowerTemperature.ValueSI = -OPEN;
                whole.UpperTemperature.ValueSI = OPEN;
            }
            IAfamPropertyInstance inst = instance;
            if (inst == null || !IsComposition(inst.Property.Name) || inst.Parameter.StringValue != component.Name)
            {
                inst = assay.CreatePropertyInstance(byWt ? "MassComposition" : "VolumeComposition");
                inst.Parameter.StringValue = component.Name;
            }
            if (ct.Properties.IndexOf(inst) < 0)
                CopyInstance(ct.Properties, inst);
            Write(ct, ct.Cuts.IndexOf(whole), ct.Properties.IndexOf(inst), value);
        }

        #endregion

        #region PIMS, SCD

        /// <summary>
        /// Recuts the target, then adds each checked PIMS adjustment to its cell (the adjustment is taken as
        /// additive; formulas are not evaluated). An SCD product composition per grid cut, when given for a cut,
        /// replaces its temperature window with those inclusion fractions.
        /// </summary>
        public void PropertyAdjustment(IAfamAssay assay, IAfamPropertiesForCutsTable target, IAfamPIMSTables pimsTables, int pimsTableAssayIndex, Dictionary<string, double[]> scdProductComposition)
        {
            Grid g = GridOf(assay);
            for (int i = 0; i < target.Cuts.Length; i++)
            {
                double[] frac;
                bool scd = scdProductComposition != null && scdProductComposition.TryGetValue(target.Cuts[i].Name ?? "", out frac) && frac.Length == g.Lo.Length;
                for (int j = 0; j < target.Properties.Length; j++)
                    Write(target, i, j, scd ? ScdValue(g, scdProductComposition[target.Cuts[i].Name], target.Properties[j]) : Calc(g, target.Cuts[i], target.Properties[j]));
            }
            var cc = (AfamCutCrudes)pimsTables.PIMSTableAssays[pimsTableAssayIndex].CutCrudes;
            if (cc == null || cc.PropertyCutTableInfoDic == null) return;
            foreach (AfamCutCrudesPropertyInfo pi in cc.PropInfoList.OfType<AfamCutCrudesPropertyInfo>())
            {
                int j = pi.AssayManagerPropInstance == null ? -1 : target.Properties.IndexOf(pi.AssayManagerPropInstance);
                for (int i = 0; j >= 0 && i < target.Cuts.Length; i++)
                {
                    Dictionary<string, IAfamPropertyCutTableInfo> row;
                    IAfamPropertyCutTableInfo info;
                    if (!cc.PropertyCutTableInfoDic.TryGetValue(target.Cuts[i].Name ?? "", out row) || !row.TryGetValue(pi.PIMSPropertyCode, out info)) continue;
                    var ci = (AfamPropertyCutTableInfo)info;
                    double v = Num(target[i, j]);
                    if (ci.IsChecked && ci.AdjustmentValue.HasValue && v != FEMPTY)
                        Write(target, i, j, v + ci.AdjustmentValue.Value);
                }
            }
        }

        private double ScdValue(Grid g, double[] frac, IAfamPropertyInstance inst)
        {
            string name = inst.Property.Name;
            int bb = name.StartsWith("CutYieldBy") ? BasisOf(name) : BlendBasis(inst.Property);
            if (!g.Has(bb)) return FEMPTY;
            double sw = 0, sv = 0;
            for (int k = 0; k < g.Lo.Length; k++)
            {
                double w = frac[k] * g.Y[bb][k];
                if (name.StartsWith("CutYieldBy")) { sv += w; continue; }
                double v = Calc(g, g.Table.Cuts[g.Rows[k]], inst);
                if (w <= 0 || v == FEMPTY) continue;
                sw += w;
                sv += w * v;
            }
            return name.StartsWith("CutYieldBy") ? sv : (sw > 0 ? sv / sw : FEMPTY);
        }

        /// <summary>
        /// ECP of each cut = its end point (new FBP, else the upper bound of its input cut), bounded by its start
        /// and the next cut's end; with method != 0 the ECP is the midpoint of the cut's measured T95 and the next
        /// cut's T5 when both are in the input. SITOP/SIBOT take the current values when known.
        /// </summary>
        public bool GenerateSCDCalibInitialGuess(IAfamCase afamCase, IAfamCutCrudesSCDCalibTower tower, int method)
        {
            var t = (AFAMCutCrudesSCDCalibTower)tower;
            var conf = (AFAMCutCrudesSCDCalibTowerConfg)t.TowerConfiguration;
            Dictionary<string, double[]> guess = ((AFAMCutCrudesSCDCalibConfg)t.TowerCalibConfiguration).InitialGuess;
            IAfamPropertiesForCutsTable input = ((AFAMCutCrudesSCDCalibTowerInput)t.TowerInput).HeavyStreamInput;
            if (guess == null || input == null) return false;
            List<string> names = input.Cuts.Cuts.Select(c => c.Name).Where(guess.ContainsKey).ToList();
            double d;
            Func<Dictionary<string, double>, string, double> get = (dic, key) => dic != null && key != null && dic.TryGetValue(key, out d) && d != FEMPTY ? d : FEMPTY;
            Func<string, double, double> tdist = (cut, pct) =>
            {
                int i = input.Cuts.IndexOf(input.Cuts.Cuts.First(c => c.Name == cut));
                foreach (IAfamPropertyInstance p in input.Properties.PropertyInstancesForProperty("Distillation Mass @ X Pct"))
                    if (Num(p.Parameter) == pct) return Num(input[i, input.Properties.IndexOf(p)]);
                return FEMPTY;
            };
            bool any = false;
            for (int n = 0; n < names.Count; n++)
            {
                IAfamCutDescription cut = input.Cuts.Cuts.First(c => c.Name == names[n]);
                string next = n + 1 < names.Count ? names[n + 1] : null;
                double ecp = get(conf.CutNewFBP, names[n]);
                if (ecp == FEMPTY && !double.IsInfinity(Bound(cut.UpperTemperature, true))) ecp = Bound(cut.UpperTemperature, true);
                if (method != 0 && next != null && tdist(names[n], 95) != FEMPTY && tdist(next, 5) != FEMPTY)
                    ecp = (tdist(names[n], 95) + tdist(next, 5)) / 2;
                double[] arr = guess[names[n]];
                if (ecp != FEMPTY)
                {
                    double lo = get(conf.CutNewIBP, names[n]);
                    if (lo == FEMPTY && !double.IsInfinity(Bound(cut.LowerTemperature, false))) lo = Bound(cut.LowerTemperature, false);
                    double hi = next == null ? FEMPTY : get(conf.CutNewFBP, next);
                    arr[0] = ecp;
                    arr[1] = lo == FEMPTY ? ecp : Math.Min(lo, ecp);
                    arr[2] = hi == FEMPTY ? ecp : Math.Max(hi, ecp);
                    any = true;
                }
                double st = get(conf.CutCurrentSITop, names[n]), sb = get(conf.CutCurrentSIBottom, names[n]);
                if (st != FEMPTY) arr[3] = st;
                if (sb != FEMPTY) arr[6] = sb;
            }
            return any;
        }

        #endregion

        #region User-property mixing and pure-component adjustments

        /// <summary>
        /// Mixing rule 1: linear in the fractions. Empty values count as 0 when useEmpty, else are dropped and the
        /// rest renormalized; FEMPTY when nothing is left.
        /// </summary>
        public double BlendUserRuleA(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty)
        {
            double sw = 0, sv = 0;
            for (int i = 0; i < values.Length && i < fractions.Length; i++)
            {
                if (values[i] == FEMPTY && !useEmpty) continue;
                sw += fractions[i];
                sv += fractions[i] * (values[i] == FEMPTY ? 0 : values[i]);
            }
            return sw > 0 ? sv / sw : FEMPTY;
        }

        // Rules 2-5 have no equation in the tree; they mix linearly like rule 1 and leave F1..F5 unused.
        public double BlendUserRuleB(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty); }
        public double BlendUserRuleC(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty); }
        public double BlendUserRuleD(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty); }
        public double BlendUserRuleE(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty) { return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty); }

        /// <summary>
        /// Value of the non-pure part of a cut: (V - k P) / (1 - k), with k the pure fraction carrying a value (all
        /// pures when empties count as 0); FEMPTY outside the property's limits or when the cut is all pure.
        /// </summary>
        public double AdjustUserProperty(IAfamProperty property, double cutValue, double pureBlendValue, double knownPureFraction, double totalPureFraction)
        {
            if (cutValue == FEMPTY) return FEMPTY;
            double k = property.UseEmpty == 1 ? totalPureFraction : knownPureFraction;
            if (k <= 0 || pureBlendValue == FEMPTY) return cutValue;
            if (k >= 0.999) return FEMPTY;
            double h = (cutValue - k * pureBlendValue) / (1 - k);
            AfamProperty ap = property as AfamProperty;
            return ap != null && (h < ap.LowerLimit || h > ap.UpperLimit) ? FEMPTY : h;
        }

        /// <summary>
        /// Pure-component viscosity index at T (C): dynamic viscosity from the component's ViscA..ViscE by the
        /// DIPPR-101 form ln(mu) = A + B/T + C ln T + D T^E (T in K, mu in Pa s; an assumption, the tree does not
        /// name the form), inside [ViscTmin, ViscTmax], divided by the component's StdLiquidDensity to cSt.
        /// FEMPTY when any of it is unknown. Pure: no shared state.
        /// </summary>
        public double GetCompViscIdx(IAfamComponent component, double temperatureC)
        {
            double[] p = (component as AfamComponent)?.ViscParams();
            double rho = Num(component?.GetPropertyByName("StdLiquidDensity"));
            double tk = temperatureC + 273.15;
            if (p == null || rho == FEMPTY || rho <= 0 || tk <= 0 || tk < p[5] || tk > p[6])
                return FEMPTY;
            double mu = Math.Exp(p[0] + p[1] / tk + p[2] * Math.Log(tk) + p[3] * Math.Pow(tk, p[4]));
            return ConvertToIndex(mu / rho * 1e6, "KinematicViscosity");
        }

        #endregion
    }
}
