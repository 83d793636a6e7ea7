/*
 * Declares the option enums for the armover tool. Each strategy name pairs a sprinkler type with a
 * routing shape. Every shape except SPRINKLER_TO_TEE also has a FLEX twin, and AUTO marks a
 * strategy that has not been chosen yet. The other five enums take the default numbering from 0.
 */
using Autodesk.Revit.DB;

namespace ZaldeTia.UtilitiesLibrary.armovers;

public enum ArmoverStrategy
{
    // Not yet chosen: resolved from the layout and sprinkler type (NormalizeLegacyLayout).
    AUTO = -1,

    /// <summary>
    /// AUTO is pinned at -1, so implicit numbering restarts here at 0 and ends with
    /// SIDEWALL_FLEX_DOWN_OVER at 22.
    /// </summary>
    PENDENT_DROP,
    PENDENT_OVER_DOWN,
    PENDENT_UP_OVER_DOWN,
    PENDENT_SPRINKLER_TO_TEE,

    UPRIGHT_DROP,
    UPRIGHT_OVER_UP,
    UPRIGHT_UP_OVER_UP,
    UPRIGHT_DOWN_OVER_UP,
    UPRIGHT_SPRINKLER_TO_TEE,

    SIDEWALL_DIRECT_PIPE,
    SIDEWALL_UP_OVER,
    SIDEWALL_DOWN_OVER,
    SIDEWALL_SPRINKLER_TO_TEE,

    PENDENT_FLEX_DROP,
    PENDENT_FLEX_OVER_DOWN,
    PENDENT_FLEX_UP_OVER_DOWN,

    UPRIGHT_FLEX_DROP,
    UPRIGHT_FLEX_OVER_UP,
    UPRIGHT_FLEX_UP_OVER_UP,
    UPRIGHT_FLEX_DOWN_OVER_UP,

    SIDEWALL_FLEX_DIRECT_PIPE,
    SIDEWALL_FLEX_UP_OVER,
    SIDEWALL_FLEX_DOWN_OVER
}

public enum ArmoverLayoutType
{
    DROP,
    TEEOVER,
    ARMOVER
}

public enum ArmoverSprinklerType
{
    PENDENT,
    UPRIGHT,
    SIDEWALL
}

public enum ArmoverSidewallElevationMode
{
    MAINTAIN_EXISTING,
    B_DIMENSION,
    D_DIMENSION,
    MATCH_TEE
}

public enum ArmoverFlexSprinklerConnectionType
{
    COUPLING_OR_REDUCER,
    DIRECT,
    RUN_OUT
}

public enum ArmoverFlexHandoffType
{
    UNION,
    ELBOW
}
