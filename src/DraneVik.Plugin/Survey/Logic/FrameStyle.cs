/*
 * Holds the frame and coordinate-grid look of a map sheet as an immutable record. GridStep and
 * ExtraMm turn these settings into ground and paper measurements. Validate returns user-facing
 * warnings instead of throwing. The optional extras, from Grid onward, travel as a separate tag
 * string: ExtraFormat writes them through CartoTag.Format, and WithExtra reads them onto a copy,
 * leaving the constructor values unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DraneVik.Plugin.Features.Cartography.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Tuỳ biến khung + lưới của tờ XD.Frame (phần mở rộng, tuỳ chọn trong field XDTAg).</summary>
public sealed record FrameStyle(
    double StepM = 0, double BandMm = 10, double TextMm = 3, double CrossMm = 10,
    FrameLabelStyle Labels = FrameLabelStyle.TwoLines)
{
    /// <summary>Bước lưới m; 0 = khoảng 10 cm giấy (step = scale ⁄ 10)</summary>
    public double StepM { get; init; } = StepM;

    /// <summary>Dải khung mm: toạ độ nằm trọn trong dải</summary>
    public double BandMm { get; init; } = BandMm;

    /// <summary>
    /// Text height in paper mm; ExtraMm sizes the title and note bands as multiples of it.
    /// </summary>
    public double TextMm { get; init; } = TextMm;

    /// <summary>Cạnh dấu + tại giao điểm lưới, mm giấy</summary>
    public double CrossMm { get; init; } = CrossMm;
    public FrameLabelStyle Labels { get; init; } = Labels;
    public GridKind Grid { get; init; }

    /// <summary>
    /// Defaults to true, the same default WithExtra uses when the "c" key is missing.
    /// </summary>
    public bool Corners { get; init; } = true;

    public bool AllSides { get; init; } = true;
    public bool RotateVertical { get; init; }

    /// <summary>Nét khung ngoài (Outer), mm; 0 = theo layer</summary>
    public double OuterWidthMm { get; init; }
    public string Title { get; init; } = "";
    public bool NorthArrow { get; init; }
    public bool ScaleNote { get; init; }
    public bool ScaleBar { get; init; }
    public string Note { get; init; } = "";
    public bool Round { get; init; }

    /// <summary>Bước thật (m) của tờ</summary>
    public double GridStep(int scale) => StepM > 0 ? StepM : scale / 10.0;

    /// <summary>(Mép ngoài, mép trong) thêm luôn Title+Scale NOTE + Scale BAR mm</summary>
    public (double Outer, double Inner) ExtraMm() =>
        (Title.Trim().Length > 0 || NorthArrow ? TextMm * 4 + (NorthArrow ? 6 : 0) : 0,
         ScaleNote || ScaleBar || Note.Trim().Length > 0 ? TextMm * 5 : 0);

    public List<string> Validate()
    {
        // Checks only add messages, so an empty list means every check passed.
        var w = new List<string>();
        if (StepM < 0) w.Add("Bước lưới phải ≥ 0 (0 = 10 cm giấy).");
        if (BandMm is < 4 or > 50) w.Add("Dải khung 4 … 50 mm.");
        if (TextMm is < 1 or > 10) w.Add("Cỡ chữ 1 … 10 mm.");
        // Estimates label height in text lines: two stacked lines need 2.1 heights unless rotated
        // vertical, where 1.1 suffices, and None needs none; e.g. TextMm 3 gives 6.3 mm, fitting a
        // 10 mm band, while TextMm 5 gives 10.5 and fails.
        var lines = Labels == FrameLabelStyle.TwoLines && !RotateVertical ? 2.1 : Labels == FrameLabelStyle.None ? 0 : 1.1;
        if (TextMm * lines > BandMm) w.Add("Chữ toạ độ không vừa dải khung — giảm cỡ chữ hoặc tăng dải khung.");
        if (CrossMm is < 1 or > 50) w.Add("Cạnh dấu + 1 … 50 mm.");
        if (OuterWidthMm is < 0 or > 3) w.Add("Nét khung ngoài 0 … 3 mm (0 = theo layer).");
        if (Title.Length > 120 || Note.Length > 200) w.Add("Tên tờ ≤ 120 ký tự, ghi chú ≤ 200 ký tự.");
        return w;
    }

    // ── Textual XDTAg (tuỳ chọn, field riêng) ──

    public string ExtraFormat()
    {
        // Invariant culture keeps a dot decimal separator regardless of the machine's locale;
        // "0.###" keeps at most three decimals.
        var ci = CultureInfo.InvariantCulture;
        return CartoTag.Format(new()
        {
            ["g"] = ((int)Grid).ToString(ci),
            ["c"] = Corners ? "1" : "0",
            ["a"] = AllSides ? "1" : "0",
            ["r"] = RotateVertical ? "1" : "0",
            ["ow"] = OuterWidthMm.ToString("0.###", ci),
            ["t"] = Title,
            ["na"] = NorthArrow ? "1" : "0",
            ["sn"] = ScaleNote ? "1" : "0",
            ["sb"] = ScaleBar ? "1" : "0",
            ["n"] = Note,
            ["rd"] = Round ? "1" : "0",
        });
    }

    public FrameStyle WithExtra(string extra)
    {
        // A null or empty tag keeps every extra as it is, but a non-empty tag resets missing keys
        // to fixed defaults, not to this instance's values.
        if (string.IsNullOrEmpty(extra)) return this;
        var t = CartoTag.Parse(extra);
        // Any value other than "1" reads as false; only a missing key gives the default.
        bool B(string k, bool def) => !t.TryGetValue(k, out var v) ? def : v == "1";
        var g = CartoTag.Int(t, "g", 0);
        // A grid number not defined in GridKind falls back to 0, so no undefined enum value is
        // stored.
        return this with
        {
            Grid = (GridKind)(Enum.IsDefined(typeof(GridKind), g) ? g : 0),
            Corners = B("c", true), AllSides = B("a", true), RotateVertical = B("r", false),
            OuterWidthMm = CartoTag.Num(t, "ow", 0),
            Title = CartoTag.Str(t, "t"), NorthArrow = B("na", false),
            ScaleNote = B("sn", false), ScaleBar = B("sb", false),
            Note = CartoTag.Str(t, "n"), Round = B("rd", false),
        };
    }
}
