/*
 * Defines three hanger layout options with the explicit values 0, 1 and 2.
 */
namespace RevitCmdNameSpace
{
    public enum HangerLayoutTypeE
    {
        LEVEL = 0,
        ELEVATION = 1,
        SET_LENGTH = 2
    }
}
