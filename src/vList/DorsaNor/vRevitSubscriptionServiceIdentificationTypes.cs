/*
 * Declares enums for hanger layout modes, fitting kinds and pass-through cases.
 */
namespace DorsaNor
{
    public enum HangerLayoutTypeE { LEVEL, ELEVATION, SET_LENGTH };
    public enum FittingType { ELBOW, ELBOW45, TEE, CROSS, REDUCER, COUPLING };
    public enum PassThru {PASSTHRU,NOPASSTHRU,NEWLINE,FAKETEE,TAP}
}
