/*
 * Keeps a table of tolerance limits keyed by stable string constants, lets user overrides replace
 * individual entries, and turns a limit into display text. LimitKeys.Defaults builds the default
 * records through the helper L, which puts the standard's name in front of each clause number.
 * ShaftLimits loads those defaults into a case-insensitive dictionary and then lays valid
 * overrides on top of them. Its indexer, Get, Clause, All and Text all read from that one
 * dictionary. Keys are the only link between saved overrides and the defaults, so an override
 * whose key is not in the table is ignored by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Khóa tra hạn sai trong bảng <see cref="ToleranceLimit"/> (tiêu chuẩn TCVN 10673:2015, Đo vẽ mỏ hầm lò).
/// <para>Trị tùy chỉnh được khớp theo khóa nên khóa PHẢI là hằng số ổn định, không dịch:
/// đổi khóa = mất trị tùy chỉnh đã lưu.</para>
/// </summary>
public static class LimitKeys
{
    // ==== 9.1.2 Định hướng qua MỘT giếng đứng ====
    public const string Depth = "dh.depth";
    /// <summary>
    /// Every key here must appear in Defaults, because ShaftLimits looks keys up with the
    /// dictionary indexer, which throws KeyNotFoundException for a key it does not hold.
    /// </summary>
    public const string PlumbTwo = "dh.plumb";

    // ==== 9.2.11 Tam giác liên hệ ====
    public const string GammaMax = "dh.gamma";
    public const string SmallMax = "dh.small";
    /// <summary>
    /// Default 20°. Going by its entry name, α is solved with the sine rule when it is below this
    /// angle.
    /// </summary>
    public const string SineMax = "dh.sine";
    /// <summary>
    /// The entry name gives m_α = (a/c)·m_γ. For example, a/c = 0.5 with m_γ = 7" gives 3.5", well
    /// inside the 20" default.
    /// </summary>
    public const string MAlpha = "dh.malpha";   // 9.2.11.4

    public const string MGamma = "dh.mgamma";   // 9.2.11.5
    public const string EpsClosure = "dh.eps";
    public const string Rounds = "dh.rounds";
    public const string SideCount = "dh.sides_n";
    public const string SideSpread = "dh.sides_spread";

    /// <summary>
    /// CTop and CBottom limit the gap between c computed by the cosine rule from a, b and γ and c
    /// measured directly: 3 mm on the surface and 5 mm underground.
    /// </summary>
    public const string CTop = "dh.c_top";
    public const string CBottom = "dh.c_bottom";
    public const string CDiff = "dh.c_diff";     // 9.2.6 khoảng cách 2 dây dọi
    public const string Transfer = "dh.transfer";

    /// <summary>
    /// Default 3'. The entry name says the limit is divided by √n for n levels, so for 4 levels it
    /// becomes 3'/2 = 1.5'.
    /// </summary>
    public const string TwoRuns = "dh.two";        // 9.1.2 — 2 lần chiếu độc lập QUA GIẾNG ĐỨNG

    // ==== Hai giếng đứng song song (dự báo) ====
    public const string AbAzimuth = "dh.ab";   // 9.3.2 SSTP φAB
    public const string FirstSide = "dh.k";    // 9.3.2 SSTP cạnh định hướng Mα – K dưới hầm

    public const string Approach = "dh.approach";   // 6.1.3 mốc tiệm cận miệng giếng / cửa lò
    public const string Incline  = "dh.incline";    // 9.5.1 giếng nghiêng ≤ 70°

    // ---- 9.5 Định hướng bằng con quay ----
    public const string GyroTwo  = "dh.gyro_two";
    /// <summary>
    /// GyroMin and GyroMax bound the spacing of two orientation sides on one level to a band, 300 m
    /// to 500 m by default.
    /// </summary>
    public const string GyroMin  = "dh.gyro_min";
    public const string GyroMax  = "dh.gyro_max";

    /// <summary>6.4.7 (20) Chênh giữa 2 lần định hướng độc lập lưới đo vẽ phân tầng.</summary>
    public const string Sublevel    = "dh.sublevel";

    // ==== 10.1 Chuyền cao xuống giếng ====
    public const string CcStation = "cc.station";
    /// <summary>
    /// CcShaftA and CcShaftB are the A and B of Δh ≤ A + B·H. For a 500 m shaft with the defaults
    /// this gives 10 + 0.2·500 = 110 mm.
    /// </summary>
    public const string CcShaftA  = "cc.shaft_a";
    public const string CcShaftB  = "cc.shaft_b";
    public const string CcIncline = "cc.incline";
    public const string CcVertAcc = "cc.vert";

    // ==== 10.2 Lượng giác và thủy chuẩn kỹ thuật ====
    public const string CcTrigStation = "cc.trig_station";
    /// <summary>
    /// CcTrigStation is a per-metre factor. With the default 0.05 cm/m and l = 60 m, the limit is 3
    /// cm.
    /// </summary>
    public const string CcTrigSide    = "cc.trig_side";
    public const string CcLevelDist   = "cc.lev_dist";
    public const string CcLevelTwo    = "cc.lev_two";
    /// <summary>
    /// CcLevelRoute is the factor in K·√L with L in km. With the default 50 mm and a 4 km route,
    /// the limit is 100 mm.
    /// </summary>
    public const string CcLevelRoute  = "cc.lev_route";

    // ==== Đối hướng (7.4) ====
    public const string HtAcross = "dt.across";   // sai số chập lò cho phép (ngang)
    /// <summary>
    /// HtAcross and HtHeight are marked provisional in Defaults, so Text adds the provisional
    /// suffix to their display text unless a user override replaces them.
    /// </summary>
    public const string HtHeight = "dt.height";   // (độ cao)
    public const string HtFactor = "dt.factor";   // hệ số dự kiến
    public const string HtMarks  = "dt.m50";      // < 50 m — mốc cho hướng 2 phía
    /// <summary>
    /// The notice thresholds are 20, 7 and 3 m. All of them fall inside the 50 m distance at which
    /// both headings must have X, Y, Z marks.
    /// </summary>
    public const string HtNotice1 = "dt.m20";     // < 20 m — báo lần 1 bằng văn bản
    public const string HtNotice2 = "dt.m7";      // <  7 m — báo lần 2
    public const string HtNotice3 = "dt.m3";      // <  3 m — báo lần 3

    /// <summary>
    /// Joined by L in front of every clause number, so Clause returns, for example, the standard's
    /// name followed by "9.2.2".
    /// </summary>
    private const string T = "TCVN 10673:2015";

    /// <summary>Bảng mặc định. Mỗi trị ghi kèm số hiệu mục TCVN 10673:2015.</summary>
    public static List<ToleranceLimit> Defaults()
    {
        // Builds a fresh list on every call, so callers may change it freely. The order of entries
        // is the order in which ShaftLimits.All returns them.
        return new List<ToleranceLimit>
        {
            L(Depth,       "Định hướng qua một giếng: chiều sâu giếng lớn nhất",            500,   "m", "9.2.2"),
            L(PlumbTwo,    "Vị trí dây dọi theo 2 lần chiếu độc lập lệch nhau",             5,     "cm", "9.1.4"),
            L(GammaMax,    "Tam giác liên hệ: góc γ tại trạm lớn nhất",                     3,     "°", "9.2.11.2",
              note: "Tiêu chuẩn ghi γ, α nhỏ nhất (2° – 3°)."),
            L(SmallMax,    "Tam giác liên hệ: góc nhỏ α (tại dây xa) lớn nhất",             3,     "°", "9.2.11.2"),
            L(SineMax,     "Góc α giải bằng định lý sin khi nhỏ hơn",                       20,    "°", "9.2.11.3"),
            L(MAlpha,      "SSTP góc tính α = (a/c)·m_γ",                                   20,    "\"", "9.2.11.4 (26)"),
            L(MGamma,      "SSTP đo góc γ tại trạm",                                        7,     "\"", "9.2.11.5"),
            L(EpsClosure,  "Hiệu (ε − δ − γ)",                                              20,    "\"", "9.2.11.5"),
            L(Rounds,      "Chênh trị số góc γ giữa các vòng đo",                           10,    "\"", "9.2.11.5"),
            L(SideCount,   "Số lần đo mỗi cạnh tam giác liên hệ, ít nhất",                  5,     "lần", "9.2.11.6"),
            L(SideSpread,  "Chênh giữa các lần đo một cạnh tam giác liên hệ",               50,    "mm", "9.2.11.6", prov: true,
              note: "Bản in ghi ±50 mm — lớn bất thường so với đọc đến mm, nghi lỗi in; chờ phòng chốt."),
            L(CTop,        "c tính (a² + b² − 2ab·cos γ) so với c đo — mặt đất",             3,     "mm", "9.2.11.7"),
            L(CBottom,     "c tính so với c đo — dưới hầm",                                  5,     "mm", "9.2.11.7"),
            L(CDiff,       "Khoảng cách 2 dây dọi trên mặt đất và dưới hầm chênh nhau",      2,     "mm", "9.2.6"),
            L(Transfer,    "SSTP chuyền phương vị xuống cạnh khởi tính dưới hầm",           30,    "\"", "9.2.10"),
            L(TwoRuns,     "Định hướng qua giếng đứng: 2 lần độc lập lệch nhau (n mức: chia √n)", 3, "'", "9.1.2"),
            L(AbAzimuth,   "Hai giếng: SSTP phương vị đường nối 2 dây dọi (dự báo)",          60,    "\"", "9.3.2"),
            L(FirstSide,   "Hai giếng: SSTP cạnh định hướng dưới hầm M_αK (dự báo)",          20,    "\"", "9.3.2"),
            L(Approach,    "Mốc tiệm cận cách miệng giếng / cửa lò lớn nhất",                300,   "m", "6.1.3"),
            L(Incline,     "Giếng nghiêng dốc hơn — không định hướng bằng đường chuyền qua giếng", 70, "°", "9.5.1"),
            L(GyroTwo,     "Con quay: 2 lần độc lập một cạnh lệch nhau",                    2,     "'", "9.5.4"),
            L(GyroMin,     "Con quay: khoảng cách 2 cạnh định hướng trên một mức, nhỏ nhất", 300,  "m", "9.5.2"),
            L(GyroMax,     "Con quay: khoảng cách 2 cạnh định hướng trên một mức, lớn nhất", 500,  "m", "9.5.2"),
            L(Sublevel,    "Định hướng lưới đo vẽ phân tầng: 2 lần độc lập lệch nhau (n phân tầng: chia √n)", 14, "'", "6.4.7 (20)"),
            L(CcStation,   "Chuyền cao: chênh hiệu số độ cao trong cùng trạm",              3,     "mm", "10.1.2"),
            L(CcShaftA,    "Giếng đứng: 2 lần độc lập Δh ≤ A + B·H — hệ số A",             10,    "mm", "10.1.3"),
            L(CcShaftB,    "Giếng đứng: 2 lần độc lập Δh ≤ A + B·H — hệ số B (H sâu giếng, m)", 0.2, "mm/m", "10.1.3"),
            L(CcIncline,   "Giếng nghiêng: 2 lần (đi – về) Δh ≤ K·√(n₁ + n₂) — hệ số K",   10,    "mm", "10.1.3"),
            L(CcVertAcc,   "Lượng giác: độ chính xác đo góc đứng của máy, không kém",       30,    "\"", "10.2.1.1"),
            L(CcTrigStation,"Lượng giác: chênh cao đi – về mỗi trạm ≤ hệ số × l (l mét)",   0.05,  "cm/m", "10.2.1.4"),
            L(CcTrigSide,  "Lượng giác: cạnh đo đi – về lệch nhau",                         3,     "mm", "10.2.1.3"),
            L(CcLevelDist, "Thủy chuẩn: khoảng cách máy – 2 mia chênh nhau",                5,     "m", "10.2.2.3"),
            L(CcLevelTwo,  "Thủy chuẩn: 2 mặt mia / 2 chiều cao máy — chênh hiệu số độ cao", 5,    "mm", "10.2.2.4"),
            L(CcLevelRoute,"Thủy chuẩn kỹ thuật trong lò: khép tuyến ≤ hệ số·√L (L km)",   50,    "mm", "10.2.2.5"),
            L(HtAcross,    "Đối hướng: sai số chập lò cho phép theo hướng ngang (vuông góc trục)", 0.15, "m", "7.4.2", prov: true,
              note: "TCVN không ghi trị số — tạm lấy ±0,15 m theo tài liệu tham khảo; phòng / thiết kế chốt."),
            L(HtHeight,    "Đối hướng: sai số chập lò cho phép theo độ cao",                0.15,  "m", "7.4.2", prov: true,
              note: "TCVN không ghi trị số — tạm ±0,15 m; phòng / thiết kế chốt."),
            L(HtFactor,    "Đối hướng: sai số dự kiến = hệ số × sai số tổng hợp",           3,     "lần", "7.4.2"),
            L(HtMarks,     "Đối hướng: 2 gương cách nhau — mốc cho hướng 2 phía phải có X, Y, Z", 50,  "m", "7.4.4"),
            L(HtNotice1,   "Đối hướng: báo bằng văn bản lần 1 khi 2 gương cách nhau",       20,    "m", "7.4.5"),
            L(HtNotice2,   "Đối hướng: báo lần 2 khi 2 gương cách nhau",                    7,     "m", "7.4.5"),
            L(HtNotice3,   "Đối hướng: báo lần 3 khi 2 gương cách nhau",                    3,     "m", "7.4.5"),
        };
    }

    /// <summary>Tạo một hạn sai; số hiệu mục được ghép sau tên tiêu chuẩn.</summary>
    private static ToleranceLimit L(string key, string name, double v, string unit, string clause, bool prov = false, string note = "") =>
        new ToleranceLimit { Key = key, Name = name, Value = v, Unit = unit, Clause = $"{T} {clause}", Provisional = prov, Note = note };
}

/// <summary>Tra hạn sai theo khóa (từ bảng mặc định + trị tùy chỉnh của người dùng).</summary>
public sealed class ShaftLimits
{
    /// <summary>
    /// Case-insensitive, so a key matches its entry whatever the letter case, both for lookups and
    /// for override keys.
    /// </summary>
    private readonly Dictionary<string, ToleranceLimit> _map = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null or empty custom sequence leaves the table exactly as in Defaults.
    /// </summary>
    public ShaftLimits(IEnumerable<ToleranceLimit>? custom = null)
    {
        // Defaults are loaded first so that every key exists before overrides are applied. A
        // custom record replaces the whole entry, including its name, unit and clause. Custom
        // entries with unknown keys or values ≤ 0 are skipped, and if a key repeats, the last one
        // wins.
        foreach (ToleranceLimit d in LimitKeys.Defaults()) _map[d.Key] = d;
        // Trị tùy chỉnh chỉ thay bản ghi chuẩn khi khóa có trong bảng và trị dương.
        if (custom != null)
            foreach (ToleranceLimit c in custom)
                if (_map.ContainsKey(c.Key) && c.Value > 0)
                    _map[c.Key] = c;
    }

    /// <summary>Trị hạn sai theo khóa.</summary>
    public double this[string key] => _map[key].Value;

    /// <summary>Toàn bộ bảng hiện hành, theo thứ tự của bảng mặc định.</summary>
    public IEnumerable<ToleranceLimit> All() => LimitKeys.Defaults().Select(d => _map[d.Key]);

    /// <summary>Bản ghi hạn sai đầy đủ (mã + tên + trị + đơn vị + dẫn đến mục TCVN).</summary>
    public ToleranceLimit Get(string key) => _map[key];

    /// <summary>Viện dẫn số hiệu mục tiêu chuẩn của hạn sai.</summary>
    public string Clause(string key) => _map[key].Clause;

    /// <summary>Câu điều kiện để HIỂN THỊ: «≤ 5 cm», «≤ 10 mm».</summary>
    public string Text(string key, string op = "≤")
    {
        // Throws KeyNotFoundException for an unknown key, like the indexer, Get and Clause.
        var l = _map[key];
        // Angle units (seconds, minutes, degrees) sit directly against the number, as in "≤ 3'".
        // Other units get a space, as in "≤ 5 cm".
        string sep = l.Unit is "\"" or "'" or "°" ? "" : " ";
        // The invariant culture with "0.###" always prints a dot, keeps at most three decimals and
        // drops trailing zeros. For HtAcross this gives "≤ 0.15 m (tạm)", and 0.2 prints as "0.2".
        return $"{op} {l.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}{sep}{l.Unit}"
             + (l.Provisional ? " (tạm)" : "");
    }

    /// <summary>Bảng hạn sai mặc định, không có trị tùy chỉnh.</summary>
    public static ShaftLimits Default { get; } = new();
}
