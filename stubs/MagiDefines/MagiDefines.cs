// Stand-in for the BelviLix design program's defines: system and part type enums and the QPD class lookup.
using System;
using System.Collections.Generic;

public static class MagiDefines
{
    public enum EWA_SystemType
    {
        ESTP_UNDEFINED = 0, EWA_SYS_NONE = 0,
        ESTP_SUPPLY = 1, EWA_SupplyAir = 1, SE_SYSTYPE_SUPPLY = 1,
        ESTP_EXTRACT = 2, EWA_ExhaustAir = 2, SE_SYSTYPE_EXTRACT = 2,
        ESTP_EXHAUST = 3, SE_SYSTYPE_EXHAUST = 3, EWA_SYS_MECHVENTILATIONEXHAUST = 3,
        ESTP_OUTDOOR = 4, SE_SYSTYPE_OUTDOOR = 4, EWA_SYS_MECHVENTILATIONFRESH = 4,
        ESTP_PIPE = 20, EWA_HeatingWaterSupply = 20, eEhSystem = 20,
        ESTP_PIPE_RETURN = 21, EWA_HeatingWaterReturn = 21,
        eWatSystem = 30,
        eHotWatSystem = 31,
        eSprSystem = 40,
        SE_SYSTYPE_DRAINAGE = 50
    }

    public enum EWA_PartType : uint
    {
        eUnknownPart = 0,
        eSupplyDevicePart = 1,
        eExtractDevicePart = 2,
        eExhaustDevicePart = 3,
        eOutdoorDevicePart = 4,
        eCoolingBeamPart = 5,
        eFanCoilPart = 6,
        eFireDamperPart = 7,
        eFlowDamperPart = 8,
        eSilencerPart = 9,
        eFanPart = 10,
        eOtherComponentPart = 11,
        ePumpPart = 12
    }

    private static readonly Dictionary<string, EWA_PartType> QpdClassTypes = new Dictionary<string, EWA_PartType>(StringComparer.OrdinalIgnoreCase)
    {
        { "dSupplyType", EWA_PartType.eSupplyDevicePart },
        { "dExtractType", EWA_PartType.eExtractDevicePart },
        { "dExhaustType", EWA_PartType.eExhaustDevicePart },
        { "dOutdoorType", EWA_PartType.eOutdoorDevicePart },
        { "CoolingBeamType", EWA_PartType.eCoolingBeamPart },
        { "FancoilUnitType", EWA_PartType.eFanCoilPart },
        { "dFireDamperType", EWA_PartType.eFireDamperPart },
        { "dFlowDamperType", EWA_PartType.eFlowDamperPart },
        { "dSilencerType", EWA_PartType.eSilencerPart },
        { "dFanType", EWA_PartType.eFanPart },
        { "dOtherComponentType", EWA_PartType.eOtherComponentPart },
        { "PumpType", EWA_PartType.ePumpPart }
    };

    public static EWA_PartType GetTypeDefineByQPDClassName(string className)
    {
        return className != null && QpdClassTypes.TryGetValue(className, out EWA_PartType type) ? type : EWA_PartType.eUnknownPart;
    }
}
