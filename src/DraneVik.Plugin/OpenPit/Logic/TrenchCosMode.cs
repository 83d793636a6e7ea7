namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Floor levels of a trench or bench line; the order follows the dialog list.</summary>
public enum TrenchCosMode
{
    EndPoints,
    Grade,
    Existing,
}
