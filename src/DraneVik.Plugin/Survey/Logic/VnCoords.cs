/*
 * Holds plain records for the VN-2000 grid and for shaft height measurement. CoordSystem builds
 * its transverse Mercator projection from the central meridian and zone width. A planar point
 * reaches WGS-84 by inverse projection to B and L, then conversion to ECEF, a seven-parameter
 * datum shift and conversion back to geographic; the reverse path runs the shift's inverse and
 * then the forward projection. The shaft records only carry runs, options and results.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    // Lõi tính toán thuần cho hệ tọa độ VN-2000 và bài đo chiều cao giếng.

    /// <summary>
    /// Hệ tọa độ bản đồ VN-2000: kinh tuyến trục, độ rộng múi chiếu, quy ước xoay của bộ tham số
    /// chuyển datum và ghi chú.
    /// </summary>
    public sealed record CoordSystem
    {
        /// <summary>Kinh tuyến trục L0 (độ thập phân, mặc định 107.75).</summary>
        public double CentralMeridian { get; init; } = 107.75;

        /// <summary>Độ rộng múi chiếu (độ), mặc định 3.</summary>
        public int ZoneWidth { get; init; } = 3;

        /// <summary>Quy ước xoay dùng cho phép chuyển datum VN-2000 ↔ WGS-84.</summary>
        public RotationConvention Convention { get; init; }

        /// <summary>Ghi chú kèm theo hệ tọa độ.</summary>
        public string Note { get; init; } = "";

        /// <summary>
        /// TmProjection.Vn2000 is called again on every access, so it always reflects the current
        /// CentralMeridian and ZoneWidth. JsonIgnore keeps it out of the JSON, so only those two
        /// parameters are stored.
        /// </summary>
        [JsonIgnore] public TmProjection Projection => TmProjection.Vn2000(CentralMeridian, ZoneWidth);

        /// <summary>
        /// Only a ZoneWidth of exactly 6 gives 0.9996; every other width, including the default 3,
        /// gives 0.9999.
        /// </summary>
        [JsonIgnore] public double K0 => ZoneWidth == 6 ? 0.9996 : 0.9999;

        /// <summary>Mô tả hệ tọa độ: "VN-2000 · KTT … · múi … (k0 = …)".</summary>
        public string Describe() =>
            $"VN-2000 · KTT {MeridianText(CentralMeridian)} · múi {ZoneWidth}° (k0 = {K0.ToString("0.0000", CultureInfo.InvariantCulture)})";

        /// <summary>meridian_text: in dạng D°M′S″, bỏ phần giây khi giây bằng 00 ("107°45'").</summary>
        public static string MeridianText(double deg)
        {
            string s = Angle.ToDms(deg, 0);
            // Drops the last three characters only when the seconds read 00, keeping the minute
            // mark. For example, 107.75 is 107°45′00″, which becomes "107°45'"; any nonzero
            // seconds are left in place.
            return s.EndsWith("'00\"") ? s.Substring(0, s.Length - 3) : s;
        }

        /// <summary>
        /// VN-2000 phẳng → tọa độ địa lý WGS-84: chiếu ngược TM rồi chuyển datum qua tọa độ ECEF, kèm độ cao h.
        /// </summary>
        public GeoPoint ToWgs84(NE p, double h)
        {
            // Inverse projection on this system's own central meridian and zone gives the geodetic
            // latitude B and longitude L; h is paired with them as the height.
            var (B, L) = Projection.Inverse(p);
            // Applies the forward direction of the VN-2000 to WGS-84 shift in ECEF space, and
            // Convention picks the rotation sign convention. A wrong Convention shifts the result
            // without any error being raised.
            Xyz wgs = Datum7.Vn2000ToWgs84(Convention).Forward(Ecef.FromGeo(new GeoPoint(B, L, h)));
            // The returned height comes out of the datum shift, so it is generally not equal to
            // the h that was passed in.
            return Ecef.ToGeo(wgs);
        }

        /// <summary>Tọa độ địa lý WGS-84 → VN-2000 phẳng (chiếu thuận của hệ này) kèm độ cao.</summary>
        public (NE planar, double elevation) FromWgs84(GeoPoint g)
        {
            // Uses Inverse of the same VN-2000 to WGS-84 transformation, so both directions rely
            // on one parameter set and one Convention.
            GeoPoint vn2000 = Ecef.ToGeo(Datum7.Vn2000ToWgs84(Convention).Inverse(Ecef.FromGeo(g)));
            // The elevation returned is the H left after the inverse shift, not a height measured
            // on the grid.
            return (Projection.Forward(vn2000.B, vn2000.L), vn2000.H);
        }

        /// <summary>Chuyển (E, N) <b>của hệ này</b> sang hệ múi <b>khác</b> qua tọa độ địa lý
        /// (cùng datum), không đi qua WGS-84.</summary>
        public NE ToOtherZone(NE p, CoordSystem target)
        {
            // There is no datum shift on this path, so heights play no part and the target's
            // Convention is never read.
            var (B, L) = Projection.Inverse(p);
            // Only the target's CentralMeridian and ZoneWidth matter here, through its Projection.
            return target.Projection.Forward(B, L);
        }
    }

    /// <summary>Một lượt đo chiều cao giếng: số đọc gậy đầu/cuối, các số đọc trên/dưới và giá trị phụ.</summary>
    public sealed record ShaftHeightRun
    {
        /// <summary>Số đọc gậy phía trên — null nếu không có.</summary>
        public double? RodTop { get; init; }

        /// <summary>Số đọc gậy phía dưới — null nếu không có.</summary>
        public double? RodBottom { get; init; }

        /// <summary>Các số đọc phía trên.</summary>
        public List<double> Top { get; init; } = new List<double>();

        /// <summary>Các số đọc phía dưới.</summary>
        public List<double> Bottom { get; init; } = new List<double>();

        /// <summary>Giá trị phụ t1 — null nếu không có.</summary>
        public double? T1 { get; init; }

        /// <summary>Giá trị phụ t2 — null nếu không có.</summary>
        public double? T2 { get; init; }

        /// <summary>
        /// T1 and T2 are not checked, so a run holding only those values still counts as empty.
        /// JsonIgnore keeps this flag out of the JSON.
        /// </summary>
        [JsonIgnore] public bool IsEmpty => RodTop is null && RodBottom is null && Top.Count == 0 && Bottom.Count == 0;
    }

    /// <summary>
    /// Tùy chọn hiệu chỉnh chiều dài cho bài đo chiều cao giếng.
    /// </summary>
    public sealed record ShaftHeightOptions
    {
        /// <summary>Chế độ chiều dài cạnh.</summary>
        public ShaftLengthMode Mode { get; init; }

        /// <summary>Số hiệu chỉnh thước (mm/100m) — mặc định 0.</summary>
        public double CalibMmPer100 { get; init; } = 0.0;

        /// <summary>Hệ số giãn nở nhiệt α (mặc định 1.2e-5).</summary>
        public double Expansion { get; init; } = 1.2e-5;

        /// <summary>Nhiệt độ tiêu chuẩn T₀ (°C, mặc định 20).</summary>
        public double T0 { get; init; } = 20.0;

        /// <summary>Độ sâu (m).</summary>
        public double Depth { get; init; }
    }

    /// <summary>
    /// Dữ liệu một lượt đo sau khi tính: các số đọc L, độ phân tán (mm), chiều dài trung bình, các số
    /// hiệu chỉnh thước/nhiệt độ/chiều dài và Dh.
    /// </summary>
    public sealed record ShaftHeightRunResult(List<double> L, double SpreadMm, double LMean, double CalibCorr, double TempCorr, double LCorr, double Dh);

    /// <summary>Kết quả bài đo chiều cao giếng: danh sách lượt, các dòng kiểm tra, cảnh báo, Dh,
    /// chênh lệch và hạn sai.</summary>
    public sealed class ShaftHeightResult
    {
        /// <summary>Danh sách kết quả từng lượt đo.</summary>
        public List<ShaftHeightRunResult> Runs { get; } = new List<ShaftHeightRunResult>();

        /// <summary>Các dòng kiểm tra hướng.</summary>
        public List<DirectionCheck> Checks { get; } = new List<DirectionCheck>();

        /// <summary>Danh sách cảnh báo.</summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>Dh cuối cùng.</summary>
        public double Dh { get; init; }

        /// <summary>Chênh lệch (mm) — null nếu không có.</summary>
        public double? DiffMm { get; init; }

        /// <summary>Hạn sai (mm) — null nếu không có.</summary>
        public double? LimitMm { get; init; }

        /// <summary>Chiều cao đáy — null nếu không có.</summary>
        public double? HBottom { get; init; }
    }
}
