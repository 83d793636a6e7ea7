namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Order in which objects are numbered.</summary>
public enum NumberOrder
{
    Click,
    ByX,
    ByY,
    Rows,
    AlongPolyline,
    ClickOrder = Click,
}
