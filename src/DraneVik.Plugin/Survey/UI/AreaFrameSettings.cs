/*
 * The inputs of the grid-and-frame window, kept per user between runs: scale, how the area is
 * picked, the frame style fields, and the layout paper, plot style and title block. Style packs
 * the style fields into a FrameStyle and SetStyle unpacks one.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>How the frame area is chosen; the order follows the window's radio buttons.</summary>
public enum AreaPick
{
    Corners,
    CornerSize,
    Paper,
    Polyline,
    Coordinates,
}

/// <summary>Thông số Lưới & khung (lưu theo người dùng).</summary>
public sealed class AreaFrameSettings
{
    const string Key = "luoi-khung";

    public int Scale { get; set; } = 1000;
    public AreaPick Pick { get; set; }
    [JsonIgnore] public AreaPick PickMode => Pick;
    public double FrameW { get; set; }
    public double FrameH { get; set; }
    public string FitPaper { get; set; } = "A1";
    public bool FitPortrait { get; set; }
    public double N0 { get; set; }
    public double E0 { get; set; }
    public double N1 { get; set; }
    public double E1 { get; set; }
    public string Name { get; set; } = "";

    public double StepM { get; set; }
    public double BandMm { get; set; } = 10;
    public double TextMm { get; set; } = 3;
    public double CrossMm { get; set; } = 10;
    public FrameLabelStyle Labels { get; set; }
    public GridKind Grid { get; set; }
    public bool Corners { get; set; } = true;
    public bool AllSides { get; set; } = true;
    public bool RotateVertical { get; set; }
    public double OuterWidthMm { get; set; }
    public string Title { get; set; } = "";
    public bool NorthArrow { get; set; }
    public bool ScaleNote { get; set; }
    public bool ScaleBar { get; set; }
    public string Note { get; set; } = "";
    public bool Round { get; set; }

    /// <summary>Layout paper name; empty = smallest paper that holds the frame.</summary>
    public string LayoutPaper { get; set; } = "";
    public bool LayoutPortrait { get; set; }
    public string StyleSheet { get; set; } = "";
    /// <summary>Title block: a block name in the drawing or a .dwg path; empty = none.</summary>
    public string TitleBlock { get; set; } = "";

    [JsonIgnore]
    public FrameStyle Style => new FrameStyle(StepM, BandMm, TextMm, CrossMm, Labels)
    {
        Grid = Grid, Corners = Corners, AllSides = AllSides, RotateVertical = RotateVertical,
        OuterWidthMm = OuterWidthMm, Title = Title, NorthArrow = NorthArrow, ScaleNote = ScaleNote,
        ScaleBar = ScaleBar, Note = Note, Round = Round,
    };

    public void SetStyle(FrameStyle s)
    {
        (StepM, BandMm, TextMm, CrossMm, Labels, Grid) = (s.StepM, s.BandMm, s.TextMm, s.CrossMm, s.Labels, s.Grid);
        (Corners, AllSides, RotateVertical, OuterWidthMm) = (s.Corners, s.AllSides, s.RotateVertical, s.OuterWidthMm);
        (Title, NorthArrow, ScaleNote, ScaleBar, Note, Round) = (s.Title, s.NorthArrow, s.ScaleNote, s.ScaleBar, s.Note, s.Round);
    }

    /// <summary>Takes the shared part of a preset (scale, style, layout); the area stays.</summary>
    public void ApplyPreset(AreaFrameSettings p)
    {
        Scale = p.Scale;
        SetStyle(p.Style);
        (LayoutPaper, LayoutPortrait, StyleSheet, TitleBlock) = (p.LayoutPaper, p.LayoutPortrait, p.StyleSheet, p.TitleBlock);
    }

    public List<string> Validate()
    {
        var w = Style.Validate();
        if (PickMode == AreaPick.CornerSize && (FrameW <= 0 || FrameH <= 0)) w.Add("Kích thước khung: rộng và cao phải > 0.");
        if (PickMode == AreaPick.Coordinates && (N1 <= N0 || E1 <= E0)) w.Add("Toạ độ: góc trên phải phải lớn hơn góc dưới trái.");
        return w;
    }

    public AreaFrameSettings Clone() => (AreaFrameSettings)MemberwiseClone();

    public static AreaFrameSettings Load() => SettingsStore.Load<AreaFrameSettings>(Key);
    public void Save() => SettingsStore.Save(Key, this);
}
