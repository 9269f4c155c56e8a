/*
 * Stand-in for SolidWorks' IMassProperty / MassProperty: a part's or assembly's mass properties
 * from the "mass <kg> <m3> <m2>" line of its model file. With UseSystemUnits true (the default)
 * they are in kg, m3, m2 and kg/m3; with it false in the document's units: the length unit of its
 * swUnitsLinear preference (volume in that unit cubed, area squared) and the mass unit of its
 * swUnitsMassPropMass preference. Density is mass / volume (0 for no volume).
 */
using SolidWorks.Interop.swconst;
using SolidWorks.Model;

namespace SolidWorks.Interop.sldworks
{
    public interface IMassProperty
    {
        bool UseSystemUnits { get; set; }
        double Mass { get; }
        double Volume { get; }
        double SurfaceArea { get; }
        double Density { get; }
    }

    public class MassProperty : IMassProperty
    {
        private readonly ModelDoc2 mDoc;

        internal MassProperty(ModelDoc2 doc)
        {
            mDoc = doc;
            UseSystemUnits = true;
        }

        public bool UseSystemUnits { get; set; }

        private double PerMetre
        {
            get { return UseSystemUnits ? 1.0 : Units.PerMetre(mDoc.Pref(swUserPreferenceIntegerValue_e.swUnitsLinear)); }
        }

        private double PerKilogram
        {
            get { return UseSystemUnits ? 1.0 : Units.PerKilogram(mDoc.Pref(swUserPreferenceIntegerValue_e.swUnitsMassPropMass)); }
        }

        public double Mass { get { return mDoc.Mass[0] * PerKilogram; } }

        public double Volume { get { return mDoc.Mass[1] * PerMetre * PerMetre * PerMetre; } }

        public double SurfaceArea { get { return mDoc.Mass[2] * PerMetre * PerMetre; } }

        public double Density { get { return Volume == 0 ? 0 : Mass / Volume; } }
    }
}
