namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>How a forecast row gives its tolerance; the order follows ForecastDialog.Modes.</summary>
public enum ForecastTolerance
{
    /// <summary>± percent of the planned value.</summary>
    Percent,
    /// <summary>± units.</summary>
    Absolute,
    /// <summary>Lower and upper bounds.</summary>
    Range,
}
