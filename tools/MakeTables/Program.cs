/*
 * Builds the library's built-in data files from plain text listings, or loads that built-in data
 * and prints a summary of it. Main picks a command from its arguments. "tables" runs the units,
 * properties and components writers in that order. Each one parses its listing into the library's
 * own objects and passes that object's Save method to a shared helper that creates the output
 * file. "libraries" creates empty library files through the library manager, and "check" loads the
 * tables and libraries through the case manager, then makes a cut on a new case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BelneLia.TorroRex.AfamData;
using BelneLia.TorroRex.Infrastructure;

namespace MakeTables
{
    /// <summary>
    /// Writes the library's built-in data files from the plain listings in data/, through the
    /// library's own Save methods:
    ///   MakeTables tables &lt;dataDir&gt; &lt;outDir&gt;     unitsTable.dat, propertyTable.dat, componentTable.dat
    ///   MakeTables libraries &lt;dataDir&gt; &lt;outDir&gt;  the .aal files named in libraries.txt (run after
    ///                                              the library has been rebuilt with the new tables)
    ///   MakeTables check                            loads the built-in data as the library does and prints it
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Every number in the listings is parsed with the invariant culture, so a decimal point is
        /// always '.' whatever the machine's regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns 0 after writing, 2 on bad usage, and the result of Check for "check". Parse
        /// errors and InvalidDataException are not caught, so they end the program.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "check")
                return Check();
            // Any argument count other than three, or an unknown command, prints the usage line.
            if (args.Length != 3 || (args[0] != "tables" && args[0] != "libraries"))
            {
                Console.Error.WriteLine("usage: MakeTables tables|libraries <dataDir> <outDir> | MakeTables check");
                return 2;
            }
            if (args[0] == "tables")
            {
                // For example, "tables data out" reads data/units.txt and writes
                // out/unitsTable.dat, and does the same for the other two tables.
                WriteUnits(Path.Combine(args[1], "units.txt"), Path.Combine(args[2], "unitsTable.dat"));
                WriteProperties(Path.Combine(args[1], "properties.txt"), Path.Combine(args[2], "propertyTable.dat"));
                WriteComponents(Path.Combine(args[1], "components.txt"), Path.Combine(args[2], "componentTable.dat"));
            }
            else
            {
                // File names in libraries.txt are taken relative to outDir.
                WriteLibraries(Path.Combine(args[1], "libraries.txt"), args[2]);
            }
            return 0;
        }

        /// <summary>Non-empty, non-comment lines of a listing.</summary>
        static IEnumerable<string> Lines(string path)
        {
            // Lines are trimmed before the '#' test, so indented comment lines are skipped too. A
            // '#' later in a line is kept as data.
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
        }

        /// <summary>
        /// Each line is a keyword and its text, split at the first space. "unit" lines add to the
        /// latest "dim", and "map" lines fill the latest "set", so each must follow one of those.
        /// </summary>
        static void WriteUnits(string listing, string output)
        {
            // The first table built becomes the shared one, which the property setters below use.
            AfamUnitTable table = AfamUnitTable.GetTable();
            AfamUnitDimension dim = null;
            AfamUnitSet set = null;
            foreach (string line in Lines(listing))
            {
                // A line with no space gives -1 here, and Substring then throws
                // ArgumentOutOfRangeException.
                int sp = line.IndexOf(' ');
                string key = line.Substring(0, sp);
                string rest = line.Substring(sp + 1).Trim();
                switch (key)
                {
                    case "dim":
                        dim = (AfamUnitDimension)table.CreateDimension(rest);
                        break;
                    case "unit":
                        // Columns are name, description, the two SI conversion factors and the
                        // conversion type. A line with fewer than five columns throws
                        // IndexOutOfRangeException.
                        string[] f = rest.Split('|');
                        AfamUnitValue v = (AfamUnitValue)dim.CreateValue(f[0]);
                        v.Description = f[1];
                        v.ToSIA = double.Parse(f[2], Inv);
                        v.ToSIB = double.Parse(f[3], Inv);
                        v.ConversionType = f[4];
                        break;
                    case "set":
                        // "set NAME BASE" passes the already created set BASE to CreateUnitSet. If
                        // BASE is not found, null is passed, as when there is only a name.
                        string[] s = rest.Split(' ');
                        set = (AfamUnitSet)table.CreateUnitSet(s[0], s.Length > 1 ? table.FindUnitSet(s[1]) : null);
                        break;
                    case "map":
                        // In "map A=B", B is passed as the first argument and A as the second. A
                        // false return stops the run.
                        string[] m = rest.Split('=');
                        if (!set.SetUnitValueForDimension(m[1], m[0]))
                            throw new InvalidDataException("unknown unit " + rest);
                        break;
                    default:
                        throw new InvalidDataException("bad line: " + line);
                }
            }
            Save(output, table.Save);
        }

        static void WriteProperties(string listing, string output)
        {
            // A list made for no case is a Local list: it saves every entry and mirrors nothing.
            AfamPropertyList list = new AfamPropertyList((IAfamCase)null);
            foreach (string line in Lines(listing))
            {
                // Columns: name, group, dimension, class, blending method, microcut flag,
                // guide-point flag, parameter type, parameter name, lower limit, upper limit, and
                // the key=value extras.
                string[] f = line.Split('|');
                if (f.Length != 12)
                    throw new InvalidDataException("expected 12 columns: " + line);
                AfamProperty p = (AfamProperty)list.CreatePropertyParallel(f[0]);
                p.GroupName = f[1];
                p.UnitDimensionName = f[2];
                // Units is null after setting the dimension name when that name matches no
                // dimension in the unit table.
                if (p.Units == null)
                    throw new InvalidDataException("unknown dimension " + f[2]);
                // The listing's "Summary" class is stored as OutputOnly. Any other text must match
                // an AfamPropertyClass member exactly, or Enum.Parse throws.
                p.PropertyClass = (AfamPropertyClass)Enum.Parse(typeof(AfamPropertyClass), f[3] == "Summary" ? "OutputOnly" : f[3]);
                // All three blending methods are added before column 4 picks one of them as the
                // property's BlendingMethod.
                foreach (string b in new[] { "MassBlend", "VolumeBlend", "MoleBlend" })
                    p.AddBlendingMethod(b);
                p.BlendingMethod = f[4];
                p.GenerateMicrocut = f[5] == "1";
                p.CanHaveGuidePoints = f[6] == "1";
                // Column 7 is given without its prefix, so "None" becomes AFAM_VALTYPE_None.
                p.ParameterType = (AfamValueType)Enum.Parse(typeof(AfamValueType), "AFAM_VALTYPE_" + f[7]);
                if (f[7] != "None")
                {
                    p.ParameterName = f[8];
                    // Find only sees properties from earlier lines. A parameter defined further
                    // down the listing leaves ParameterUnitDimensionName unset.
                    IAfamProperty pp = list.Find(f[8]);
                    if (pp != null)
                        p.ParameterUnitDimensionName = pp.UnitDimensionName;
                }
                // "-" in either limit column is stored as -32767.0.
                p.LowerLimit = f[9] == "-" ? -32767.0 : double.Parse(f[9], Inv);
                p.UpperLimit = f[10] == "-" ? -32767.0 : double.Parse(f[10], Inv);
                // These defaults are set before the extras are read, so Display, Gradient and
                // Format extras override them.
                p.RangeType = AfamPropertyRange.Whole;
                p.DisplayContext = AfamDisplayContext.All;
                p.Gradient = AfamGradientType.None;
                p.OutputFormat = "%6.2f";
                // Extras are separated by ';' and empty entries are dropped. Each one splits at
                // its first '=', so a value may itself contain '='. An entry without '=' makes
                // Substring throw.
                foreach (string kv in f[11].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = kv.IndexOf('=');
                    string k = kv.Substring(0, eq);
                    string v = kv.Substring(eq + 1);
                    switch (k)
                    {
                        case "Desc": p.Description = v; break;
                        case "Abbr": p.Abbreviation = v; break;
                        case "Format": p.OutputFormat = v; break;
                        case "Methods": foreach (string x in v.Split(',')) p.AddMethod(x); break;
                        case "Method": p.Method = v; break;
                        case "Estimations": foreach (string x in v.Split(',')) p.AddEstimationMethod(x); break;
                        case "Estimation": p.EstimationMethod = v; break;
                        case "Alias": foreach (string x in v.Split(',')) p.AddAlias(x); break;
                        case "Refsys": p.RefsysName = v; break;
                        case "Display": p.DisplayContext = (AfamDisplayContext)Enum.Parse(typeof(AfamDisplayContext), v); break;
                        case "Adjustable": p.Adjustable = v == "1"; break;
                        case "Gradient": p.Gradient = (AfamGradientType)Enum.Parse(typeof(AfamGradientType), v); break;
                        case "ParamDefault": p.ParameterDefaultValue = double.Parse(v, Inv); break;
                        default: throw new InvalidDataException("unknown key " + k + " in " + line);
                    }
                }
            }
            Save(output, list.Save);
        }

        static void WriteComponents(string listing, string output)
        {
            // The first listing row is the header. Its first cell is ignored, and the remaining
            // cells name the property columns. Every later row is a component name followed by its
            // values.
            List<string[]> rows = Lines(listing).Select(l => l.Split('|')).ToList();
            string[] header = rows[0];
            ComponentsTable table = new ComponentsTable();
            foreach (string column in header.Skip(1))
                table.AddProperty(column);
            foreach (string[] row in rows.Skip(1))
                table.AddComponent(row[0]);
            for (int i = 1; i < rows.Count; i++)
            {
                for (int j = 1; j < rows[i].Length; j++)
                {
                    // Empty cells are left unset. Cell rows[i][j] goes to table[i-1, j-1], so the
                    // first component's first value lands at [0, 0].
                    if (rows[i][j].Length > 0)
                        table[i - 1, j - 1] = rows[i][j];
                }
            }
            Save(output, table.Save);
        }

        /// <summary>
        /// Each "library &lt;file&gt;" line makes an empty library file through the library manager's
        /// own create path, which stores the header and case image of a new library.
        /// </summary>
        static void WriteLibraries(string listing, string outDir)
        {
            // The unit and property tables are requested from the case manager before the library
            // manager is built from it.
            AfamCaseManager manager = AfamCaseManager.GetCaseManager();
            manager.UnitTable(true);
            manager.PropertyTable(true);
            AfamAssayLibraryManager libMgr = new AfamAssayLibraryManager(manager);
            foreach (string line in Lines(listing))
            {
                // The line is split into at most two parts, so a file name containing spaces is
                // kept whole.
                string[] f = line.Split(new[] { ' ' }, 2);
                if (f[0] != "library")
                    throw new InvalidDataException("bad line: " + line);
                AfamAssayLibrary library = libMgr.CreateLibrary(Path.GetFullPath(Path.Combine(outDir, f[1].Trim())));
                // Each library is closed as soon as it is created, before the next line is read.
                library.Close();
            }
        }

        /// <summary>
        /// Loads the embedded tables and the built-in libraries through the case manager, and makes a
        /// cut on a new case (started as NewCase does after its licence check).
        /// </summary>
        static int Check()
        {
            AfamCaseManager manager = AfamCaseManager.GetCaseManager();
            IAfamUnitTable units = manager.UnitTable(true);
            IAfamUnitValue f = units.FindDimension("Temperature").FindValue("F");
            // Prints whether an SI set exists and what 212 F converts to in SI units.
            Console.WriteLine("units: SI set {0}, 212 F = {1} C", units.FindUnitSet("SI") != null, f.ConvertToSI(212.0));
            IAfamPropertyList props = manager.PropertyTable(true);
            IAfamProperty t = AfamPropertyList.GetTable().Find("Temperature");
            Console.WriteLine("properties: {0}, Temperature in {1}", props.Properties.Count(), t == null ? "(missing)" : t.UnitDimensionName);
            foreach (string name in new[] { "KinematicViscosity", "MassComposition", "Distillation Vol @ X Pct", "SulfurByWt" })
            {
                // The cast result is used unchecked, so a name that is missing from the table
                // throws NullReferenceException.
                AfamProperty p = (AfamProperty)AfamPropertyList.GetTable().Find(name);
                Console.WriteLine("  {0}: {1} {2}, {3}, microcut {4}, class {5}, parameter {6} {7} ({8}), method {9}, limits {10}..{11}",
                    p.Name, p.GroupName, p.UnitDimensionName, p.BlendingMethod, p.GenerateMicrocut, p.PropertyClass,
                    p.ParameterType, p.ParameterName, p.ParameterUnitDimensionName, p.Method, p.LowerLimit, p.UpperLimit);
            }
            AfamComponentList comps = (AfamComponentList)manager.ComponentTable();
            IAfamComponent h2s = comps.FindComponent("H2S");
            Console.WriteLine("components: {0}, H2S boils at {1} C", comps.ComponentNames.Count(), h2s.BoilingPoint.ValueSI);
            AfamAssayLibraryManager libMgr = (AfamAssayLibraryManager)manager.LibMgr();
            Console.WriteLine("libraries: {0} and {1} assays",
                ((AfamAssayLibrary)libMgr.BuiltInLibrary).AssayCount, ((AfamAssayLibrary)libMgr.BuiltInLibOGJ2013).AssayCount);

            AfamRandomFile rf = new AfamRandomFile();
            // A random file opened with a null path in Create mode backs the new case.
            rf.Open(null, FileMode.Create, FileAccess.ReadWrite);
            AfamCase c = new AfamCase(manager, rf);
            IAfamAssay assay = c.CreateAssay("Check");
            IAfamCutDescription cut = assay.MergedRawData.Cuts.CreateCut();
            IAfamProperty cutT = ((AfamPropertyValue)cut.LowerTemperature).Property;
            Console.WriteLine("cut: lower bound property {0}", cutT == null ? "(missing)" : cutT.Name);
            // The check passes only when Temperature was found and the cut's lower bound refers to
            // that same property object.
            return t != null && cutT == t ? 0 : 1;
        }

        /// <summary>
        /// Every Save is called with -1.0 as its second argument. FileMode.Create replaces any
        /// existing file, and the stream is disposed once Save returns.
        /// </summary>
        static void Save(string output, Action<Stream, double> save)
        {
            using (FileStream fs = new FileStream(output, FileMode.Create, FileAccess.Write))
            {
                save(fs, -1.0);
            }
        }
    }
}
