namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>Kind of a stake on an alignment.</summary>
public enum StakeKind
{
    Km,
    Hundred,
    CurveStart,
    CurveMid,
    CurveEnd,
    Start,
    End,
    Extra,
    Terrain,
    Detail,
    BC = CurveStart,
    MC = CurveMid,
    EC = CurveEnd,
    BCS = CurveStart,
    ECS = CurveEnd,
    ELC = CurveEnd,
}
