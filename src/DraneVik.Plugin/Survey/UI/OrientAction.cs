/*
 * What the shaft-orientation dialog was closed for; OrientService carries it out.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum OrientAction
{
    Close,
    ToCatalog,
    Insert,
    OpenAdjust
}
