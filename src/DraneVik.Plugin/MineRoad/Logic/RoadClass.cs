namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Road class: the pit road, or a TCVN 4054 class whose name is printed after "Cấp".</summary>
public enum RoadClass
{
    MinePit,
    III,
    IV,
    V,
    VI,
    Mine = MinePit,
    Cr0Mine = MinePit,
}
