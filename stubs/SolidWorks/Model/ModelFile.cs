/*
 * Stand-in model files: the plain-text files the SolidWorks stand-in opens in place of real parts,
 * assemblies and drawings. The kind comes from the extension (.sldprt, .sldasm, .slddrw, any case).
 * One item a line; blank lines and lines whose first non-blank character is # are skipped:
 *   pref <swUserPreferenceIntegerValue_e member or number> <integer>
 *   mass <kg> <m3> <m2>
 *   prop <name> = <value>
 *   dim <name> <value> [angular] [precision <n>] [component <component name>]
 *   entity <id> <swSelFACES|swSelEDGES|swSelVERTICES> [<Measure property>=<number> ...]
 *   component <name> <path, relative to this file's folder>          (assemblies only)
 * A line that breaks these rules stops the load with "<file>:<line>: <what is wrong>".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Model
{
    internal sealed class ModelFile
    {
        public string Path;
        public swDocumentTypes_e Type;
        public readonly Dictionary<int, int> Prefs = new Dictionary<int, int>();
        /// <summary>Mass (kg), volume (m3) and surface area (m2); null without a mass line.</summary>
        public double[] Mass;
        public readonly List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();
        public readonly List<DimLine> Dims = new List<DimLine>();
        public readonly List<EntityLine> Entities = new List<EntityLine>();
        public readonly List<ComponentLine> Components = new List<ComponentLine>();

        internal sealed class DimLine
        {
            public string Name;
            public double Value;
            public bool Angular;
            public int Precision = -2;
            public string Component;
        }

        internal sealed class EntityLine
        {
            public string Id;
            public swSelectType_e Type;
            public readonly Dictionary<string, double> Values = new Dictionary<string, double>();
        }

        internal sealed class ComponentLine
        {
            public string Name;
            public string Path;
        }

        /// <summary>The document kind named by a file's extension; swDocNONE for any other file.</summary>
        public static swDocumentTypes_e TypeOf(string path)
        {
            switch ((System.IO.Path.GetExtension(path ?? "") ?? "").ToLowerInvariant())
            {
                case ".sldprt": return swDocumentTypes_e.swDocPART;
                case ".sldasm": return swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": return swDocumentTypes_e.swDocDRAWING;
                default: return swDocumentTypes_e.swDocNONE;
            }
        }

        public static ModelFile Load(string fullPath)
        {
            var file = new ModelFile { Path = fullPath, Type = TypeOf(fullPath) };
            if (file.Type == swDocumentTypes_e.swDocNONE)
                throw new ArgumentException("not a model file (.sldprt, .sldasm or .slddrw): " + fullPath);
            string[] lines = File.ReadAllLines(fullPath);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                try { file.Read(line); }
                catch (FormatException ex)
                {
                    throw new InvalidOperationException(System.IO.Path.GetFileName(fullPath) + ":" + (i + 1) + ": " + ex.Message);
                }
            }
            foreach (DimLine d in file.Dims)
                if (d.Component != null && !file.Components.Exists(c => c.Name.Equals(d.Component, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(System.IO.Path.GetFileName(fullPath) + ": dimension " + d.Name + " names component '" + d.Component + "', which no component line declares");
            return file;
        }

        private void Read(string line)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (w[0].ToLowerInvariant())
            {
                case "pref":
                    if (w.Length != 3) throw new FormatException("pref takes a preference and an integer");
                    Prefs[Preference(w[1])] = Int(w[2]);
                    break;
                case "mass":
                    if (w.Length != 4) throw new FormatException("mass takes <kg> <m3> <m2>");
                    Mass = new[] { Num(w[1]), Num(w[2]), Num(w[3]) };
                    break;
                case "prop":
                {
                    int eq = line.IndexOf('=');
                    string name = eq < 0 ? "" : line.Substring(4, eq - 4).Trim();
                    if (name.Length == 0) throw new FormatException("prop takes <name> = <value>");
                    Props.Add(new KeyValuePair<string, string>(name, line.Substring(eq + 1).Trim()));
                    break;
                }
                case "dim":
                {
                    if (w.Length < 3) throw new FormatException("dim takes <name> <value> [angular] [precision <n>] [component <name>]");
                    var d = new DimLine { Name = w[1], Value = Num(w[2]) };
                    for (int i = 3; i < w.Length; i++)
                    {
                        if (w[i] == "angular") d.Angular = true;
                        else if (w[i] == "precision" && i + 1 < w.Length) d.Precision = Int(w[++i]);
                        else if (w[i] == "component" && i + 1 < w.Length) d.Component = w[++i];
                        else throw new FormatException("unexpected '" + w[i] + "' in a dim line");
                    }
                    Dims.Add(d);
                    break;
                }
                case "entity":
                {
                    if (w.Length < 3) throw new FormatException("entity takes <id> <swSelectType_e member> [<Measure property>=<number> ...]");
                    swSelectType_e type;
                    if (!Enum.TryParse(w[2], false, out type) ||
                        (type != swSelectType_e.swSelFACES && type != swSelectType_e.swSelEDGES && type != swSelectType_e.swSelVERTICES))
                        throw new FormatException("entity kind must be swSelFACES, swSelEDGES or swSelVERTICES, not '" + w[2] + "'");
                    var e = new EntityLine { Id = w[1], Type = type };
                    for (int i = 3; i < w.Length; i++)
                    {
                        int eq = w[i].IndexOf('=');
                        string key = eq < 0 ? w[i] : w[i].Substring(0, eq);
                        if (eq < 0 || Array.IndexOf(Measure.Listed, key) < 0)
                            throw new FormatException("'" + w[i] + "' is not <Measure property>=<number>; the properties are " + string.Join(", ", Measure.Listed));
                        string text = w[i].Substring(eq + 1);
                        e.Values[key] = text == "true" ? 1 : text == "false" ? 0 : Num(text);
                    }
                    Entities.Add(e);
                    break;
                }
                case "component":
                {
                    if (Type != swDocumentTypes_e.swDocASSEMBLY) throw new FormatException("only an assembly has components");
                    if (w.Length < 3) throw new FormatException("component takes <name> <path>");
                    string rest = line.Substring(line.IndexOf(w[1], "component".Length, StringComparison.Ordinal) + w[1].Length).Trim();
                    string dir = System.IO.Path.GetDirectoryName(Path) ?? "";
                    Components.Add(new ComponentLine { Name = w[1], Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, rest)) });
                    break;
                }
                default:
                    throw new FormatException("unknown item '" + w[0] + "' (pref, mass, prop, dim, entity, component)");
            }
        }

        private static int Preference(string text)
        {
            swUserPreferenceIntegerValue_e pref;
            if (Enum.TryParse(text, false, out pref) && Enum.IsDefined(typeof(swUserPreferenceIntegerValue_e), pref)) return (int)pref;
            int number;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
            throw new FormatException("unknown preference '" + text + "'; use a number or one of " +
                string.Join(", ", Enum.GetNames(typeof(swUserPreferenceIntegerValue_e))));
        }

        private static double Num(string text)
        {
            double v;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new FormatException("'" + text + "' is not a number");
            return v;
        }

        private static int Int(string text)
        {
            int v;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                throw new FormatException("'" + text + "' is not an integer");
            return v;
        }
    }
}
