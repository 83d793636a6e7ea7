namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Order in which picked points are joined; the order follows the dialog list.</summary>
public enum PointOrder
{
    /// <summary>As picked one by one.</summary>
    Pick,
    /// <summary>Each time to the nearest next point.</summary>
    Nearest,
    /// <summary>By the spot-height numbers.</summary>
    ByNumber,
}
