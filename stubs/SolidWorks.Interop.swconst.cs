/*
 * Stand-in for the CAD host's constant enums (SolidWorks.Interop.swconst), which no registry serves.
 * Only the members the add-in names, with the values its own constants assume.
 */
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    public enum swToolboxPartType_e
    {
        swNotAToolboxPart = 0,
        swToolboxStandardPart = 1,
        swToolboxCopiedPart = 2
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoNumber = 3,
        swCustomInfoDouble = 5,
        swCustomInfoYesOrNo = 11,
        swCustomInfoText = 30,
        swCustomInfoDate = 64,
        // No caller fixes this value; the stand-in accepts any text for it.
        swCustomInfoEquation = 128
    }

    public enum swCustomInfoGetResult_e
    {
        swCustomInfoGetResult_NotPresent = 2
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyOnlyIfNew = 0,
        swCustomPropertyDeleteAndAdd = 1,
        swCustomPropertyReplaceValue = 2
    }

    public enum swCustomInfoAddResult_e
    {
        swCustomInfoAddResult_AddedOrChanged = 0,
        swCustomInfoAddResult_GenericFail = 1,
        swCustomInfoAddResult_MismatchAgainstExistingType = 2,
        swCustomInfoAddResult_MismatchAgainstSpecifiedType = 3
    }

    public enum swComponentSuppressionState_e
    {
        swComponentSuppressed = 0,
        swComponentLightweight = 1,
        swComponentFullyResolved = 2
    }

    public enum swChildComponentInBOMOption_e
    {
        swChildComponentsHide = 1,
        swChildComponentsShow = 2,
        swChildComponentsPromote = 3
    }
}
