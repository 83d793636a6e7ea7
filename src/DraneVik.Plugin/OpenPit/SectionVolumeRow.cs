// Moved out of LevelContourCommands.cs so that the volume tables of OpenPit/Logic build without the AutoCAD side.
namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>A cut/fill table row.</summary>
public sealed record SectionVolumeRow(
    string From, string To, double Distance,
    double CutA1, double CutA2, double FillA1, double FillA2,
    double Cut, double Fill, bool Edge = false);
