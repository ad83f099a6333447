using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.TorroRex.Infrastructure;

namespace BelneLia.TorroRex.AfamData
{
    internal static class AfamAspenPlusExport
    {
        /// <summary>
        /// Returned in place of a yield when the centroid temperature cannot be calculated.
        /// </summary>
        private const double FEMPTY = -32767.0;

        /// <summary>
        /// Sentinel boundaries beyond any real boiling temperature make the first and last cuts
        /// open-ended.
        /// </summary>
        private static double _IBP = -12345; //Boundary light cut
        private static double _FBP = 12345; //Boundary heavy cut
        private static int _numCuts = 20;  //Default Cut#



        //Compute the Property Table AssayToUserTemp for Aspen Plus
        public static IAfamPropertiesForCutsTable GetPropertyTable(IAfamAssay assay)
        {
            // No table is built unless the assay status is Ok; callers must handle a null result.
            if (assay.Description.Status != AfamAssayStatus.Ok)
            {
                return null;
            }

            var aspenPlusPropTable = assay.CreatePropertiesForCutsTable("A+");
            GenerateCutsForAspenPlus(assay, aspenPlusPropTable.Cuts);
            GeneratePropertiesForAspenPlus(aspenPlusPropTable.Properties);

            // Recut after the cuts and properties are added, so the table values match the new
            // definitions.
            assay.ReCut(aspenPlusPropTable);// the cutting table need to be regenerated after calculation.            
            return aspenPlusPropTable;
        }
        public static IAfamPropertiesForCutsTable GetDistillationTable(IAfamAssay assay)
        {
            var aspenPlusPropTable = assay.CreatePropertiesForCutsTable("Distillation");

            // One cut spanning the light and heavy boundaries, so the distillation points describe
            // the whole crude.
            var cut = aspenPlusPropTable.Cuts.CreateCut();
            cut.LowerTemperature.SetValueSI(_IBP, false);
            cut.UpperTemperature.SetValueSI(_FBP, false);

            
            foreach (double point in GetDistillationPoints())
            {
                var prop = aspenPlusPropTable.Properties.CreatePropertyInstance("Distillation Vol @ X Pct");

                prop.Parameter.SetValueSI(point, false);
                prop.Method = "TBP";

            }

            assay.ReCut(aspenPlusPropTable);
            return aspenPlusPropTable;
        }
        //Create Cuts for Aspen Plus
        private static bool GenerateCutsFromDistillation(IAfamAssay assay, IAfamCutSet cutSet)
        {
            var IBP = assay.InitialBoilingPoint.ValueSI;
            var FBP = assay.FinalBoilingPoint.ValueSI;

            var distTable = GetDistillationTable(assay);


            // First() throws on an empty cut list rather than returning null, so this null check
            // only covers a null element.
            var cut = distTable.Cuts.Cuts.First();

            if (cut == null)
            {
                return false;
            }

            // Each distillation value becomes an upper cut boundary, sorted ascending so each cut
            // starts where the previous one ended. The first cut starts at the open light
            // boundary. Points the engine could not calculate are left out.
            var cutPoints = distTable.ValuesForCut(cut)
                .Where(distResult => distResult.Value.VType == AfamValueType.Defined && distResult.Value.ValueSI != FEMPTY)
                .Select(distResult => distResult.Value.ValueSI)
                .OrderBy(x => x)
                .ToList();

            if (cutPoints.Count == 0)
            {
                return false;
            }

            var ibp = _IBP;
            foreach (var point in cutPoints)
            {
                var cut1 = cutSet.CreateCut();
                cut1.LowerTemperature.SetValueSI(ibp, false);
                cut1.UpperTemperature.SetValueSI(point, false);
                
                ibp = point;

            }

            return true;
        }
        //Create Cuts for Aspen Plus
        private static void GenerateCutsForAspenPlus(IAfamAssay assay, IAfamCutSet cutSet)
        {
            // The fixed rule-based cuts are used only when no distillation cuts can be built.
            if (!GenerateCutsFromDistillation(assay, cutSet))
            {
                GenerateCutsFromCutYield(assay, cutSet, _numCuts);
            }

        }

        //Generate the Cut based on Assay IBP and FBP
        private static void GenerateCutsFromCutYield(IAfamAssay assay, IAfamCutSet cutSet, int nPoints)
        {
            var assayIbp = assay.InitialBoilingPoint.ValueSI;
            var assayFbp = assay.FinalBoilingPoint.ValueSI;

            //Assumed IBP/FBP based on assay IBP and FBP
            double iBP = -273.15; //IBP
            if (assayIbp < 36)
            {
                iBP = 36;
            }
            else if (36 < assayIbp && assayIbp < 100)
            {
                // Rounds IBP up to the next 10, so 42.5 becomes 50. Values of exactly 36 or 100
                // match no branch and keep -273.15.
                iBP = Math.Ceiling(assayIbp / 10) * 10;
            }
            else if (100 < assayIbp && assayIbp < 1000)
            {
                iBP = Math.Ceiling(assayIbp / 100) * 100;
            }

            double fBP = 2000; //FBP
            if (assayFbp < 2000)
            {
                // Rounds FBP down to the next 100 below 2000, so 1680 becomes 1600. Exactly 2000
                // or 10000 keeps the default 2000.
                fBP = Math.Floor(assayFbp / 100) * 100;
            }
            else if(2000 < assayFbp && assayFbp < 10000)
            {
                fBP = Math.Floor(assayFbp / 1000) * 1000;
            }
            else if(assayFbp > 10000)
            {
                fBP = Math.Floor(assayFbp / 10000) * 10000;
            }

            // With nPoints at 3 or less, count is zero or negative: no interior cuts are made and
            // dStep can divide by zero.
            var count = nPoints - 3;
            var xfirst = 40.0;
            if (assayIbp > 36)
            {
                xfirst = iBP;
            }
            // Spacing of the interior cuts from xfirst to the rounded FBP over nPoints - 3
            // segments; the other three are the light cut and up to two heavy cuts. With xfirst
            // 40, fBP 640 and 20 points this is 600 / 17, about 35.3 per cut.
            var dStep = (fBP - xfirst) / count;
            var cutSeg = new List<Tuple<double, double>>();

            //Default Aspen Plus input for cuts if the distillation curve is not present in the assay 

            if (assayIbp < 36)
            {
                // First cut runs from the open light boundary to 40, so the interior cuts start at
                // 40 even when the assay IBP is lower.
                cutSeg.Add(new Tuple<double, double>(_IBP, 40));
                for (int n = 0; n < count; n++)
                {
                    var xstart = 40 + n * dStep;
                    var xend = 40 + (n + 1) * dStep;
                    cutSeg.Add(new Tuple<double, double>(xstart, xend));
                }

                // When the assay FBP lies more than 50 above the rounded fBP, an extra cut of
                // width 50 is split off before the open heavy cut. For assayFbp 1680 and fBP 1600,
                // this yields cuts 1600 to 1650 and 1650 to the heavy boundary.
                if (assayFbp - fBP > 50.0)
                {
                    cutSeg.Add(new Tuple<double, double>(fBP, fBP + 50));
                    cutSeg.Add(new Tuple<double, double>(fBP + 50, _FBP));
                }
                else
                {
                    cutSeg.Add(new Tuple<double, double>(fBP, _FBP));
                }
                
            }
            else
            {

                cutSeg.Add(new Tuple<double, double>(_IBP, iBP));
                for (int n = 0; n < count; n++)
                {
                    // This branch starts at iBP while dStep was computed from xfirst; the two are
                    // equal only when assayIbp > 36.
                    var xstart = iBP + n * dStep;
                    var xend = iBP + (n + 1) * dStep;
                    cutSeg.Add(new Tuple<double, double>(xstart, xend));
                }

                //create additional cut after FBP to absorb everything not distilled in assay
                if (assayFbp - fBP > 50.0)
                {
                    cutSeg.Add(new Tuple<double, double>(fBP, fBP + 50));
                    cutSeg.Add(new Tuple<double, double>(fBP + 50, _FBP));
                }
                else
                {
                    cutSeg.Add(new Tuple<double, double>(fBP, _FBP));
                }
            }

            var index = 1;
            foreach (var cut in cutSeg)
            {
                var cutOut = cutSet.CreateCut();
                cutOut.Name = "Cut " + index++;
                cutOut.LowerTemperature.SetValueSI(cut.Item1, false);
                cutOut.UpperTemperature.SetValueSI(cut.Item2, false);
            }
        }

        private static List<string> GetNoParamPropertyList()
        {
            return new List<string>()
            {
                "CutYieldByVol",
                "StdLiquidDensity",
                "AnilinePoint",
                "FlashPoint",
                "FreezePoint",
                "SulfurByWt",
                "BasicNitrogenByWt",
                "HydrogenByWt",
                "OxygenContent",
                //add Naphtha properties
                "ParaffinsByWt",
                "NaphthenesByWt",
                "OlefinsByWt",
                "AromByWt",
                "RONClear",
                "MONClear",


                "CarbonByWt",

                "PourPoint",


                //Additional Oil Properties
                "MercaptanSulfurByWt",
                "NitrogenByWt",
                "IronByWt",
                "NickelByWt",
                "VanadiumByWt",
                "SmokePt",
                "LuminometerNumber",
                "RVP",
                "CloudPoint",
                "ConradsonCarbonByWt",
                "AsphalteneByWt",
                "BromineNumber",           
                
                "CetaneNumber",
                //Metals
                "MetalByWt"
            };
        }

        //Evaluate the properties for Aspen Plus
        private static void GeneratePropertiesForAspenPlus(IAfamPropertyInstanceList propList)
        {
            //Create a set of the single value properties
            GenerateNonParameterProperties(propList);
            //Create a set of the property with more than 2 values. 
            GenerateParameterProperties(propList);


        }

        private static void GenerateNonParameterProperties(IAfamPropertyInstanceList propList)
        {
            foreach (var propertyName in GetNoParamPropertyList())
            {
                propList.CreatePropertyInstance(propertyName);
            }
        }

        private static List<double> GetDistillationPoints()
        {
            return new List<double>()
            {
                5,10,20,30,40,50,60,70,80,90,95,100
            };
        }

        private static void GenerateParameterProperties(IAfamPropertyInstanceList propList)
        {
            //"KinematicViscosity" - 5 Temp values
            var requiredTemps = new List<double>();
            requiredTemps.Add(20); //"20 C"
            requiredTemps.Add(40); //"40 C"
            requiredTemps.Add(50); //"50 C"             
            requiredTemps.Add(60); //"60 C"
            requiredTemps.Add(100); //"100 C"

            // One viscosity instance per temperature; the simulator reads each as a separate
            // property.
            foreach (var temp in requiredTemps)
            {
                propList.CreatePropertyInstance("KinematicViscosity").Parameter.SetValueSI(temp, false);
            }

            //"RefractIdx" - 1 Temp value, we include property with a default temp value 20*C
            propList.CreatePropertyInstance("RefractIdx").Parameter.SetValueSI(20 /*temp*/, false);
        }

        //implemented with performed bounds
        public static double GetCentroidPercent(IAfamAssay assay, IAfamCutDescription cut, bool byVol, IAfamCalculateAssay calculator)
        {
            var centroidTemp = assay.CreatePropertyInstance("CentroidBoilTemp");
            var centroidValue = centroidTemp.CreatePropertyValue();

            //"Centroid Boiling Temperature" can only be calculated by Distillation
            if (!calculator.CalculateProperty(assay, cut, centroidTemp, centroidValue))
            {
                return FEMPTY;
            }

            //Calculate the yield at the "Centroid Boiling Temperature" by Distillation
            var propertyName = byVol ? "Distillation Vol @ Temp" : "Distillation Mass @ Temp";
            var yieldProp = assay.CreatePropertyInstance(propertyName);
            yieldProp.Parameter.SetValueSI(centroidValue.ValueSI, /*convert unit*/false);
            yieldProp.Method = "TBP";

            // The full-range cut makes the yield a cumulative percent of the whole crude, not of
            // the cut.
            var fullCut = assay.CreateCut();
            fullCut.UpperTemperature.SetValueSI(_FBP, false);
            fullCut.LowerTemperature.SetValueSI(_IBP, false);

            var yieldValue = yieldProp.CreatePropertyValue();
            // The result is not checked, so a failed calculation returns whatever the value holds.
            calculator.CalculateProperty(assay, fullCut, yieldProp, yieldValue);

            return yieldValue.ValueSI;
        }
    }
}
