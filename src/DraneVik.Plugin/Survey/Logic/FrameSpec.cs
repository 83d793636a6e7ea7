namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Nastavení výkresu rámu.</summary>
public sealed record FrameSpec(
    double N0,               // rozsah rámu
    double E0,
    double N1,
    double E1,
    int Scale,
    string Title,
    string System = "",      // kód souřadnicového systému (S-JTSK)
    bool Grid = true,
    double Step = 0,         // krok souřadnicové sítě [m] — 0 = automaticky M/10
    MapSheet? Index = null)  // mapový list
{
    /// <summary>Krok mřížky (<see cref="Step"/> ≤ 0 = automatický M/10).</summary>
    public double GridStep => Step > 0 ? Step : Scale / 10.0;
}
