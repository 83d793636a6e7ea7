namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Sign convention of the rotations of a 7-parameter datum shift.</summary>
public enum RotationConvention
{
    PositionVector,
    CoordinateFrame,
}
