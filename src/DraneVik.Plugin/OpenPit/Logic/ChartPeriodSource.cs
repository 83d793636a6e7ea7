namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Where a period chart takes its periods from.</summary>
public enum ChartPeriodSource
{
    Periods,
    Acceptance,
    Forecast,
}
