namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Kết quả vẽ đường đồng mức theo cao độ.</summary>
public sealed record LevelContourResult(
    int Lines,
    int Labels,
    int Removed,
    List<double> Drawn,
    List<double> Empty,
    List<double> Outside);
