/*
 * Where newly drawn sections go: at a picked point, beside the previous ones, or at the previous place.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum SectionPlace
{
    Pick,
    Previous,
    Beside
}
