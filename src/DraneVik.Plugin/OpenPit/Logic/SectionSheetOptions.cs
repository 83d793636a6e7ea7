/*
 * Holds the settings for laying out a set of cross-sections on paper sheets, turns the paper name
 * and orientation into a width and height in millimetres, and lists out-of-range values before the
 * drawing is made. Validate returns messages instead of throwing, so the caller decides whether to
 * stop. PaperMm never fails because an unknown name falls back to A1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Cấu hình trang vẽ "ảnh mặt cắt": khung giấy, khung tên, hai bảng và bố cục
/// lưới cho một bộ mặt cắt.
/// </summary>
public sealed class SectionSheetOptions
{
    public bool Enabled { get; set; }

    // ── Trang ─────────────────────────────────────────────────────────
    public string Paper { get; set; } = "A1";
    public bool Portrait { get; set; } = true;
    public double MarginMm { get; set; } = 10;
    public double BandMm { get; set; } = 8;
    public double GapMm { get; set; } = 8;
    public string Title { get; set; } = "";

    // ── Bảng ──────────────────────────────────────────────────────────
    public SheetTableStyle TableStyle { get; set; }
    public bool AreaCell { get; set; } = true;
    public bool DetailTable { get; set; } = true;
    public bool LevelTable { get; set; } = true;
    public double ReserveW { get; set; } = 180;
    public double ReserveH { get; set; } = 60;

    // ── Lưới ──────────────────────────────────────────────────────────
    public bool MakeLayout { get; set; } = true;

    /// <summary>Khổ giấy, mm.</summary>
    public static readonly (string Paper, double W, double H)[] Papers =
    {
        ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420),
        ("A3", 420, 297), ("A4", 297, 210),
    };

    public (double W, double H) PaperMm()
    {
        // Names are matched with ordinal, case-sensitive equality, so "a1" is not found.
        var pp = Papers.FirstOrDefault(x => x.Paper == Paper);
        // A failed lookup returns the default tuple, whose Paper is null. Index 1 is A1, so an
        // unknown name gives 841 × 594.
        if (pp.Paper == null) pp = Papers[1];
        // Orientation only decides which side is longer. For A3, portrait gives (297, 420) and
        // landscape gives (420, 297).
        return Portrait ? (Math.Min(pp.W, pp.H), Math.Max(pp.W, pp.H))
                        : (Math.Max(pp.W, pp.H), Math.Min(pp.W, pp.H));
    }

    /// <summary>Kiểm tra biên trước khi sinh bản vẽ.</summary>
    public List<string> Validate()
    {
        var msg = new List<string>();
        if (Papers.All(x => x.Paper != Paper))
            msg.Add($"Khổ giấy {Paper} không có (A0 … A4).");
        if (MarginMm < 0 || MarginMm > 50) msg.Add("Lề giấy 0 – 50 mm.");
        if (BandMm < 0 || BandMm > 40) msg.Add("Dải khung 0 – 40 mm.");
        if (GapMm < 0 || GapMm > 60) msg.Add("Khoảng hở giữa mặt cắt 0 – 60 mm.");
        if (ReserveW < 0 || ReserveH < 0) msg.Add("Chỗ chừa khung tên không được âm.");
        // K must be exactly 0, which turns it off, or lie between 1 and 3. Values 0.5 and 3.5 are
        // rejected, while 0 and 1.2 pass.
        if (FillSwell < 0 || (FillSwell > 0 && FillSwell < 1) || FillSwell > 3)
            msg.Add("Hệ số nở rời K: 0 (không dùng) hoặc 1 – 3.");
        return msg;
    }

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the clone shares the DetailAt and LevelAt arrays
    /// with the original.
    /// </summary>
    public SectionSheetOptions Clone() => (SectionSheetOptions)MemberwiseClone();

    // ── Bộ mặt cắt ─────────────────────────────────────────────────────

    /// <summary>Hệ số nở rời <c>K</c>. <c>0</c> = không dùng.</summary>
    public double FillSwell { get; set; }

    /// <summary>Tung độ mặt cắt chi tiết.</summary>
    public double[]? DetailAt { get; set; }

    /// <summary>Tung độ ngưỡng diện tích.</summary>
    public double[]? LevelAt { get; set; }

    /// <summary>Số tờ.</summary>
    public int SheetCount { get; set; }
}
