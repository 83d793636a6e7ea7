namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Role of a ring drawn round a planned bench.</summary>
public enum BenchRingRole
{
    /// <summary>Not drawn.</summary>
    Inner,
    /// <summary>Closes a rising face, or starts a falling one: a crest.</summary>
    SoftSlope,
    /// <summary>Closes a falling face, or starts a rising one: a toe.</summary>
    HardWall,
    /// <summary>A ring inside a face run.</summary>
    Both,
    Crest = SoftSlope,
}
