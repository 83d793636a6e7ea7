namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>double.IsFinite, which .NET Framework 4.8 does not have.</summary>
public static class DoubleCompat
{
    public static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
}
