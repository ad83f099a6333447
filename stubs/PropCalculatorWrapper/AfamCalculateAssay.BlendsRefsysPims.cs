// Stand-in for the native calculation engine, blends, refsys and PIMS part (see AfamCalculateAssay.cs for the model): blends,
// back-blend, molecular characterization on grid pseudo-components, refsys tables, spiral/chevron entry points,
// PIMS adjustments, SCD initial guesses and user-property mixing rules, each computed plainly from its input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelneLia.TorroRex.AfamData;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.PropCalculatorWrapper
{
    public partial class AfamCalculateAssay
    {
        #region Blends

        /// <summary>
        /// Mixes the members' grid yields and values into the blend's grid by fraction. Returns 0 on success,
        /// 1 without members, 2 when a member is not characterized, 3 when the fractions add up to 0.
        /// </summary>
        public int Blend_Calculation(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend)
        {
            if (assays == null || assays.Count == 0 || fractions.Count != assays.Count)
            {
                return 1;
            }
            AfamAssay blendAssay = (AfamAssay)blend;
            List<Grid> members = assays.Select(member => GridOf(member)).ToList();
            if (members.Any(member => !member.HasYields(MassBasis)))
            {
                return 2;
            }
            double fractionSum = fractions.Sum();
            if (fractionSum <= 0)
            {
                return 3;
            }
            double[][] basisFractions = BasisFractions(blendAssay, members, fractions.Select(x => x / fractionSum).ToArray(), isByWeight);
            var micro = (AfamPropertiesForCutsTable)blendAssay.MicroCuts;
            foreach (Grid member in members)
            {
                foreach (IAfamPropertyInstance instance in member.Table.Properties.PropertyInstances)
                {
                    if (micro.Properties.IndexOf(instance) < 0 && !IsDerived(instance.Property.Name))
                    {
                        CopyInstance(micro.Properties, instance);
                    }
                }
            }
            AddYieldColumns(micro);
            Grid grid = GridOf(blendAssay);
            for (int k = 0; k < grid.Count; k++)
            {
                for (int basis = 0; basis < 3; basis++)
                {
                    grid.Yields[basis][k] = members.All(member => member.HasYields(basis))
                        ? members.Select((m, i) => basisFractions[basis][i] * m.Yield(basis, grid.Lower[k], grid.Upper[k])).Sum()
                        : double.NaN;
                }
                IAfamCutDescription cut = grid.Table.Cuts[grid.Rows[k]];
                for (int j = 0; j < micro.Properties.Length; j++)
                {
                    IAfamPropertyInstance instance = micro.Properties[j];
                    if (!IsDerived(instance.Property.Name))
                    {
                        WriteCell(micro, grid.Rows[k], j, MixedValue(members, basisFractions, grid, k, cut, instance));
                    }
                }
            }
            WriteYields(grid, MassBasis);
            FillDerived(grid);
            // The grid's first cut runs from absolute zero, so the blend boils from its lightest to its heaviest member.
            blendAssay.InitialBoilingPoint.ValueSI = assays.Min(
                member => NumberOf(member.InitialBoilingPoint) == FEMPTY ? double.PositiveInfinity : member.InitialBoilingPoint.ValueSI);
            blendAssay.FinalBoilingPoint.ValueSI = assays.Max(
                member => NumberOf(member.FinalBoilingPoint) == FEMPTY ? double.NegativeInfinity : member.FinalBoilingPoint.ValueSI);
            if (double.IsInfinity(blendAssay.InitialBoilingPoint.ValueSI) || double.IsInfinity(blendAssay.FinalBoilingPoint.ValueSI))
            {
                ResetAssayIBPFBP(blendAssay);
            }
            ReCut(blendAssay, blendAssay.Characterization);
            return 0;
        }

        /// <summary>
        /// The members' fractions on each basis (mass, volume, mole) from the normalized given ones, converted with
        /// the members' bulk density and molecular weight; without densities volume and mass fractions are equal.
        /// </summary>
        private double[][] BasisFractions(AfamAssay blendAssay, List<Grid> members, double[] given, bool isByWeight)
        {
            IAfamCutDescription whole = blendAssay.CreateCut();
            double[] densities = members
                .Select(member => Calculate(member, whole, blendAssay.CreatePropertyInstance("StdLiquidDensity")))
                .ToArray();
            double[] molecularWeights = members
                .Select(member => Calculate(member, whole, blendAssay.CreatePropertyInstance("MolecularWeight")))
                .ToArray();
            var basisFractions = new double[3][];
            bool hasDensities = densities.All(density => density != FEMPTY && density > 0);
            if (!hasDensities)
            {
                blendAssay.AddError("Member densities unknown; volume and mass fractions taken as equal.");
            }
            basisFractions[isByWeight ? MassBasis : VolumeBasis] = given;
            basisFractions[isByWeight ? VolumeBasis : MassBasis] = Normalize(given.Select(
                (x, i) => hasDensities ? (isByWeight ? x / densities[i] : x * densities[i]) : x));
            basisFractions[MoleBasis] = molecularWeights.All(weight => weight != FEMPTY && weight > 0)
                ? Normalize(basisFractions[MassBasis].Select((x, i) => x / molecularWeights[i]))
                : basisFractions[MassBasis];
            return basisFractions;
        }

        /// <summary>
        /// A property of blend grid cut k mixed from the members' values, weighted by their yields there on the
        /// property's blending basis (viscosity as its index).
        /// </summary>
        private double MixedValue(List<Grid> members, double[][] basisFractions, Grid grid, int k, IAfamCutDescription cut,
            IAfamPropertyInstance instance)
        {
            string name = instance.Property.Name;
            int basis = IsComposition(name) ? BasisOf(name) : BlendBasis(instance.Property);
            if (!members.All(member => member.HasYields(basis)))
            {
                basis = MassBasis;
            }
            bool isIndexed = _indexedPropertyNames.Contains(name);
            double weightSum = 0;
            double valueSum = 0;
            for (int i = 0; i < members.Count; i++)
            {
                double weight = basisFractions[basis][i] * members[i].Yield(basis, grid.Lower[k], grid.Upper[k]);
                double value = Calculate(members[i], cut, instance);
                if (isIndexed && value != FEMPTY)
                {
                    value = ConvertToIndex(value, name);
                }
                if (weight <= 0 || value == FEMPTY)
                {
                    continue;
                }
                weightSum += weight;
                valueSum += weight * value;
            }
            if (weightSum <= 0)
            {
                return FEMPTY;
            }
            return isIndexed ? ConvertFromIndex(valueSum / weightSum, name) : valueSum / weightSum;
        }

        /// <summary>
        /// The values scaled to add up to 1 (all 0 when they add up to 0 or less).
        /// </summary>
        private static double[] Normalize(IEnumerable<double> values)
        {
            double sum = values.Sum();
            return values.Select(v => sum > 0 ? v / sum : 0).ToArray();
        }

        /// <summary>
        /// Back-blend: heavy cuts spread uniformly over their range (volume turned to mass with their density),
        /// light-stream components placed at their boiling points; heavy-cut values are laid flat on the grid.
        /// </summary>
        public bool SolveBlend(IAfamAssay assay)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            Backblend backBlend = (Backblend)afamAssay.BackBlend;
            IAfamPropertiesForCutsTable heavy = backBlend.HeavyStreamRaw;
            IAfamPropertiesForCutsTable light = backBlend.LightStreamRaw;
            var micro = (AfamPropertiesForCutsTable)afamAssay.MicroCuts;
            foreach (IAfamPropertiesForCutsTable source in new[] { heavy, light })
            {
                foreach (IAfamPropertyInstance instance in source.Properties.PropertyInstances)
                {
                    string name = instance.Property.Name;
                    if (micro.Properties.IndexOf(instance) < 0 && !IsDerived(name) && name != "MassFlow")
                    {
                        CopyInstance(micro.Properties, instance);
                    }
                }
            }
            AddYieldColumns(micro);
            Grid grid = GridOf(afamAssay);
            var massYields = new double[grid.Count];
            var volumeYields = new double[grid.Count];
            var compositions = new Dictionary<string, double[]>();
            var valueSums = new double[micro.Properties.Length][];
            var weightSums = new double[micro.Properties.Length][];
            for (int j = 0; j < micro.Properties.Length; j++)
            {
                valueSums[j] = new double[grid.Count];
                weightSums[j] = new double[grid.Count];
            }
            SpreadHeavyStream(heavy, grid, massYields, volumeYields, valueSums, weightSums);
            PlaceLightStream(light, grid, massYields, volumeYields, compositions);
            double massTotal = massYields.Sum();
            double volumeTotal = volumeYields.Sum();
            if (massTotal <= 0)
            {
                return false;
            }
            grid.Yields[MassBasis] = massYields.Select(v => 100 * v / massTotal).ToArray();
            grid.Yields[VolumeBasis] = volumeYields.Select(v => 100 * v / volumeTotal).ToArray();
            for (int j = 0; j < micro.Properties.Length; j++)
            {
                IAfamPropertyInstance instance = micro.Properties[j];
                string name = instance.Property.Name;
                if (IsDerived(name))
                {
                    continue;
                }
                for (int k = 0; k < grid.Count; k++)
                {
                    double value = weightSums[j][k] > 0 ? valueSums[j][k] / weightSums[j][k] : FEMPTY;
                    if (IsComposition(name) && instance.Parameter != null)
                    {
                        string component = instance.Parameter.StringValue;
                        value = compositions.ContainsKey(component) && massYields[k] > 0
                            ? 100 * compositions[component][k] / massYields[k]
                            : 0;
                    }
                    WriteCell(micro, grid.Rows[k], j, value);
                }
            }
            grid.Yields[MoleBasis] = YieldsOverColumn(grid, ColumnOf(micro, "MolecularWeight"));
            WriteYields(grid, MassBasis);
            FillDerived(grid);
            ResetAssayIBPFBP(afamAssay);
            ReCut(afamAssay, backBlend.HeavyStreamTable);
            ReCut(afamAssay, backBlend.LightStreamTable);
            return true;
        }

        /// <summary>
        /// Spreads each heavy cut's yields uniformly over its range on the grid, and sums its values weighted by
        /// mass per grid column (valueSums / weightSums, indexed like the grid table's columns).
        /// </summary>
        private static void SpreadHeavyStream(IAfamPropertiesForCutsTable heavy, Grid grid, double[] massYields, double[] volumeYields,
            double[][] valueSums, double[][] weightSums)
        {
            int volumeColumn = ColumnOf(heavy, "CutYieldByVol");
            int massColumn = ColumnOf(heavy, "CutYieldByWt");
            int densityColumn = ColumnOf(heavy, "StdLiquidDensity");
            for (int i = 0; i < heavy.Cuts.Length; i++)
            {
                double lower = Math.Max(LowestTemperature, BoundOf(heavy.Cuts[i].LowerTemperature, false));
                double upper = Math.Min(HighestTemperature, BoundOf(heavy.Cuts[i].UpperTemperature, true));
                double volumeYield = volumeColumn < 0 ? FEMPTY : NumberOf(heavy[i, volumeColumn]);
                double massYield = massColumn < 0 ? FEMPTY : NumberOf(heavy[i, massColumn]);
                double density = densityColumn < 0 ? FEMPTY : NumberOf(heavy[i, densityColumn]);
                if (massYield == FEMPTY && volumeYield != FEMPTY)
                {
                    massYield = density != FEMPTY && density > 0 ? volumeYield * density / 1000 : volumeYield;
                }
                if (volumeYield == FEMPTY)
                {
                    volumeYield = massYield;
                }
                if (massYield == FEMPTY || massYield <= 0 || upper <= lower)
                {
                    continue;
                }
                for (int k = 0; k < grid.Count; k++)
                {
                    double share = Math.Max(0, Math.Min(upper, grid.Upper[k]) - Math.Max(lower, grid.Lower[k])) / (upper - lower);
                    if (share <= 0)
                    {
                        continue;
                    }
                    massYields[k] += share * massYield;
                    volumeYields[k] += share * volumeYield;
                    for (int j = 0; j < valueSums.Length; j++)
                    {
                        int heavyColumn = heavy.Properties.IndexOf(grid.Table.Properties[j]);
                        double value = heavyColumn < 0 ? FEMPTY : NumberOf(heavy[i, heavyColumn]);
                        if (value == FEMPTY)
                        {
                            continue;
                        }
                        valueSums[j][k] += share * massYield * value;
                        weightSums[j][k] += share * massYield;
                    }
                }
            }
        }

        /// <summary>
        /// Places each light-stream cut's components at their boiling points, sharing its volume yield by their
        /// compositions; compositions gets the mass placed per component and grid cut.
        /// </summary>
        private static void PlaceLightStream(IAfamPropertiesForCutsTable light, Grid grid, double[] massYields, double[] volumeYields,
            Dictionary<string, double[]> compositions)
        {
            int volumeColumn = ColumnOf(light, "CutYieldByVol");
            for (int i = 0; volumeColumn >= 0 && i < light.Cuts.Length; i++)
            {
                double streamYield = NumberOf(light[i, volumeColumn]);
                string basis = light.Cuts[i].LightBasis;
                string compositionName = basis == "mole"
                    ? "MoleComposition"
                    : (basis == "volume" ? "VolumeComposition" : "MassComposition");
                if (streamYield == FEMPTY || streamYield <= 0)
                {
                    continue;
                }
                var shares = new List<KeyValuePair<IAfamPropertyInstance, double>>();
                foreach (IAfamPropertyInstance instance in light.Properties.PropertyInstancesForProperty(compositionName))
                {
                    double share = NumberOf(light[i, light.Properties.IndexOf(instance)]);
                    if (share != FEMPTY && share > 0)
                    {
                        shares.Add(new KeyValuePair<IAfamPropertyInstance, double>(instance, share));
                    }
                }
                double shareSum = shares.Sum(share => share.Value);
                foreach (KeyValuePair<IAfamPropertyInstance, double> share in shares)
                {
                    IAfamComponent component = AfamComponentList.GetTable().FindComponent(share.Key.Parameter.StringValue);
                    double boilingPoint = component == null ? FEMPTY : NumberOf(component.BoilingPoint);
                    if (boilingPoint == FEMPTY)
                    {
                        continue;
                    }
                    int k = grid.CutHolding(boilingPoint);
                    double mass = streamYield * share.Value / shareSum;
                    massYields[k] += mass;
                    volumeYields[k] += mass;
                    // Keyed by the name as the columns give it, which is how the results are read back.
                    string key = share.Key.Parameter.StringValue;
                    if (!compositions.ContainsKey(key))
                    {
                        compositions[key] = new double[grid.Count];
                    }
                    compositions[key][k] += mass;
                }
            }
        }

        #endregion

        #region Molecular characterization on grid pseudo-components

        /// <summary>
        /// The grid cuts with a mass yield: the pseudo-components.
        /// </summary>
        private static List<int> PseudoComponents(Grid grid)
        {
            return Enumerable.Range(0, grid.Count)
                .Where(k => !double.IsNaN(grid.Yields[MassBasis][k]) && grid.Yields[MassBasis][k] > 0)
                .ToList();
        }

        /// <summary>
        /// Fractions of the pseudo-components on a basis, null when the grid has no yields on it.
        /// </summary>
        private static double[] PseudoFractions(Grid grid, List<int> pseudoComponents, int basis)
        {
            if (!grid.HasYields(basis))
            {
                return null;
            }
            return pseudoComponents.Select(k => grid.Yields[basis][k] / 100).ToArray();
        }

        /// <summary>
        /// Mass fractions of the pseudo-components; the reactor results map each one to itself (there is no
        /// molecular-based library), on every basis the grid has.
        /// </summary>
        public void FindProfforAssay(IAfamAssay assay)
        {
            Grid grid = GridOf(assay);
            List<int> pseudoComponents = PseudoComponents(grid);
            var molecular = (AfamAssayMolecularCharacterization)((AfamAssay)assay).MolChar;
            molecular.MassFrac = pseudoComponents.Select(k => grid.Yields[MassBasis][k] / 100).ToArray();
            string[] names = pseudoComponents.Select(k => grid.Table.Cuts[grid.Rows[k]].Name).ToArray();
            molecular.MBReactorResults = new MCToMBReactorData
            {
                NumberOfComponents = pseudoComponents.Count,
                MBComponentName = names,
                SPCComponentName = names,
                MBMassFractionComposition = PseudoFractions(grid, pseudoComponents, MassBasis),
                MBVolumeFractionComposition = PseudoFractions(grid, pseudoComponents, VolumeBasis),
                MBMolFractionComposition = PseudoFractions(grid, pseudoComponents, MoleBasis),
                MBMassFractionTotal = molecular.MassFrac.Sum()
            };
        }

        /// <summary>
        /// Normalized mass distribution over the pseudo-components; the segment index has no meaning in the
        /// plain model (there are no molecular segments), so every index gives the same distribution.
        /// </summary>
        public Dictionary<int, double> PlotSegmentProbability(IAfamAssay assay, int index)
        {
            Grid grid = GridOf(assay);
            List<int> pseudoComponents = PseudoComponents(grid);
            double sum = pseudoComponents.Sum(k => grid.Yields[MassBasis][k]);
            var probabilities = new Dictionary<int, double>();
            for (int i = 0; i < pseudoComponents.Count; i++)
            {
                probabilities[i] = grid.Yields[MassBasis][pseudoComponents[i]] / sum;
            }
            return probabilities;
        }

        public int GetMCTotalNumberComp(IAfamAssay assay)
        {
            return PseudoComponents(GridOf(assay)).Count;
        }

        /// <summary>
        /// Fills the pseudo-components' names and fractions on the basis; those whose mid temperature lies outside
        /// tLow..tHigh get 0. True when any fraction is above 0.
        /// </summary>
        public bool GetMCComp(IAfamAssay assay, IAfamAssayMCCompInfo compInfo, string baseType, double tLow, double tHigh, string tempUnit)
        {
            Grid grid = GridOf(assay);
            var info = (AfamAssayMCCompInfo)compInfo;
            IAfamUnitValue unit = AfamUnitTable.GetTable().FindDimension("Temperature").FindValue(tempUnit);
            double lower = unit == null ? tLow : TemperatureInSI(tLow, unit);
            double upper = unit == null ? tHigh : TemperatureInSI(tHigh, unit);
            int basis = BasisOf(baseType ?? "");
            if (!grid.HasYields(basis))
            {
                basis = MassBasis;
            }
            List<int> pseudoComponents = PseudoComponents(grid);
            bool any = false;
            for (int i = 0; i < pseudoComponents.Count && i < info.CompID.Length; i++)
            {
                int k = pseudoComponents[i];
                double middle = (grid.Lower[k] + grid.Upper[k]) / 2;
                info.CompID[i] = grid.Table.Cuts[grid.Rows[k]].Name;
                info.MolFormula[i] = "";
                info.MolType[i] = 0;
                info.MassFrac[i] = middle >= lower && middle <= upper ? grid.Yields[basis][k] / 100 : 0;
                any |= info.MassFrac[i] > 0;
            }
            return any;
        }

        /// <summary>
        /// A temperature given in a unit, in SI.
        /// </summary>
        private static double TemperatureInSI(double value, IAfamUnitValue unit)
        {
            var temperature = new AfamPropertyValue(AfamPropertyList.GetTable().Find("Temperature"));
            temperature.SetValueInUnits(value, unit);
            return temperature.ValueSI;
        }

        /// <summary>
        /// The user-selected classes are kept; true when the assay has pseudo-components to profile.
        /// </summary>
        public bool RefreshMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesUserSelected)
        {
            return PseudoComponents(GridOf(assay)).Count > 0;
        }

        /// <summary>
        /// Reports each pseudo-component as a found class with its mass fraction.
        /// </summary>
        public bool IDMCSegmentProfile(IAfamAssay assay, Dictionary<string, string> advClassesFound)
        {
            Grid grid = GridOf(assay);
            foreach (int k in PseudoComponents(grid))
            {
                string fraction = (grid.Yields[MassBasis][k] / 100).ToString("R", CultureInfo.InvariantCulture);
                advClassesFound[grid.Table.Cuts[grid.Rows[k]].Name] = fraction;
            }
            return advClassesFound.Count > 0;
        }

        /// <summary>
        /// There is no case regression utility in the plain model, so blends take the MC blend path.
        /// </summary>
        public bool UseMCCaseRegressionUtility()
        {
            return false;
        }

        /// <summary>
        /// The plain blend, then the blend's pseudo-components.
        /// </summary>
        public int Blend_CalculationMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options, IAfamBlend blend)
        {
            int result = Blend_Calculation(assays, fractions, isByWeight, options, blend);
            if (result == 0)
            {
                FindProfforAssay((IAfamAssay)blend);
            }
            return result;
        }

        public int RegressCaseParametersMC(List<IAfamAssay> assays, List<double> fractions, bool isByWeight, string options,
            IAfamBlend blend)
        {
            return Blend_CalculationMC(assays, fractions, isByWeight, options, blend);
        }

        #endregion

        #region Refsys, overwrite, spiral, chevron

        /// <summary>
        /// Fills the refsys table (cuts already made by the caller) from the grid: yield/MW columns, every grid
        /// column and properties with a refsys name; every cell gets a number, FEMPTY when unknown.
        /// </summary>
        private void FillRefsys(AfamAssay assay, Grid grid)
        {
            IAfamPropertiesForCutsTable table = assay.RefSYSPropertyTable;
            foreach (string name in new[] { "CutYieldByMol", "MolecularWeight" })
            {
                if (ColumnOf(table, name) < 0)
                {
                    table.Properties.CreatePropertyInstance(name);
                }
            }
            foreach (IAfamPropertyInstance instance in grid.Table.Properties.PropertyInstances)
            {
                string name = instance.Property.Name;
                if (table.Properties.IndexOf(instance) < 0 && !IsComposition(name) && !IsDerived(name))
                {
                    CopyInstance(table.Properties, instance);
                }
            }
            foreach (IAfamProperty property in AfamPropertyList.GetTable().Properties)
            {
                bool hasRefsysName = !string.IsNullOrEmpty(((AfamProperty)property).RefsysName);
                if (hasRefsysName && property.ParameterName == null && ColumnOf(table, property.Name) < 0)
                {
                    table.Properties.CreatePropertyInstance(property.Name);
                }
            }
            if (!grid.HasYields(MoleBasis))
            {
                assay.AddError("Mole yields unknown (no molecular weight); refsys CutYieldByMol holds mass yields.");
            }
            var ids = new Dictionary<int, IAfamPropertyInstance>();
            var names = new Dictionary<string, IAfamPropertyInstance>();
            for (int j = 0; j < table.Properties.Length; j++)
            {
                IAfamPropertyInstance instance = table.Properties[j];
                bool moleAsMass = instance.Property.Name == "CutYieldByMol" && !grid.HasYields(MoleBasis);
                IAfamPropertyInstance calculated = moleAsMass ? assay.CreatePropertyInstance("CutYieldByWt") : instance;
                for (int i = 0; i < table.Cuts.Length; i++)
                {
                    WriteCell(table, i, j, Calculate(grid, table.Cuts[i], calculated));
                }
                string refsysName = ((AfamProperty)instance.Property).RefsysName;
                bool hasNumber = instance.Parameter != null && instance.Parameter.VType == AfamValueType.Real;
                string key = (string.IsNullOrEmpty(refsysName) ? instance.Property.Name : refsysName)
                    + (hasNumber ? "@" + instance.Parameter.ValueSI : "");
                ids[j] = instance;
                names[key] = instance;
            }
            assay.RefsysPropIDs = ids;
            assay.RefsysPropNames = names;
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
        /// Fills the empty cells of a refsys table with FEMPTY. The table cannot reach its assay, whose ID and name
        /// dictionaries resolve the columns by value, so they need no rebuilding here.
        /// </summary>
        public void PopulateRefsysIDs(IAfamPropertiesForCutsTable refsysTable)
        {
            for (int j = 0; j < refsysTable.Properties.Length; j++)
            {
                for (int i = 0; i < refsysTable.Cuts.Length; i++)
                {
                    if (refsysTable[i, j] == null)
                    {
                        WriteCell(refsysTable, i, j, FEMPTY);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrite mode: the grid is the raw cuts; their input values are copied in, then the refsys table and
        /// the pure fractions are filled.
        /// </summary>
        public bool CharacterizeAssayOverWrite(IAfamAssay assay)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            var micro = (AfamPropertiesForCutsTable)afamAssay.MicroCuts;
            IAfamPropertiesForCutsTable source = afamAssay.OverWriteType == 2 && afamAssay.namedRawDataCuts.ContainsKey("InputByCSV")
                ? afamAssay.namedRawDataCuts["InputByCSV"]
                : afamAssay.MergedRawData;
            for (int i = 0; i < micro.Cuts.Length; i++)
            {
                int sourceRow = source.Cuts.IndexOf(micro.Cuts[i]);
                for (int j = 0; j < micro.Properties.Length; j++)
                {
                    int sourceColumn = source.Properties.IndexOf(micro.Properties[j]);
                    WriteCell(micro, i, j, sourceRow < 0 || sourceColumn < 0 ? FEMPTY : NumberOf(source[sourceRow, sourceColumn]));
                }
            }
            AddYieldColumns(micro);
            Grid grid = GridOf(afamAssay);
            if (!grid.HasYields(MassBasis))
            {
                afamAssay.AddError("No yield data to characterize.");
                return false;
            }
            for (int k = 0; k < grid.Count; k++)
            {
                if (double.IsNaN(grid.Yields[MassBasis][k]))
                {
                    grid.Yields[MassBasis][k] = 0;
                }
            }
            if (!grid.HasYields(VolumeBasis))
            {
                grid.Yields[VolumeBasis] = YieldsOverColumn(grid, ColumnOf(micro, "StdLiquidDensity"));
            }
            if (!grid.HasYields(MoleBasis))
            {
                grid.Yields[MoleBasis] = YieldsOverColumn(grid, ColumnOf(micro, "MolecularWeight"));
            }
            WriteYields(grid, VolumeBasis);
            ResetAssayIBPFBP(afamAssay);
            FillRefsys(afamAssay, grid);
            FillPures(afamAssay, grid);
            ReCut(afamAssay, afamAssay.Characterization);
            return true;
        }

        /// <summary>
        /// Whole-crude mole % of each refsys pure component, from the CSV fractions or else the grid.
        /// </summary>
        private void FillPures(AfamAssay assay, Grid grid)
        {
            var pures = new Dictionary<string, double>();
            IAfamCutDescription whole = assay.CreateCut();
            foreach (IRefsysComponent component in assay.RefsysComponentList ?? new List<IRefsysComponent>())
            {
                if (component.IsHypo)
                {
                    continue;
                }
                double percent;
                if (assay.CSVMolFraction != null && assay.CSVMolFraction.TryGetValue(component.AfamName, out percent))
                {
                    percent *= 100;
                }
                else
                {
                    IAfamPropertyInstance composition = assay.CreatePropertyInstance("MoleComposition");
                    composition.Parameter.StringValue = component.AfamName;
                    percent = Calculate(grid, whole, composition);
                }
                pures[component.AfamName] = percent == FEMPTY ? 0 : percent;
            }
            assay.PureRefsysCompProps = pures;
        }

        /// <summary>
        /// Spreads each cut of the pure recut table over the refsys cuts (at its boiling point from the CSV when
        /// useNBP, else uniformly over its range) and mixes the values mole-weighted; yields add up.
        /// </summary>
        public bool RefitPropertyTableCSV(IAfamAssay assay, IAfamPropertiesForCutsTable pureRecutTable,
            IAfamPropertiesForCutsTable refsysTable, double totalPureMolePercent, bool useNBP)
        {
            if (pureRecutTable == null || pureRecutTable.Cuts.Length == 0)
            {
                return false;
            }
            AfamAssay afamAssay = (AfamAssay)assay;
            foreach (IAfamPropertyInstance instance in pureRecutTable.Properties.PropertyInstances)
            {
                if (refsysTable.Properties.IndexOf(instance) < 0)
                {
                    CopyInstance(refsysTable.Properties, instance);
                }
            }
            int yieldColumn = ColumnOf(pureRecutTable, "CutYieldByMol");
            if (yieldColumn < 0)
            {
                return false;
            }
            double initialBoilingPoint = NumberOf(afamAssay.InitialBoilingPoint);
            double finalBoilingPoint = NumberOf(afamAssay.FinalBoilingPoint);
            Dictionary<string, double> csvBoilingPoints = useNBP ? afamAssay.CSVBoilingPoint : null;
            int count = refsysTable.Cuts.Length;
            int columns = refsysTable.Properties.Length;
            var lowerBounds = new double[count];
            var upperBounds = new double[count];
            for (int i = 0; i < count; i++)
            {
                lowerBounds[i] = BoundOf(refsysTable.Cuts[i].LowerTemperature, false);
                upperBounds[i] = BoundOf(refsysTable.Cuts[i].UpperTemperature, true);
            }
            var valueSums = new double[count, columns];
            var yieldSums = new double[count, columns];
            for (int row = 0; row < pureRecutTable.Cuts.Length; row++)
            {
                double yield = NumberOf(pureRecutTable[row, yieldColumn]);
                if (yield == FEMPTY || yield <= 0)
                {
                    continue;
                }
                IAfamCutDescription oldCut = pureRecutTable.Cuts[row];
                double boilingPoint;
                double[] shares;
                if (csvBoilingPoints != null && csvBoilingPoints.TryGetValue(oldCut.Name, out boilingPoint))
                {
                    shares = new double[count];
                    shares[LastStartingAtOrBelow(lowerBounds, boilingPoint)] = 1;
                }
                else
                {
                    // The old cut's material spreads uniformly over its own range (open ends taken at IBP/FBP).
                    double lower = Math.Max(initialBoilingPoint, BoundOf(oldCut.LowerTemperature, false));
                    double upper = Math.Min(finalBoilingPoint, BoundOf(oldCut.UpperTemperature, true));
                    shares = UniformShares(lower, upper, lowerBounds, upperBounds);
                }
                for (int j = 0; j < columns; j++)
                {
                    IAfamPropertyInstance instance = refsysTable.Properties[j];
                    int column = pureRecutTable.Properties.IndexOf(instance);
                    double value = column < 0 ? FEMPTY : NumberOf(pureRecutTable[row, column]);
                    if (value == FEMPTY)
                    {
                        continue;
                    }
                    bool isYield = instance.Property.Name.StartsWith("CutYieldBy");
                    for (int i = 0; i < count; i++)
                    {
                        valueSums[i, j] += shares[i] * (isYield ? value : yield * value);
                        yieldSums[i, j] += shares[i] * yield;
                    }
                }
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    bool isYield = refsysTable.Properties[j].Property.Name.StartsWith("CutYieldBy");
                    double mixed = yieldSums[i, j] > 0 ? valueSums[i, j] / yieldSums[i, j] : FEMPTY;
                    WriteCell(refsysTable, i, j, isYield ? valueSums[i, j] : mixed);
                }
            }
            return true;
        }

        /// <summary>
        /// Shares of material spread uniformly from lower to upper in each of the cuts; equal shares when the range
        /// is empty.
        /// </summary>
        private static double[] UniformShares(double lower, double upper, double[] lowerBounds, double[] upperBounds)
        {
            int count = lowerBounds.Length;
            var shares = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (upper > lower)
                {
                    shares[i] = Math.Max(0, Math.Min(upper, upperBounds[i]) - Math.Max(lower, lowerBounds[i])) / (upper - lower);
                }
                else
                {
                    shares[i] = 1.0 / count;
                }
            }
            return shares;
        }

        /// <summary>
        /// Puts a dropped pure's mole % back into the hypo cut holding its boiling point, mole-blending the
        /// columns the component has values for.
        /// </summary>
        public void ReMergePureComponent(string componentName, double molePercent, IAfamPropertiesForCutsTable table)
        {
            IAfamComponent component = AfamComponentList.GetTable().FindComponent(componentName);
            int yieldColumn = ColumnOf(table, "CutYieldByMol");
            if (component == null || yieldColumn < 0 || table.Cuts.Length == 0)
            {
                return;
            }
            double boilingPoint = NumberOf(component.BoilingPoint);
            int row = 0;
            for (int i = 0; i < table.Cuts.Length; i++)
            {
                if (BoundOf(table.Cuts[i].LowerTemperature, false) <= boilingPoint)
                {
                    row = i;
                }
            }
            double yield = Math.Max(0, NumberOf(table[row, yieldColumn]));
            for (int j = 0; j < table.Properties.Length; j++)
            {
                if (j == yieldColumn)
                {
                    continue;
                }
                double value = NumberOf(table[row, j]);
                double componentValue = NumberOf(component.GetPropertyByName(table.Properties[j].Property.Name));
                if (componentValue == FEMPTY)
                {
                    continue;
                }
                double merged = value == FEMPTY ? componentValue : (yield * value + molePercent * componentValue) / (yield + molePercent);
                WriteCell(table, row, j, merged);
            }
            WriteCell(table, row, yieldColumn, yield + molePercent);
        }

        /// <summary>
        /// One refsys cut per hypo of the valid fluid package, filled from the grid (or the raw cuts when the
        /// grid has no yields), with the pure fractions.
        /// </summary>
        public bool PopulateSpiralTables(IAfamAssay assay)
        {
            AfamAssay afamAssay = (AfamAssay)assay;
            List<IRefsysComponent> hypos = (afamAssay.RefsysComponentList ?? new List<IRefsysComponent>())
                .Where(component => component.IsHypo)
                .ToList();
            if (!(afamAssay.RefsysFluidPkg is AfamAssayRefsys package) || !package.IsValid || hypos.Count == 0)
            {
                return false;
            }
            Grid grid = GridOf(afamAssay);
            if (!grid.HasYields(MassBasis))
            {
                grid = GridOf(afamAssay, afamAssay.MergedRawData);
            }
            if (!grid.HasYields(MassBasis))
            {
                return false;
            }
            afamAssay.RefSYSPropertyTable.Reset();
            foreach (IRefsysComponent hypo in hypos)
            {
                IAfamCutDescription cut = afamAssay.RefSYSPropertyTable.Cuts.CreateCut();
                cut.Name = hypo.RefsysName;
                cut.LowerTemperature.ValueSI = hypo.IBP;
                cut.UpperTemperature.ValueSI = hypo.FBP;
            }
            FillRefsys(afamAssay, grid);
            FillPures(afamAssay, grid);
            return true;
        }

        public void PrepareChevronForHideRawData(IAfamAssay assay)
        {
            CharacterizeAssay(assay);
        }

        /// <summary>
        /// Sets a component's whole-crude composition in ComponentData, adding the whole-crude cut and the
        /// component's column when missing.
        /// </summary>
        public void ChevronSetPureComponents(IAfamAssay assay, IAfamPropertyInstance instance, IAfamComponent component, double value,
            bool byWt)
        {
            IAfamPropertiesForCutsTable components = assay.ComponentData;
            IAfamCutDescription whole = components.Cuts.Cuts.FirstOrDefault(cut => IsWholeCrude(cut));
            if (whole == null)
            {
                whole = components.Cuts.CreateCut();
                whole.Name = "Whole Crude";
                whole.LowerTemperature.ValueSI = -OpenBound;
                whole.UpperTemperature.ValueSI = OpenBound;
            }
            IAfamPropertyInstance composition = instance;
            if (composition == null || !IsComposition(composition.Property.Name) || composition.Parameter.StringValue != component.Name)
            {
                composition = assay.CreatePropertyInstance(byWt ? "MassComposition" : "VolumeComposition");
                composition.Parameter.StringValue = component.Name;
            }
            if (components.Properties.IndexOf(composition) < 0)
            {
                CopyInstance(components.Properties, composition);
            }
            WriteCell(components, components.Cuts.IndexOf(whole), components.Properties.IndexOf(composition), value);
        }

        #endregion

        #region PIMS, SCD

        /// <summary>
        /// Recuts the target, then adds each checked PIMS adjustment to its cell (the adjustment is taken as
        /// additive; formulas are not evaluated). An SCD product composition per grid cut, when given for a cut,
        /// replaces its temperature window with those inclusion fractions.
        /// </summary>
        public void PropertyAdjustment(IAfamAssay assay, IAfamPropertiesForCutsTable target, IAfamPIMSTables pimsTables,
            int pimsTableAssayIndex, Dictionary<string, double[]> scdProductComposition)
        {
            Grid grid = GridOf(assay);
            for (int i = 0; i < target.Cuts.Length; i++)
            {
                double[] inclusion;
                bool hasScd = scdProductComposition != null && scdProductComposition.TryGetValue(target.Cuts[i].Name ?? "", out inclusion)
                    && inclusion.Length == grid.Count;
                for (int j = 0; j < target.Properties.Length; j++)
                {
                    double value = hasScd
                        ? ScdValue(grid, scdProductComposition[target.Cuts[i].Name], target.Properties[j])
                        : Calculate(grid, target.Cuts[i], target.Properties[j]);
                    WriteCell(target, i, j, value);
                }
            }
            var cutCrudes = (AfamCutCrudes)pimsTables.PIMSTableAssays[pimsTableAssayIndex].CutCrudes;
            if (cutCrudes == null || cutCrudes.PropertyCutTableInfoDic == null)
            {
                return;
            }
            foreach (AfamCutCrudesPropertyInfo propertyInfo in cutCrudes.PropInfoList.OfType<AfamCutCrudesPropertyInfo>())
            {
                AddAdjustments(target, cutCrudes, propertyInfo);
            }
        }

        /// <summary>
        /// Adds the checked adjustments of one PIMS property to the target's cells.
        /// </summary>
        private static void AddAdjustments(IAfamPropertiesForCutsTable target, AfamCutCrudes cutCrudes,
            AfamCutCrudesPropertyInfo propertyInfo)
        {
            IAfamPropertyInstance instance = propertyInfo.AssayManagerPropInstance;
            int column = instance == null ? -1 : target.Properties.IndexOf(instance);
            for (int i = 0; column >= 0 && i < target.Cuts.Length; i++)
            {
                Dictionary<string, IAfamPropertyCutTableInfo> row;
                IAfamPropertyCutTableInfo info;
                if (!cutCrudes.PropertyCutTableInfoDic.TryGetValue(target.Cuts[i].Name ?? "", out row)
                    || !row.TryGetValue(propertyInfo.PIMSPropertyCode, out info))
                {
                    continue;
                }
                var cutInfo = (AfamPropertyCutTableInfo)info;
                double value = NumberOf(target[i, column]);
                if (cutInfo.IsChecked && cutInfo.AdjustmentValue.HasValue && value != FEMPTY)
                {
                    WriteCell(target, i, column, value + cutInfo.AdjustmentValue.Value);
                }
            }
        }

        /// <summary>
        /// A property of the product whose grid cuts are included by the given fractions: yields add up, other
        /// values are averaged on the blending basis.
        /// </summary>
        private double ScdValue(Grid grid, double[] inclusion, IAfamPropertyInstance instance)
        {
            string name = instance.Property.Name;
            bool isYield = name.StartsWith("CutYieldBy");
            int basis = isYield ? BasisOf(name) : BlendBasis(instance.Property);
            if (!grid.HasYields(basis))
            {
                return FEMPTY;
            }
            double weightSum = 0;
            double valueSum = 0;
            for (int k = 0; k < grid.Count; k++)
            {
                double weight = inclusion[k] * grid.Yields[basis][k];
                if (isYield)
                {
                    valueSum += weight;
                    continue;
                }
                double value = Calculate(grid, grid.Table.Cuts[grid.Rows[k]], instance);
                if (weight <= 0 || value == FEMPTY)
                {
                    continue;
                }
                weightSum += weight;
                valueSum += weight * value;
            }
            if (isYield)
            {
                return valueSum;
            }
            return weightSum > 0 ? valueSum / weightSum : FEMPTY;
        }

        /// <summary>
        /// ECP of each cut = its end point (new FBP, else the upper bound of its input cut), bounded by its start
        /// and the next cut's end; with method != 0 the ECP is the midpoint of the cut's measured T95 and the next
        /// cut's T5 when both are in the input. SITOP/SIBOT take the current values when known.
        /// </summary>
        public bool GenerateSCDCalibInitialGuess(IAfamCase afamCase, IAfamCutCrudesSCDCalibTower tower, int method)
        {
            var calibrationTower = (AFAMCutCrudesSCDCalibTower)tower;
            var configuration = (AFAMCutCrudesSCDCalibTowerConfg)calibrationTower.TowerConfiguration;
            Dictionary<string, double[]> guess = ((AFAMCutCrudesSCDCalibConfg)calibrationTower.TowerCalibConfiguration).InitialGuess;
            IAfamPropertiesForCutsTable input = calibrationTower.TowerInput.HeavyStreamInput;
            if (guess == null || input == null)
            {
                return false;
            }
            List<string> names = input.Cuts.Cuts.Select(cut => cut.Name).Where(guess.ContainsKey).ToList();
            bool any = false;
            for (int i = 0; i < names.Count; i++)
            {
                IAfamCutDescription cut = input.Cuts.Cuts.First(other => other.Name == names[i]);
                string next = i + 1 < names.Count ? names[i + 1] : null;
                double endPoint = GuessValue(configuration.CutNewFBP, names[i]);
                if (endPoint == FEMPTY && !double.IsInfinity(BoundOf(cut.UpperTemperature, true)))
                {
                    endPoint = BoundOf(cut.UpperTemperature, true);
                }
                if (method != 0 && next != null)
                {
                    double t95 = InputDistillation(input, names[i], 95);
                    double nextT5 = InputDistillation(input, next, 5);
                    if (t95 != FEMPTY && nextT5 != FEMPTY)
                    {
                        endPoint = (t95 + nextT5) / 2;
                    }
                }
                double[] values = guess[names[i]];
                if (endPoint != FEMPTY)
                {
                    double lower = GuessValue(configuration.CutNewIBP, names[i]);
                    if (lower == FEMPTY && !double.IsInfinity(BoundOf(cut.LowerTemperature, false)))
                    {
                        lower = BoundOf(cut.LowerTemperature, false);
                    }
                    double upper = next == null ? FEMPTY : GuessValue(configuration.CutNewFBP, next);
                    values[0] = endPoint;
                    values[1] = lower == FEMPTY ? endPoint : Math.Min(lower, endPoint);
                    values[2] = upper == FEMPTY ? endPoint : Math.Max(upper, endPoint);
                    any = true;
                }
                double top = GuessValue(configuration.CutCurrentSITop, names[i]);
                double bottom = GuessValue(configuration.CutCurrentSIBottom, names[i]);
                if (top != FEMPTY)
                {
                    values[3] = top;
                }
                if (bottom != FEMPTY)
                {
                    values[6] = bottom;
                }
            }
            return any;
        }

        /// <summary>
        /// A cut's value in one of the tower configuration's dictionaries, FEMPTY when missing.
        /// </summary>
        private static double GuessValue(Dictionary<string, double> values, string cutName)
        {
            double value;
            if (values != null && cutName != null && values.TryGetValue(cutName, out value) && value != FEMPTY)
            {
                return value;
            }
            return FEMPTY;
        }

        /// <summary>
        /// The input's mass distillation temperature of a cut at a percent, FEMPTY when not given.
        /// </summary>
        private static double InputDistillation(IAfamPropertiesForCutsTable input, string cutName, double percent)
        {
            int row = input.Cuts.IndexOf(input.Cuts.Cuts.First(cut => cut.Name == cutName));
            foreach (IAfamPropertyInstance instance in input.Properties.PropertyInstancesForProperty("Distillation Mass @ X Pct"))
            {
                if (NumberOf(instance.Parameter) == percent)
                {
                    return NumberOf(input[row, input.Properties.IndexOf(instance)]);
                }
            }
            return FEMPTY;
        }

        #endregion

        #region User-property mixing and pure-component adjustments

        /// <summary>
        /// Mixing rule 1: linear in the fractions. Empty values count as 0 when useEmpty, else are dropped and the
        /// rest renormalized; FEMPTY when nothing is left.
        /// </summary>
        public double BlendUserRuleA(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty)
        {
            double fractionSum = 0;
            double valueSum = 0;
            for (int i = 0; i < values.Length && i < fractions.Length; i++)
            {
                if (values[i] == FEMPTY && !useEmpty)
                {
                    continue;
                }
                fractionSum += fractions[i];
                valueSum += fractions[i] * (values[i] == FEMPTY ? 0 : values[i]);
            }
            return fractionSum > 0 ? valueSum / fractionSum : FEMPTY;
        }

        /// <summary>
        /// Rules 2-5 have no equation in the tree; they mix linearly like rule 1 and leave F1..F5 unused.
        /// </summary>
        public double BlendUserRuleB(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty)
        {
            return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty);
        }

        public double BlendUserRuleC(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty)
        {
            return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty);
        }

        public double BlendUserRuleD(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty)
        {
            return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty);
        }

        public double BlendUserRuleE(double[] values, double[] fractions, int reserved, List<double> mixingParams, bool useEmpty)
        {
            return BlendUserRuleA(values, fractions, reserved, mixingParams, useEmpty);
        }

        /// <summary>
        /// Value of the non-pure part of a cut: (V - k P) / (1 - k), with k the pure fraction carrying a value (all
        /// pures when empties count as 0); FEMPTY outside the property's limits or when the cut is all pure.
        /// </summary>
        public double AdjustUserProperty(IAfamProperty property, double cutValue, double pureBlendValue, double knownPureFraction,
            double totalPureFraction)
        {
            if (cutValue == FEMPTY)
            {
                return FEMPTY;
            }
            double pureFraction = property.UseEmpty == 1 ? totalPureFraction : knownPureFraction;
            if (pureFraction <= 0 || pureBlendValue == FEMPTY)
            {
                return cutValue;
            }
            if (pureFraction >= 0.999)
            {
                return FEMPTY;
            }
            double rest = (cutValue - pureFraction * pureBlendValue) / (1 - pureFraction);
            AfamProperty afamProperty = property as AfamProperty;
            return afamProperty != null && (rest < afamProperty.LowerLimit || rest > afamProperty.UpperLimit) ? FEMPTY : rest;
        }

        /// <summary>
        /// Pure-component viscosity index at T (C): dynamic viscosity from the component's ViscA..ViscE by the
        /// DIPPR-101 form ln(mu) = A + B/T + C ln T + D T^E (T in K, mu in Pa s; an assumption, the tree does not
        /// name the form), inside [ViscTmin, ViscTmax], divided by the component's StdLiquidDensity to cSt.
        /// FEMPTY when any of it is unknown. Pure: no shared state.
        /// </summary>
        public double GetCompViscIdx(IAfamComponent component, double temperatureC)
        {
            double[] parameters = (component as AfamComponent)?.ViscParams();
            double density = NumberOf(component?.GetPropertyByName("StdLiquidDensity"));
            double kelvin = temperatureC + 273.15;
            if (parameters == null || density == FEMPTY || density <= 0 || kelvin <= 0 || kelvin < parameters[5] || kelvin > parameters[6])
            {
                return FEMPTY;
            }
            double dynamic = Math.Exp(parameters[0] + parameters[1] / kelvin + parameters[2] * Math.Log(kelvin)
                + parameters[3] * Math.Pow(kelvin, parameters[4]));
            return ConvertToIndex(dynamic / density * 1e6, "KinematicViscosity");
        }

        #endregion
    }
}
