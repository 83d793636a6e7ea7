namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>Kind of value in a source table cell.</summary>
public enum CellKind
{
    Empty,
    Text,
    Number,
    Date,
    Boolean,
    Error,
    Bool = Boolean,
}
