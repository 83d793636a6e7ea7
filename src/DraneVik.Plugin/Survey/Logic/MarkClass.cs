namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Class of a control mark, which picks its map symbol.</summary>
public enum MarkClass
{
    TriangleI,
    TriangleII,
    TriangleIII,
    TriangleIV,
    Analytic1,
    Analytic2,
    Traverse1,
    Traverse2,
    Sideline,
    LevelI,
    LevelII,
    LevelIII,
    LevelIV,
    LevelTech,
}
