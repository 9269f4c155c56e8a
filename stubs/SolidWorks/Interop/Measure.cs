/*
 * Stand-in for SolidWorks' Measure. Calculate(null) measures the document's current selection.
 * Only entities are measured; each
 * lists its own values in the model file ("entity F1 swSelFACES Area=0.0012 Perimeter=0.14"), in
 * system units (m, m2, rad). The rules, one each:
 *   - Calculate returns false when no entity is measured (nothing selected, or only dimensions);
 *     every number then reads -1 and every flag false, as before any Calculate.
 *   - TotalLength is the sum of Length over the measured entities that list Length; TotalArea the
 *     same with Area.
 *   - Every other number (X, Y, Z, DeltaX, DeltaY, DeltaZ, Length, Area, Perimeter, Distance,
 *     NormalDistance, Angle, CenterDistance, Radius, Diameter, ArcLength, ChordLength, Projection,
 *     Normal, SpericalCenterDistance) is the value of the first measured entity, in selection
 *     order, that lists it.
 *   - A number that no measured entity lists is -1 (TotalLength and TotalArea included).
 *   - IsParallel, IsPerpendicular, IsIntersect and IsConcentricSpheres are true when a measured
 *     entity lists them non-zero, else false.
 *   - LengthDecimalPlaces and AngleDecimalPlaces are the document's swUnitsLinearDecimalPlaces and
 *     swUnitsAngularDecimalPlaces.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class Measure
    {
        private static readonly string[] mNumbers =
        {
            "X", "Y", "Z", "DeltaX", "DeltaY", "DeltaZ", "Length", "Area", "Perimeter", "Distance",
            "NormalDistance", "Angle", "CenterDistance", "Radius", "Diameter", "ArcLength", "ChordLength",
            "Projection", "Normal", "SpericalCenterDistance",
        };
        private static readonly string[] mFlags = { "IsParallel", "IsPerpendicular", "IsIntersect", "IsConcentricSpheres" };

        /// <summary>The properties an entity line of a model file may list.</summary>
        internal static readonly string[] Listed = mNumbers.Concat(mFlags).ToArray();

        private readonly ModelDoc2 mDoc;
        private readonly Dictionary<string, double> mValues = new Dictionary<string, double>();

        internal Measure(ModelDoc2 doc) { mDoc = doc; }

        public bool Calculate(object EntityArray)
        {
            mValues.Clear();
            List<Entity> measured = mDoc.ISelectionManager.Items.OfType<Entity>().ToList();
            if (measured.Count == 0) return false;
            foreach (string name in mNumbers)
            {
                Entity first = measured.FirstOrDefault(e => e.Values.ContainsKey(name));
                if (first != null) mValues[name] = first.Values[name];
            }
            List<Entity> lengths = measured.Where(e => e.Values.ContainsKey("Length")).ToList();
            if (lengths.Count > 0) mValues["TotalLength"] = lengths.Sum(e => e.Values["Length"]);
            List<Entity> areas = measured.Where(e => e.Values.ContainsKey("Area")).ToList();
            if (areas.Count > 0) mValues["TotalArea"] = areas.Sum(e => e.Values["Area"]);
            foreach (string flag in mFlags)
                mValues[flag] = measured.Any(e => e.Values.ContainsKey(flag) && e.Values[flag] != 0) ? 1 : 0;
            return true;
        }

        private double Number(string name)
        {
            double v;
            return mValues.TryGetValue(name, out v) ? v : -1;
        }

        private bool Flag(string name)
        {
            double v;
            return mValues.TryGetValue(name, out v) && v != 0;
        }

        public double X { get { return Number("X"); } }
        public double Y { get { return Number("Y"); } }
        public double Z { get { return Number("Z"); } }
        public double DeltaX { get { return Number("DeltaX"); } }
        public double DeltaY { get { return Number("DeltaY"); } }
        public double DeltaZ { get { return Number("DeltaZ"); } }
        public double Length { get { return Number("Length"); } }
        public double Area { get { return Number("Area"); } }
        public double Perimeter { get { return Number("Perimeter"); } }
        public double Distance { get { return Number("Distance"); } }
        public double NormalDistance { get { return Number("NormalDistance"); } }
        public double Angle { get { return Number("Angle"); } }
        public double TotalArea { get { return Number("TotalArea"); } }
        public double TotalLength { get { return Number("TotalLength"); } }
        public double CenterDistance { get { return Number("CenterDistance"); } }
        public double Radius { get { return Number("Radius"); } }
        public double Diameter { get { return Number("Diameter"); } }
        public double ArcLength { get { return Number("ArcLength"); } }
        public double ChordLength { get { return Number("ChordLength"); } }
        public double Projection { get { return Number("Projection"); } }
        public double Normal { get { return Number("Normal"); } }
        public double SpericalCenterDistance { get { return Number("SpericalCenterDistance"); } }
        public bool IsParallel { get { return Flag("IsParallel"); } }
        public bool IsPerpendicular { get { return Flag("IsPerpendicular"); } }
        public bool IsIntersect { get { return Flag("IsIntersect"); } }
        public bool IsConcentricSpheres { get { return Flag("IsConcentricSpheres"); } }
        public int LengthDecimalPlaces { get { return mDoc.Pref(swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces); } }
        public int AngleDecimalPlaces { get { return mDoc.Pref(swUserPreferenceIntegerValue_e.swUnitsAngularDecimalPlaces); } }
    }
}
