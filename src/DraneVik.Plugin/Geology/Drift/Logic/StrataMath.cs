/*
 * Converts logged drift intervals into true bed thickness by projecting each interval's length
 * onto the bed normal. StrataColumn holds the column-wide dip, azimuths and drift slope, and each
 * layer may override dip and dip azimuth. Check reports blocking input problems, FromWallLog
 * builds a column from a drift wall log, and Rows turns every interval into a table row. Each
 * row's thickness comes from AxisDotNormal, which combines the layer's dip, the drift-to-dip
 * cosine from CosDelta and the drift slope in StrataMath. Total and StationUp recompute that
 * product on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology.Drift.Logic
{
    /// <summary>
    /// Một hàng của bảng tính (Dip Azimuth) — cũng là cách VGLtools tính.
    /// </summary>
    public sealed record StrataCalcRow(StrataInterval Interval, double Length, double Dip, double DipAzimuth, double Phi, double Thickness, double? Vertical);

    /// <summary>
    /// Cột địa tầng — đầu vào của tính chiều dày thực của vỉa.
    /// Một cụm các lý trình, gắn các thông số nằm ngang của bản tính (lò, góc dốc, phương vị/góc giữa lò và đường phương) và dốc lò.
    /// </summary>
    public sealed class StrataColumn
    {
        public string Name { get; set; } = "";
        /// <summary>Tỷ lệ vẽ (1:N) — khoảng 200 thì đủ trực quan.</summary>
        public double Scale { get; set; } = 200.0;
        /// <summary>Lò phương vị là Drift Azimuth và góc dốc là Dip Azimuth/Dip;
        /// tắt thì dùng góc Phi + Đường phương (Strike).</summary>
        public bool UseAzimuths { get; set; } = true;
        /// <summary>Góc dốc chính.</summary>
        public double Dip { get; set; } = 30.0;
        /// <summary>Góc giữa lò và đường phương (chế độ Phi/Strike).</summary>
        public double StrikeAngle { get; set; } = 90.0;
        /// <summary>
        /// Only read in Phi/Strike mode, where it fixes the sign of the horizontal term: true when
        /// the drift runs with the dip, false when it runs against it.
        /// </summary>
        public bool TowardDip { get; set; } = true;
        /// <summary>Độ dốc của lò (trục), độ; dương khi lò đi lên theo chiều tăng lý trình.</summary>
        public double Slope { get; set; }
        /// <summary>
        /// Azimuths in degrees, used only when UseAzimuths is set; DipAzimuth is the column default
        /// that a layer's own DipAzimuth overrides.
        /// </summary>
        public double DriftAzimuth { get; set; }
        public double DipAzimuth { get; set; }
        /// <summary>
        /// Layers may be stored in any order, because Check and Rows sort them by station
        /// themselves.
        /// </summary>
        public List<StrataInterval> Intervals { get; set; } = new();

        /// <summary>Mô tả nguồn cắm cột — lò nào, thành trái hay phải.</summary>
        public string Source { get; set; } = "";

        /// <summary>Tọa độ tâm lý trình 0 — tùy chọn.</summary>
        public double? X { get; set; }
        public double? Y { get; set; }

        /// <summary>Tên bản vẽ của cột.</summary>
        public string DrawnName { get; set; }

        /// <summary>Các lỗi/cảnh báo thực sự chặn (báo trước khi tính và vẽ).</summary>
        public List<string> Check()
        {
            // Collects every problem instead of stopping at the first, so an empty list means the
            // column can be computed.
            var problems = new List<string>();
            if (Name.Trim().Length == 0)
                problems.Add("Chưa có tên lò / cột địa tầng.");
            if (Scale <= 0)
                problems.Add("Tỷ lệ phải > 0.");
            if (Intervals.Count == 0)
                problems.Add("Chưa có lớp nào (lý trình từ – đến, mã).");
            if (Dip < 0 || Dip > 90)
                problems.Add("Góc dốc vỉa phải trong 0–90°.");
            if (Math.Abs(Slope) >= 90)
                problems.Add("Độ dốc lò phải trong −90…90°.");
            if (UseAzimuths)
            {
                if (DriftAzimuth < 0 || DriftAzimuth > 360 || DipAzimuth < 0 || DipAzimuth > 360)
                    problems.Add("Phương vị phải trong 0–360°.");
            }
            else if (StrikeAngle < 0 || StrikeAngle > 90)
                problems.Add("Góc giữa trục lò và đường phương phải trong 0–90°.");

            // Sorting by the smaller end keeps reversed intervals in sequence, so they still get
            // the From/To message below and take part in the gap and overlap checks.
            var ordered = Intervals.OrderBy(i => Math.Min(i.From, i.To)).ToList();

            for (int k = 0; k < ordered.Count; k++)
            {
                var it = ordered[k];
                if (it.To <= it.From)
                    problems.Add($"Lớp {it.From:0.##}–{it.To:0.##} m: lý trình đến phải lớn hơn lý trình từ.");
                if (it.Dip is { } d && (d < 0 || d > 90))
                    problems.Add($"Lớp {it.From:0.##}–{it.To:0.##} m: góc dốc riêng phải trong 0–90°.");
                if (k > 0)
                {
                    // Only neighbours in sorted order are compared, with a 1e-6 m tolerance, so
                    // ends such as 4.0 and 4.0000001 count as continuous.
                    if (it.From < ordered[k - 1].To - 1e-6)
                        problems.Add($"Lớp {ordered[k - 1].From:0.##}–{ordered[k - 1].To:0.##} và {it.From:0.##}–{it.To:0.##} m chồng nhau.");
                    if (it.From > ordered[k - 1].To + 1e-6)
                        problems.Add($"Hở từ {ordered[k - 1].To:0.##} tới {it.From:0.##} m (chưa ghi lớp).");
                }
            }
            return problems;
        }

        /// <summary>Kiểm tra các mã: mã nào không có trong bảng thì ghi chú ở giao diện và trong cảnh báo.</summary>
        public List<string> CheckCodes(Func<int, bool> exists) => Intervals
            .Where(i => !exists(i.Code))
            .Select(i => $"Lớp {i.From:0.##}–{i.To:0.##} m: mã {i.Code} không có trong bảng mã nham thạch.")
            .ToList();

        /// <summary>Cắm cột từ thành lò — mỗi ranh giới đá nằm giữa chiều cao lấy ở đó, hở đầu cuối phủ bằng mã đá đầu đuôi.</summary>
        public static StrataColumn FromWallLog(DraneVik.Plugin.Features.Geology.Logic.WallLog w, bool right = false)
        {
            // Each boundary sits at the midpoint of its floor and roof heights, and boundaries are
            // sorted by that station so the loop below can walk them in order.
            var mids = (right ? w.Right : w.Left).Select(b => (Mid: (b.Floor + b.Roof) / 2, b.Code)).OrderBy(b => b.Mid).ToList();
            // The first code fills the column up to the first boundary; after each boundary, the
            // code carried by that boundary applies to the next interval.
            int underCode = right ? w.RightFirst : w.LeftFirst;
            var c = new StrataColumn
            {
                Name = w.Name,
                Scale = 200,
                Source = "thành lò \"" + w.Name + "\" (" + (right ? "thành phải" : "thành trái") + ", ranh giới ở giữa chiều cao)",
            };
            double cur = w.From;
            // A closing end at w.To finishes the last interval; its code 0 is assigned after the
            // final add and is never used.
            var ends = mids.Concat(new[] { (Mid: w.To, Code: 0) });
            foreach (var b in ends)
            {
                // Boundaries outside the wall's range are clamped, and one that lands on cur adds
                // no interval. Example: From 0, To 10, first code 3 and one boundary at mid 4 with
                // code 7 give 0–4 code 3 and 4–10 code 7.
                double to = Math.Max(w.From, Math.Min(w.To, b.Mid));
                if (to - cur > 1e-6)
                    c.Intervals.Add(new StrataInterval { From = cur, To = to, Code = underCode });
                // cur only moves forward, so a boundary behind it cannot create a backward
                // interval.
                if (to > cur) cur = to;
                underCode = b.Code;
            }
            // Ghi chú "..." trên thành thuộc đá chính giữa khoảng đó
            foreach (var s in c.Intervals)
            {
                var mid = (s.From + s.To) / 2;
                // The first note whose station range, in either order, contains the layer midpoint
                // wins.
                var n = w.Notes.FirstOrDefault(k => mid >= Math.Min(k.From, k.To) && mid <= Math.Max(k.From, k.To));
                if (n != null) s.Note = n.Text.Trim();
            }
            // Dip ghi trên thành — cái đầu là dip chung của cột, các cái sau gán cho lớp chứa lý trình đó
            var dipsOnHeight = w.Dips
                .Select(d => (d.Station, a: FaceMath.ParseAngles(d.Text)))
                .Where(d => d.a.HasValue && d.a.Value.Angle.HasValue)
                .OrderBy(d => d.Station)
                .ToList();
            // Dips are sorted by station, so the column default comes from the lowest-station dip
            // that has a parsed angle.
            if (dipsOnHeight.Count > 0)
            {
                c.DipAzimuth = dipsOnHeight[0].a.Value.Azimuth ?? c.DipAzimuth;
                c.Dip = dipsOnHeight[0].a.Value.Angle.Value;
                foreach (var d in dipsOnHeight.Skip(1))
                {
                    // Layer bounds are inclusive, so a dip on a shared boundary goes to the
                    // earlier layer, and a dip outside every layer is ignored.
                    var layer = c.Intervals.FirstOrDefault(i => d.Station >= i.From && d.Station <= i.To);
                    if (layer != null)
                    {
                        layer.DipAzimuth = d.a.Value.Azimuth;
                        layer.Dip = d.a.Value.Angle;
                    }
                }
            }
            // Phương vị ghi trên thành + dốc lò (độ dốc đoạn lý trình nối ngoài của thành)
            var ngoài = w.Bearings.Select(b => FaceMath.ParseAngles(b.Text)).FirstOrDefault(a => a.HasValue);
            // Only the first bearing that parses is used; otherwise DriftAzimuth keeps its
            // default.
            if (ngoài.HasValue) c.DriftAzimuth = ngoài.Value.Azimuth ?? ngoài.Value.Angle!.Value;
            var duyệt = w.Points.OrderBy(p => p.Station).ToList();
            // Slope uses only the first and last points by station, taking the arctangent of rise
            // over run in degrees, rounded to two places. Example: Z 0 at station 0 and Z 5 at
            // station 100 give atan(0.05) ≈ 2.86°. With fewer than two points or zero run, the
            // slope stays 0.
            if (duyệt.Count >= 2 && duyệt[duyệt.Count - 1].Station - duyệt[0].Station > 1e-6)
                c.Slope = Math.Round(Math.Atan((duyệt[duyệt.Count - 1].Z - duyệt[0].Z)
                    / (duyệt[duyệt.Count - 1].Station - duyệt[0].Station)) * 180.0 / Math.PI, 2);
            return c;
        }

        /// <summary>Cosin góc giữa phương vị lò và phương vị dốc của lớp (chế độ Phi/Strike: ±sin góc với đường phương): >0 vào theo chiều dip, &lt;0 vào ngược dip.</summary>
        private double CosDelta(StrataInterval i)
        {
            // In Phi/Strike mode one angle serves every layer: StrikeAngle 90 gives ±1, a drift
            // straight along dip, and 0 gives 0, a drift along strike.
            if (!UseAzimuths)
                return (TowardDip ? 1 : -1) * Math.Sin(StrikeAngle * Math.PI / 180);
            // A null layer, as passed through StationUp, falls back to the column's DipAzimuth.
            double da = i?.DipAzimuth ?? DipAzimuth;
            return Math.Cos((DriftAzimuth - da) * Math.PI / 180);
        }
        /// <summary>Trục · pháp tuyến (Dot) — dip Azimuth (hoặc lớp) và Drift Azimuth là các độ phương vị.</summary>
        public double AxisDotNormal(StrataInterval i = null)
            => StrataMath.AxisDotNormal(i?.Dip ?? Dip, CosDelta(i), Slope);

        /// <summary>Bảng tính (theo Dip) — khớp VGLtools: Length · Dip · Phi · Thickness · Vertical.</summary>
        public List<StrataCalcRow> Rows() => Intervals.OrderBy(i => i.From).Select(i =>
        {
            double len = Math.Abs(i.To - i.From);
            double dip = i.Dip ?? Dip;
            var dot = AxisDotNormal(i);
            // Phi is the angle between the drift axis and the bed plane; the clamp keeps Asin
            // defined when rounding pushes |dot| slightly above 1.
            double phi = Math.Asin(Math.Min(1.0, Math.Abs(dot))) * 180 / Math.PI;
            // Example: length 10, dip 30, drift heading along the dip azimuth, slope 0 gives dot =
            // sin 30° = 0.5, thickness 5, Phi 30° and vertical 5 / cos 30° ≈ 5.77.
            double th = len * Math.Abs(dot);
            // Vertical is left null for beds at about 90° dip, where dividing by the cosine would
            // blow up.
            double? v = dip < 89.999 ? th / Math.Cos(dip * Math.PI / 180) : null;
            // NaN marks that no dip azimuth applies in Phi/Strike mode.
            double az = UseAzimuths ? (i.DipAzimuth ?? DipAzimuth) : double.NaN;
            return new StrataCalcRow(i, len, dip, az, phi, th, v);
        }).ToList();

        /// <summary>
        /// Rebuilds the full row list on every read.
        /// </summary>
        public double Total => Rows().Sum(r => r.Thickness);

        /// <summary>
        /// Uses column-wide dip and azimuth only; a non-negative product means increasing station
        /// moves along the bed's upward normal, or parallel to the bed.
        /// </summary>
        public bool StationUp => AxisDotNormal() >= 0;
    }

    public static class StrataMath
    {
        /// <summary>
        /// Dot product of the drift-axis unit vector with the bed's upward unit normal: horizontal
        /// parts meet through cosDelta and vertical parts through sin(slope). Its absolute value is
        /// the true thickness per metre of drift.
        /// </summary>
        public static double AxisDotNormal(double dip, double cosDelta, double slope)
        {
            double d = dip * Math.PI / 180, s = slope * Math.PI / 180;
            return Math.Sin(d) * Math.Cos(s) * cosDelta + Math.Cos(d) * Math.Sin(s);
        }
        public static double TrueThickness(double length, double dip, double dipAzimuth, double driftAzimuth, double slope)
        {
            // Same as the column's azimuth mode, but for a single interval with no per-layer
            // overrides.
            double cos = Math.Cos((driftAzimuth - dipAzimuth) * Math.PI / 180);
            return Math.Abs(length) * Math.Abs(AxisDotNormal(dip, cos, slope));
        }
        public static double TrueThicknessByStrike(double length, double dip, double strikeAngle,
            bool towardDip, double slope)
        {
            // Mirrors the Phi/Strike branch of CosDelta.
            double cos = (towardDip ? 1 : -1) * Math.Sin(strikeAngle * Math.PI / 180);
            return Math.Abs(length) * Math.Abs(AxisDotNormal(dip, cos, slope));
        }
    }
}
