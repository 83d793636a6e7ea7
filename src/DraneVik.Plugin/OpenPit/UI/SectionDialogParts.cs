/*
 * Data types shared by the cross-section dialog and its callers: surfaces picked by name with an
 * on/off flag, the dialog's result, trial section rows, a trial result that also counts points
 * outside and collects warnings, and mutable UI state.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Bề mặt được chọn theo tên, có cờ bật/tắt.</summary>
public sealed class SurfacePick(string name, bool on)
{
    public string Name { get; } = name;
    /// <summary>
    /// Name is fixed at construction, while On can be toggled afterwards.
    /// </summary>
    public bool On { get; set; } = on;
}

/// <summary>Kết quả dialog mặt cắt: hệ mặt cắt, có chèn bảng hay không, cách đặt bảng.</summary>
public sealed record SectionDialogResult(SectionSet Set, bool InsertTable, SectionPlace Place = SectionPlace.Pick);

/// <summary>Một mặt cắt trong lần tính thử: tên, lý trình, diện tích đào/đắp.</summary>
public sealed record SectionTrialRow(string Name, double Station, double? Cut, double? Fill);

/// <summary>Kết quả tính thử mặt cắt: các mặt cắt, khối lượng, số điểm nằm ngoài và cảnh báo.</summary>
public sealed record SectionTrial(
    List<SectionTrialRow> Sections, List<SectionVolumeRow> Volumes, int Outside, List<string> Warnings);

/// <summary>Trạng thái giao diện của dialog mặt cắt.</summary>
public sealed class SectionDialogState
{
    /// <summary>
    /// Both values are settable, so the state can be kept between uses of the dialog.
    /// </summary>
    public bool MoreOpen { get; set; }
    public int SubTab { get; set; }
}
