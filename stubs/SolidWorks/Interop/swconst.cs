/*
 * Stand-in for SolidWorks.Interop.swconst: the enumerations the add-in names, with only the
 * members it uses (plus the face/edge/vertex kinds and the unit and preference members a stand-in
 * model file may name), named and numbered as in the public SolidWorks API help.
 */
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocNONE = 0,
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3,
    }

    /// <summary>Selection types, as GetSelectedObjectType3 returns them.</summary>
    public enum swSelectType_e
    {
        swSelNOTHING = 0,
        swSelEDGES = 1,
        swSelFACES = 2,
        swSelVERTICES = 3,
        swSelDIMENSIONS = 14,
    }

    /// <summary>Document preferences read by ModelDocExtension.GetUserPreferenceInteger.</summary>
    public enum swUserPreferenceIntegerValue_e
    {
        swDetailingLinearDimPrecision = 24,
        swUnitsLinear = 47,
        swUnitsLinearDecimalPlaces = 49,
        swUnitsAngular = 51,
        swUnitsAngularDecimalPlaces = 52,
        swUnitsMassPropMass = 259,
    }

    public enum swLengthUnit_e
    {
        swMM = 0,
        swCM = 1,
        swMETER = 2,
        swINCHES = 3,
        swFEET = 4,
        swMICRON = 8,
    }

    public enum swAngleUnit_e
    {
        swDEGREES = 0,
        swRADIANS = 3,
    }

    /// <summary>Values of the swUnitsMassPropMass preference.</summary>
    public enum swUnitsMassPropMass_e
    {
        swUnitsMassPropMass_Milligrams = 1,
        swUnitsMassPropMass_Grams = 2,
        swUnitsMassPropMass_Kilograms = 3,
        swUnitsMassPropMass_Pounds = 4,
    }

    public enum swDimensionType_e
    {
        swLinearDimension = 2,
        swAngularDimension = 3,
    }

    /// <summary>What Dimension.GetType returns: the kind of value the dimension holds.</summary>
    public enum swDimensionParamType_e
    {
        swDimensionParamTypeDoubleLinear = 1,
        swDimensionParamTypeDoubleAngular = 2,
    }

    public enum swDestroyNotifyType_e
    {
        swDestroyNotifyDestroy = 0,
        swDestroyNotifyHidden = 1,
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1,
    }

    /// <summary>Bit field set through OpenDoc6's errors argument.</summary>
    public enum swFileLoadError_e
    {
        swGenericError = 1,
        swFileNotFoundError = 2,
    }

    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc = 1,
    }

    public enum swSelectOption_e
    {
        swSelectOptionDefault = 0,
    }
}
