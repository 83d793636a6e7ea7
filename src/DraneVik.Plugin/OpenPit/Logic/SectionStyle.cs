/*
 * Holds one named drawing preset for generated sections, plus the fixed presets a user starts
 * from. Builtins creates new instances on every call, so a preset taken from it can be edited
 * without affecting other copies. Legacy builds a preset from an existing set's sheet settings.
 * Validate reports out-of-range values as messages, and TitleText, NameAt, ThinLines and Kind turn
 * the settings into drawing decisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// One named look for a generated section: frame, lines, names, title, areas, fill, ruler, grid,
/// surface strokes and layout. <b>Gọn để in</b> is the default.
/// </summary>
public sealed class SectionStyle
{
    /// <summary>The default look for a fresh set.</summary>
    public const string GonIn = "Gọn để in";

    /// <summary>Readable singly too: cut marks, set label, full title, station and scale notes,
    /// area card with volume, hatch, rulers on both sides.</summary>
    public const string DayDu = "Đầy đủ để kiểm";

    /// <summary>Report presentation: tinted frame, bolder lines, name at the start only, larger
    /// title, grid ticks, no band.</summary>
    public const string BaoCao = "Trình bày báo cáo";

    /// <summary>The settings a set that predates styles would have carried. Columns come from the
    /// set unless its sheet is enabled.</summary>
    public static SectionStyle Legacy(SectionSet set) => new()
    {
        Name = TruocDay,
        Frame = PlanFrameKind.None,
        LineDash = PlanLineDash.Solid,
        CutMarks = false,
        SetLabel = false,
        Names = PlanNameMode.BothEnds,
        Title = SectionTitleKind.Full,
        TitlePlace = SectionTitlePlace.TopCenter,
        TitleMm = 4.0,
        SubStation = true,
        SubScale = true,
        SubCoal = true,
        SubNotes = true,
        Area = set.Sheet.Enabled && set.Sheet.AreaCell ? SectionAreaDisplay.Table : SectionAreaDisplay.Card,
        Fill = SectionFillMode.Hatch,
        Columns = set.Sheet.Enabled ? 0 : set.Columns,
        Legend = false,
        FrameWidth = SectionFrameWidth.ByLine,
    };

    /// <summary>
    /// Builtin looks presets up by this name; a fresh style takes the default preset's name.
    /// </summary>
    public string Name { get; set; } = GonIn;

    /// <summary>
    /// Frame corner glyphs.
    /// </summary>
    public PlanFrameKind Frame { get; set; } = PlanFrameKind.LineEnds;

    /// <summary>
    /// Validate keeps this within 0–3 mm.
    /// </summary>
    public double FrameWidthMm { get; set; } = 0.5;

    public PlanLineDash LineDash { get; set; } = PlanLineDash.DashDot;

    /// <summary>Cut marks on the section.</summary>
    public bool CutMarks { get; set; } = true;

    /// <summary>
    /// Name every `NameEvery`-th entity, and always both ends.
    /// </summary>
    public int NameEvery { get; set; } = 1;

    public double NameMm { get; set; } = 3.5;

    public bool SetLabel { get; set; } = true;

    public SectionTitleKind Title { get; set; } = SectionTitleKind.Short;

    public SectionTitlePlace TitlePlace { get; set; } = SectionTitlePlace.TopLeft;

    public double TitleMm { get; set; } = 3.5;

    public SectionFillMode Fill { get; set; } = SectionFillMode.Tint;

    /// <summary>ACI colors: red cut, green fill.</summary>
    public short CutColor { get; set; } = 1;

    public short FillColor { get; set; } = 3;

    /// <summary>Each ward's strata, banded beneath its sections.</summary>
    public bool Band { get; set; } = true;

    /// <summary>
    /// Stroke widths of the earlier and the later surface.
    /// </summary>
    public double BeforeWidthMm { get; set; } = 0.2;

    public double AfterWidthMm { get; set; } = 0.2;

    public bool Legend { get; set; } = true;

    /// <summary>
    /// Every member is a value type or a string, so the memberwise copy does not share state with
    /// its source.
    /// </summary>
    public SectionStyle Clone() => (SectionStyle)MemberwiseClone();

    /// <summary>A zero line width draws hairlines.</summary>
    public bool ThinLines => LineWidthMm <= 1e-9;

    /// <summary>The factory presets.</summary>
    public static List<SectionStyle> Builtins() => new()
    {
        new SectionStyle(),
        new SectionStyle { Name = DayDu, Frame = PlanFrameKind.LineEnds, CutMarks = true, SetLabel = true,
            Title = SectionTitleKind.Full, TitlePlace = SectionTitlePlace.TopCenter, TitleMm = 4.0, SubStation = true, SubScale = true, SubCoal = true, SubNotes = true,
            Area = SectionAreaDisplay.Card, AreaVolume = true, Fill = SectionFillMode.Hatch, Ruler = SectionRulerSide.Both },
        new SectionStyle { Name = BaoCao, Frame = PlanFrameKind.LineEnds, FrameTint = true, FrameWidthMm = 0.7, LineWidthMm = 0.35, LineDash = PlanLineDash.Solid,
            Names = PlanNameMode.StartOnly, NameMm = 4.5, CutMarks = true, SetLabel = true, Title = SectionTitleKind.Short, TitlePlace = SectionTitlePlace.TopCenter, TitleMm = 5.0,
            Area = SectionAreaDisplay.Card, Fill = SectionFillMode.Tint, Grid = SectionGridMode.Ticks, Band = false,
            BeforeWidthMm = 0.35, AfterWidthMm = 0.5 },
        new SectionStyle { Name = BangDuoi, Title = SectionTitleKind.Full, TitlePlace = SectionTitlePlace.TopCenter,
            TitleMm = 4.0, Area = SectionAreaDisplay.Table, AreaVolume = false,
            Fill = SectionFillMode.Hatch, Ruler = SectionRulerSide.Both, Grid = SectionGridMode.Full },
    };

    /// <summary>Areas in a table, hatch on the cuts, rulers on both sides, full grid.</summary>
    public const string BangDuoi = "Bảng dưới mặt cắt";

    /// <summary>
    /// Returns a new instance each call, or null if no preset has that name. Names compare by
    /// exact, case-sensitive match.
    /// </summary>
    public static SectionStyle? Builtin(string name) => Builtins().FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// Legacy gives styles this name; Builtins has no preset with it, so Builtin never returns one.
    /// </summary>
    public const string TruocDay = "Như bản trước 2.9";

    /// <summary>Every violation, in field terms.</summary>
    public List<string> Validate()
    {
        // An empty list means the style passes; each failing check adds a message.
        var v = new List<string>();
        if (FrameWidthMm is < 0 or > 3) v.Add("Độ dày đường bao 0 – 3 mm.");
        if (LineWidthMm is < 0 or > 2) v.Add("Độ dày nét tuyến 0 – 2 mm.");
        if (NameEvery is < 1 or > 100) v.Add("Ghi tên cách 1 – 100 tuyến.");
        if (NameMm is < 1 or > 20) v.Add("Cỡ chữ tên tuyến 1 – 20 mm.");
        if (TitleMm is < 1 or > 20) v.Add("Cỡ chữ tiêu đề mặt cắt 1 – 20 mm.");
        if (Columns is < 0 or > 10) v.Add("Số mặt cắt / hàng (số cột) 0 (tự động) – 10.");
        // The two surface widths share one message, and the two gaps share another.
        if (BeforeWidthMm is < 0 or > 2 || AfterWidthMm is < 0 or > 2) v.Add("Độ dày đường bề mặt 0 – 2 mm.");
        if (GapXMm is < 0 or > 100 || GapYMm is < 0 or > 100) v.Add("Khoảng hở giữa mặt cắt 0 – 100 mm.");
        // 0 is allowed for the surface, frame and line colors, but cut and fill colors must be
        // 1–255. Each bad color adds its own message, so two bad colors repeat the text.
        foreach (var c in new[] { BeforeColor, AfterColor })
            if (c is < 0 or > 255) v.Add("Màu đường bề mặt 0 (mặc định) – 255.");
        foreach (var c in new[] { FrameColor, LineColor })
            if (c is < 0 or > 255) v.Add("Màu 0 (theo hệ) – 255.");
        foreach (var c in new[] { CutColor, FillColor }) if (c is < 1 or > 255) v.Add("Màu tô 1 – 255.");
        return v;
    }

    /// <summary>
    /// A title kind outside the four listed gives an empty title.
    /// </summary>
    public string TitleText(SectionSet set, SectionLine line) => Title switch
    {
        SectionTitleKind.Full => $"MẶT CẮT {set.Title(line)}",
        SectionTitleKind.Short => $"Mặt cắt {set.Title(line)}",
        SectionTitleKind.Code => $"MC {set.Title(line)}",
        SectionTitleKind.NameOnly => set.Title(line),
        _ => "",
    };

    /// <summary>Where the name is drawn at all: the ends are always named.</summary>
    public bool NameAt(int i, int count)
        => Names != PlanNameMode.None && (i == 0 || i == count - 1 || i % Math.Max(1, NameEvery) == 0);

    public bool FrameTint { get; set; }
    /// <summary>0 = by system.</summary>
    public short FrameColor { get; set; }

    /// <summary>0 draws hairlines.</summary>
    public double LineWidthMm { get; set; }
    /// <summary>
    /// This property and those after it have no initializer, so a fresh style starts them at zero,
    /// false or the enum's first member. LineWidthMm also starts at 0, which ThinLines treats as
    /// hairlines, for the default preset and for Legacy alike.
    /// </summary>
    public short LineColor { get; set; }

    /// <summary>
    /// NameAt draws no names when this is None. Otherwise it always names the first and last index
    /// plus every NameEvery-th one. Example: NameEvery 3 over 8 sections names 0, 3, 6 and 7.
    /// </summary>
    public PlanNameMode Names { get; set; }

    public bool SubStation { get; set; }
    public bool SubScale { get; set; }
    public bool SubCoal { get; set; }
    public bool SubNotes { get; set; }

    /// <summary>
    /// Kind maps Card to 0, Table to 1 and any other value to -1. Legacy chooses Table only when
    /// the set's sheet is enabled with its area cell on.
    /// </summary>
    public SectionAreaDisplay Area { get; set; }

    /// <summary>The volume rides with the areas; off, the area rides alone.</summary>
    public bool AreaVolume { get; set; }

    public SectionFrameWidth FrameWidth { get; set; }

    public SectionRulerSide Ruler { get; set; }

    public SectionGridMode Grid { get; set; }

    public SectionDropLines DropLines { get; set; }

    /// <summary>0 = default.</summary>
    public short BeforeColor { get; set; }
    public short AfterColor { get; set; }

    /// <summary>
    /// Validate accepts 0 to 10. Legacy sets 0 when the set's sheet is enabled and otherwise copies
    /// the set's column count.
    /// </summary>
    public int Columns { get; set; }
    public SectionOrder Order { get; set; }
    public bool Descending { get; set; }
    public SectionPack Pack { get; set; }
    /// <summary>
    /// Validate accepts 0–100 mm for both gaps.
    /// </summary>
    public double GapXMm { get; set; }
    public double GapYMm { get; set; }

    /// <summary>0 card, 1 table, -1 otherwise.</summary>
    public int Kind => Area switch { SectionAreaDisplay.Card => 0, SectionAreaDisplay.Table => 1, _ => -1 };
}
