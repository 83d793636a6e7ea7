/*
 * Bundles a request with everything computed from it for preview and drawing.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Kết quả xem trước: bảng tổng hợp và mặt cung độ sắp vẽ.</summary>
public sealed record HaulReport(HaulRequest Request, System.Collections.Generic.List<RockMaterial> Materials, System.Collections.Generic.List<HaulSummary> Summary, System.Collections.Generic.List<HaulBlock> Blocks, System.Collections.Generic.List<HaulLeg> Legs, RoadNetwork Network, int RoadLines, double Seconds, string DrawingName, string DrapeNote = "")
{
	/// <summary>
	/// Is set outside the positional parameters, so deconstruction leaves it out, but record
	/// equality still compares it.
	/// </summary>
	public int Skipped
	{
		get; init;
	}
}
