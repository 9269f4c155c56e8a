/*
 * Stand-in for SolidWorks' CustomPropertyManager: a document's custom properties from the
 * "prop <name> = <value>" lines of its model file (names compare without regard to case). A value
 * that is a quoted dimension name, as "D1@Sketch1" or "D1@Sketch1@Bracket.SLDPRT", resolves to
 * that dimension's value at its shown precision; any other value resolves to itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class CustomPropertyManager
    {
        // swCustomInfoGetResult_e
        private const int ResolvedValue = 1;
        private const int NotPresent = 2;

        private readonly ModelDoc2 mDoc;
        internal readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        internal CustomPropertyManager(ModelDoc2 doc) { mDoc = doc; }

        /// <summary>The property names (a string[]), in file order.</summary>
        public object GetNames() { return Values.Select(v => v.Key).ToArray(); }

        public int Get5(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved)
        {
            int i = Values.FindIndex(v => v.Key.Equals(FieldName ?? "", StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                ValOut = "";
                ResolvedValOut = "";
                WasResolved = false;
                return NotPresent;
            }
            ValOut = Values[i].Value;
            ResolvedValOut = Resolve(ValOut, out WasResolved);
            return ResolvedValue;
        }

        public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty)
        {
            LinkToProperty = false;
            return Get5(FieldName, UseCached, out ValOut, out ResolvedValOut, out WasResolved);
        }

        private string Resolve(string raw, out bool resolved)
        {
            resolved = false;
            if (raw.Length < 3 || raw[0] != '"' || raw[raw.Length - 1] != '"') return raw;
            DisplayDimension dd = mDoc.FindDimension(raw.Substring(1, raw.Length - 2));
            if (dd == null) return raw;
            int places = dd.GetPrimaryPrecision2();
            if (places == -2) places = mDoc.Pref(swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision);
            places = Math.Max(0, Math.Min(8, places));
            resolved = true;
            return dd.Dimension.Value.ToString("F" + places, CultureInfo.InvariantCulture);
        }
    }
}
