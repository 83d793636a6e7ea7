namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>Decimal separator written into table numbers.</summary>
public enum DecimalMark
{
    Comma,
    Dot,
}
