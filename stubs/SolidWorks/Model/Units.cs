/*
 * Stand-in unit factors: how many document units make one system unit (metre, kilogram), from a
 * document's swUnitsLinear and swUnitsMassPropMass preferences. A unit with no entry here counts
 * as the system unit itself.
 */
using SolidWorks.Interop.swconst;

namespace SolidWorks.Model
{
    internal static class Units
    {
        /// <summary>Document length units per metre.</summary>
        public static double PerMetre(int lengthUnit)
        {
            switch ((swLengthUnit_e)lengthUnit)
            {
                case swLengthUnit_e.swMM: return 1000.0;
                case swLengthUnit_e.swCM: return 100.0;
                case swLengthUnit_e.swINCHES: return 1.0 / 0.0254;
                case swLengthUnit_e.swFEET: return 1.0 / 0.3048;
                case swLengthUnit_e.swMICRON: return 1e6;
                default: return 1.0;
            }
        }

        /// <summary>Document mass units per kilogram.</summary>
        public static double PerKilogram(int massUnit)
        {
            switch ((swUnitsMassPropMass_e)massUnit)
            {
                case swUnitsMassPropMass_e.swUnitsMassPropMass_Milligrams: return 1e6;
                case swUnitsMassPropMass_e.swUnitsMassPropMass_Grams: return 1000.0;
                case swUnitsMassPropMass_e.swUnitsMassPropMass_Pounds: return 1.0 / 0.45359237;
                default: return 1.0;
            }
        }
    }
}
