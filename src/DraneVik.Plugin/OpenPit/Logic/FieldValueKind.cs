namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Type of a table field's value.</summary>
public enum FieldValueKind
{
    Text,
    Number,
}
