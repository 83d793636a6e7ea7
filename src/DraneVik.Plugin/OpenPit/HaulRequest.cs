/*
 * Holds the settings for one haul calculation, with defaults for a fresh request. Clone and
 * ComputeKey both go through JSON serialization.
 */
using System.Text.Json;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Thông số một lần tính cung độ vận chuyển.
/// </summary>
public sealed class HaulRequest
{
	public string Before { get; set; } = "";

	public string After { get; set; } = "";

	public string BoundaryHandle { get; set; } = "";

	public double BlockSize { get; set; } = 50.0;

	public string RoadLayer { get; set; } = "VC-TUYEN_DUONG";

	/// <summary>Mặt địa hình phủ đường để khép vào lưới; rỗng = dùng bề mặt so sánh / hiện trạng.</summary>
	public string DrapeSurface { get; set; } = "";

	public System.Collections.Generic.List<DumpPoint> Dumps { get; set; } = new System.Collections.Generic.List<DumpPoint>();

	public System.Collections.Generic.List<int> DumpOfMaterial { get; set; } = new System.Collections.Generic.List<int>();

	/// <summary>
	/// true = trải đường rồi đo chiều dài trên dốc (chở lên dốc bị phạt đúng như thực tế);
	/// false = đo chiều dài mặt phẳng (để so với cách đo lạc hậu đang dùng).
	/// </summary>
	public bool SlopeLength { get; set; } = true;

	/// <summary>Hệ số cộng đường theo cấp đất đá (mã chuẩn T1..R4; vắng hàng = 1.0).</summary>
	public System.Collections.Generic.List<GradeFactor> Factors { get; set; } = GradeFactor.Examples();

	public double Tolerance { get; set; } = 2.0;

	public HaulRequest Clone()
	{
		// Makes a deep copy through a JSON round trip, so the copy shares no lists with the
		// original. Only properties that serialize are copied.
		return JsonSerializer.Deserialize<HaulRequest>(JsonSerializer.Serialize(this));
	}

	public string ComputeKey()
	{
		// Serializes the whole request, so two requests with identical settings and list contents
		// give the same key, and any change gives a different one.
		return JsonSerializer.Serialize(this);
	}
}
