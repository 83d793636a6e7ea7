namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Design vehicle for curve widening under TCVN 4054.</summary>
public enum VehicleKind
{
    Car,
    Trailer,
    Truck,
}
