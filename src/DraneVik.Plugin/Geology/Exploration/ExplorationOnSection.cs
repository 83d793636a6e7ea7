using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration;

/// <summary>Công trình thăm dò chiếu lên mặt cắt.</summary>
public sealed record ExplorationOnSection(List<SectionHole> Pits,
    List<SectionTrench> Trenches, List<SectionMark> Marks)
{
    /// <summary>Cao độ của hào và điểm đánh dấu trên mặt cắt.</summary>
    public IEnumerable<double> Levels => ExplorationSection.Levels(Trenches, Marks);
}
