/*
 * Holds a drill hole's collar, status and ordered log rows, and derives its other views from those
 * rows on each call. Intervals turns consecutive rows into depth spans. Seams groups those spans
 * into runs by seam name and counts partings. Trajectory walks the rows from the collar with
 * averaged angles to build 3D points, which the static At interpolates. HoleStatuses converts
 * status to and from text, and BoreProblem formats file-check messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>
/// Một khoảng đo (from–to) trên cột địa tầng của một hố khoan.
/// </summary>
public sealed record BoreInterval(double From, double To, int Code, string Seam, double Deviation, double Azimuth)
{
    /// <summary>
    /// Always positive for intervals built by Intervals, which skips pairs whose depth does not
    /// increase.
    /// </summary>
    public double Length => To - From;
}

/// <summary>
/// Một vỉa mà hố khoan cắt qua: các khoảng liên tiếp cùng vỉa (than + đá kẹp) gom thành một cụm.
/// Bề dày là độ sâu đo theo trục khoan.
/// </summary>
/// <param name="Intervals">Các khoảng khoan cùng vỉa.</param>
public sealed record SeamHit(string Seam, double Roof, double Floor, double CoalLength, int PartingCount,
    IReadOnlyList<BoreInterval> Intervals)
{
    /// <summary>Bề dày biểu kiến (trên trục khoan) từ nóc đến sàn.</summary>
    public double Length => Floor - Roof;
    /// <summary>Phần khoan cắt qua đá kẹp (không phải than).</summary>
    public double PartingLength => Length - CoalLength;
}

/// <summary>
/// Một điểm trên quỹ đạo lỗ khoan.
/// </summary>
public readonly record struct BorePoint(double Depth, double X, double Y, double Z);

/// <summary>
/// Quy đổi trạng thái hố khoan giữa mã, chữ hiển thị và giá trị nhập.
/// Việc đọc chuỗi nhận cả chữ lẫn số (0/1/2).
/// </summary>
public static class HoleStatuses
{
    public static readonly HoleStatus[] All =
        [HoleStatus.Drilled, HoleStatus.InProgress, HoleStatus.Planned];

    /// <summary>
    /// The default arm covers Drilled and any other value.
    /// </summary>
    public static string Name(HoleStatus s) => s switch
    {
        HoleStatus.InProgress => "Đang thi công",
        HoleStatus.Planned => "Phương án",
        _ => "Đã khoan",
    };

    /// <summary>Nhãn ngắn để hiện trên hình vẽ, kèm năm khi biết (vd "TC 2026").</summary>
    public static string Short(HoleStatus s, int? year) => s switch
    {
        HoleStatus.InProgress => "TC" + (year is { } y ? " " + y : ""),
        HoleStatus.Planned => "PA" + (year is { } yy ? " " + yy : ""),
        _ => "",
    };

    /// <summary>Đọc trạng thái từ chuỗi. null khi không nhận rõ — để người gọi giữ giá trị cũ.</summary>
    public static HoleStatus? Parse(string? s)
    {
        string t = BoreholeTable.Plain(s);
        if (t.Length == 0)
        {
            return null;
        }

        // Checks run in order and the first match wins, so text containing both "thi cong" and "da
        // khoan" gives InProgress.
        if (t.Contains("thi cong") || t is "tc" or "dang khoan" or "1")
        {
            return HoleStatus.InProgress;
        }

        if (t.Contains("phuong an") || t.Contains("du kien") || t is "pa" or "2")
        {
            return HoleStatus.Planned;
        }

        if (t.Contains("da khoan") || t is "dk" or "khoan" or "hoan thanh" or "0")
        {
            return HoleStatus.Drilled;
        }

        return null;
    }
}

/// <summary>
/// Một hố khoan: vị trí miệng, trạng thái và cột địa tầng.
/// </summary>
public sealed class Borehole
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public HoleStatus Status { get; set; }
    /// <summary>Năm khoan, nếu biết.</summary>
    public int? Year { get; set; }
    public string Source { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>false với hố chỉ là phương án.</summary>
    [JsonIgnore] public bool Real => Status != HoleStatus.Planned;
    /// <summary>
    /// Expected in increasing depth order: Bottom reads the last row, and Intervals and Trajectory
    /// walk the rows in list order.
    /// </summary>
    public List<BoreRow> Rows { get; set; } = [];
    public List<DipReading> Dips { get; set; } = [];

    /// <summary>Độ sâu đáy cột dữ liệu.</summary>
    [JsonIgnore] public double Bottom => Rows.Count > 0 ? Rows[^1].Depth : 0;

    /// <summary>
    /// Tách các dòng địa tầng thành khoảng đo: mỗi dòng kéo tới độ sâu của dòng kế tiếp,
    /// bỏ qua khoảng không có bề dày.
    /// </summary>
    public List<BoreInterval> Intervals()
    {
        List<BoreInterval> list = [];
        // The last row only closes the previous span; its own code, seam and angles are never
        // used. Rows at depths 0, 2, 2, 5 give [0,2] and [2,5], and the first row at depth 2 is
        // dropped.
        for (int i = 0; i + 1 < Rows.Count; i++)
        {
            BoreRow a = Rows[i];
            if (Rows[i + 1].Depth > a.Depth)
            {
                // Trimming turns a whitespace-only seam name into an empty one, which Seams treats
                // as a break.
                list.Add(new BoreInterval(a.Depth, Rows[i + 1].Depth, a.Code, a.Seam.Trim(),
                    a.Deviation, a.Azimuth));
            }
        }
        return list;
    }

    /// <summary>
    /// Thân liên tục của từng vỉa, nối dọc theo trục khoan.
    /// </summary>
    public List<SeamHit> Seams(Func<int, bool> isCoal, Func<string, string>? canon = null)
    {
        // cur collects consecutive intervals with the same seam name, and flush emits them as one
        // SeamHit.
        List<SeamHit> res = [];
        List<BoreInterval> cur = [];

        void flush()
        {
            if (cur.Count == 0)
            {
                return;
            }
            // Mỗi chuỗi liên tiếp không phải than tính là một lớp đá kẹp.
            int parting = 0;
            // Codes coal, rock, rock, coal, rock give 2 partings. A run that starts with non-coal
            // counts that first layer too.
            for (int i = 0; i < cur.Count; i++)
            {
                if (!isCoal(cur[i].Code) && (i == 0 || isCoal(cur[i - 1].Code)))
                {
                    parting++;
                }
            }
            // The seam name keeps the first interval's spelling. Roof is the first From and Floor
            // is the last To.
            res.Add(new SeamHit(cur[0].Seam, cur[0].From, cur[^1].To,
                cur.Where(c => isCoal(c.Code)).Sum(c => c.Length), parting, [.. cur]));
            // Clearing is only safe because the spread above copied the intervals into a new list.
            cur.Clear();
        }

        foreach (BoreInterval raw in Intervals())
        {
            // Gộp theo tên vỉa chuẩn tắc.
            BoreInterval itv = raw with
            {
                Seam = raw.Seam.Length > 0 && canon is not null ? canon(raw.Seam) : raw.Seam,
            };
            // Đoạn không nhãn cắt đứt thân vỉa.
            if (itv.Seam.Length == 0)
            {
                flush();
                continue;
            }
            // Case-insensitive, so "V10" followed by "v10" stays in one run.
            if (cur.Count > 0 && !string.Equals(cur[^1].Seam, itv.Seam,
                    StringComparison.OrdinalIgnoreCase))
            {
                flush();
            }
            cur.Add(itv);
        }
        // Emits the final run, which no later name change would close.
        flush();
        return res;
    }

    /// <summary>Có dòng nào có góc lệch khác 0 không.</summary>
    [JsonIgnore] public bool Deviated => Rows.Any(r => r.Deviation != 0);

    /// <summary>
    /// Quỹ đạo lỗ khoan, lấy góc trung bình giữa hai dòng liên tiếp cho từng đoạn.
    /// </summary>
    public List<BorePoint> Trajectory(bool useDeviation = true)
    {
        List<BorePoint> pts = [];
        if (Rows.Count == 0)
        {
            return pts;
        }
        double x = X, y = Y, z = Z;
        // Adds the collar as a depth-0 point when the log starts below the surface.
        if (Rows[0].Depth > 0)
        {
            pts.Add(new BorePoint(0, x, y, z));
        }
        BoreRow? prev = null;
        foreach (BoreRow row in Rows)
        {
            // For the first row prev is null, so the segment runs from the collar and uses that
            // row's own angles at both ends.
            double ds = row.Depth - (prev?.Depth ?? 0);
            // A repeated or decreasing depth adds a point at the unchanged position.
            if (ds > 0)
            {
                double dev0 = useDeviation ? (prev ?? row).Deviation : 0;
                double dev = useDeviation ? row.Deviation : 0;
                double th = Rad((dev0 + dev) / 2);
                double az0 = Rad((prev ?? row).Azimuth);
                double az1 = Rad(row.Azimuth);
                // Trung bình góc phương vị theo vector đơn vị của đầu và cuối đoạn.
                double az = Math.Atan2(Math.Sin(az0) + Math.Sin(az1), Math.Cos(az0) + Math.Cos(az1));
                // Deviation is measured from vertical, and an azimuth of 0 moves along +X. With
                // deviation 0, collar Z 100 and a row at depth 10, the result is Z 90.
                x += ds * Math.Sin(th) * Math.Cos(az);  // đông
                y += ds * Math.Sin(th) * Math.Sin(az);  // bắc
                z -= ds * Math.Cos(th);
            }
            pts.Add(new BorePoint(row.Depth, x, y, z));
            prev = row;
        }
        return pts;
    }

    /// <summary>
    /// Nội suy tuyến tính quỹ đạo tại một độ sâu.
    /// </summary>
    public BorePoint At(double depth, bool useDeviation = true) =>
        At(Trajectory(useDeviation), depth);

    /// <summary>
    /// Clamps to the first point above the range and to the last point below it. Points at depth 10
    /// (Z 90) and depth 20 (Z 80) give Z 85 at depth 15.
    /// </summary>
    public static BorePoint At(IReadOnlyList<BorePoint> t, double depth)
    {
        if (t.Count == 0)
        {
            return new BorePoint(depth, 0, 0, 0);
        }
        if (depth <= t[0].Depth)
        {
            return t[0];
        }
        for (int i = 1; i < t.Count; i++)
        {
            if (depth <= t[i].Depth)
            {
                BorePoint a = t[i - 1], b = t[i];
                // Equal depths give k = 0 and avoid dividing by zero.
                double k = b.Depth > a.Depth ? (depth - a.Depth) / (b.Depth - a.Depth) : 0;
                return new BorePoint(depth, a.X + k * (b.X - a.X), a.Y + k * (b.Y - a.Y), a.Z + k * (b.Z - a.Z));
            }
        }
        return t[^1];
    }

    private static double Rad(double deg) => deg * Math.PI / 180.0;
}

/// <summary>Kết quả kiểm tra file — Error nghĩa là từ chối, còn lại là lưu ý.</summary>
public sealed record BoreProblem(string Source, int Line, string Message, bool Error)
{
    /// <summary>
    /// A Line of 0 or less leaves out the line part of the message.
    /// </summary>
    public override string ToString() =>
        $"{Source}{(Line > 0 ? $" dòng {Line}" : "")}: {Message}";
}
