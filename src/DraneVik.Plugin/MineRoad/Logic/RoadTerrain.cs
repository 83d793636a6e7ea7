namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Terrain of a road under TCVN 4054.</summary>
public enum RoadTerrain
{
    Plain,
    Mountain,
}
