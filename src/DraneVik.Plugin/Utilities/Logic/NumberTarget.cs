namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>What a number is written into.</summary>
public enum NumberTarget
{
    NewText,
    EditText,
    Attribute,
    AddText = NewText,
}
