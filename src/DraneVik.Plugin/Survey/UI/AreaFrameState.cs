/*
 * Holds data for the grid-and-frame window: one display row per existing frame, plus the window's
 * settings, selected tab, selection, status text and the lists of sheet-style and block names.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Bảng trong hộp thoại lưới & khung: 1 dòng / khung đồ có sẵn.</summary>
public sealed class AreaFrameRow
{
    public string Name { get; init; } = "";
    public string Scale { get; init; } = "";
    public string Size { get; init; } = "";
    public string Paper { get; init; } = "";
    public string Grid { get; init; } = "";
    public string Layout { get; init; } = "";
    public int ScaleValue { get; init; }
    /// <summary>
    /// This default matches the fallbacks in AreaFrameDialog.Collect: step 0, band 10, text 3,
    /// cross 10, two-line labels.
    /// </summary>
    public FrameStyle Style { get; init; } = new(0, 10, 3, 10, FrameLabelStyle.TwoLines);
}

/// <summary>Trạng thái hộp thoại LƯỚI & KHUNG: thông số, danh sách khung đồ, tab, trạng thái bám style.</summary>
public sealed class AreaFrameState
{
    public int Tab { get; set; }
    public bool RebuildLayout { get; set; }
    /// <summary>
    /// Starts as a fresh settings object, so it is never null unless a caller replaces it.
    /// </summary>
    public AreaFrameSettings S { get; set; } = new();
    public List<AreaFrameRow> Frames { get; set; } = [];
    public List<string> Selected { get; set; } = [];
    public string Status { get; set; } = "";
    public List<string> StyleSheets { get; set; } = [];
    public List<string> Blocks { get; set; } = [];
}
