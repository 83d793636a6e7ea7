/*
 * Holds the last-used choices for the junction command and keeps them in the "nga-ba" settings
 * file through SettingsStore. Properties come in old/new pairs, one for the existing drift and one
 * for the new drift. Setup picks one side of each pair and turns it into a DriftSetup. A zero
 * slope, offset or half value means "use the automatic rule", as the field comments note.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport;

/// <summary>Thiết lập lần gần nhất cho lệnh vẽ ngã ba (<c>nga-ba.json</c>).</summary>
public sealed class JunctionSettings
{
    public string OldCode { get; set; } = "VC-11.2";
    public string NewCode { get; set; } = "VC-11.2";
    public string OldName { get; set; } = "Lò xuyên vỉa";
    public string NewName { get; set; } = "Lò dọc vỉa";
    public double OldStep { get; set; } = 0.5;
    public double NewStep { get; set; } = 0.5;
    public double MaxStep { get; set; } = 0.7;
    public double LaneWidth { get; set; } = 1000;        // bề rộng khoảng chân vì mỗi lò — bản vẽ mẫu CBII-22
    public string BeamSteel { get; set; } = "CBII-22";   // xà vì là thép hình, không phải thép đặt
    public double PlannedLength { get; set; }             // chiều dài định vẽ (m), 0 = chưa dùng
    public int Units { get; set; }                        // 0 tự nhận, 1 mét, 2 mm
    public string SetCode { get; set; } = "";             // số bộ gắn vào tờ
    public string SheetNo { get; set; } = "";
    public int Scale { get; set; }
    public int OldSide { get; set; } = -1;
    public int NewSide { get; set; } = 1;
    public bool Frame { get; set; }
    public bool ShowVom { get; set; } = true;
    public bool ShowThang { get; set; } = true;
    public double InnerTurn { get; set; }
    public double OldHalf { get; set; }                   // 0 = a = 1/3 Rxα
    public double OldSlope { get; set; }                  // 0 = 1:5
    public double NewSlope { get; set; }                  // 0 = 1:5, 1:4 là lò chuyên dùng
    public double OldOffset { get; set; }                 // 0 = tự theo độ dốc (m)
    public double NewOffset { get; set; }                 // 0 = tự theo độ dốc (m)

    /// <summary>Thiết lập cho một lò (old = lò cũ). Tay chèn thì đổi mặt cầu và xoay trước khi tính.</summary>
    public DriftSetup Setup(bool old, bool flipped)
    {
        // For the old drift the Old* values are taken, otherwise the New* values.
        double slope = old ? OldSlope : NewSlope;
        int side = old ? OldSide : NewSide;
        double offset = old ? OldOffset : NewOffset;
        // Flipping negates both the slope and the side. The side is then reduced to -1 or 1, and a
        // stored 0 counts as 1. Example: OldSide -1 with flipped true gives 1, so ChuteSide is
        // Side 1.
        var setup = new DriftSetup { Slope = flipped ? -slope : slope, ChuteSide = (Logic.Side)((flipped ? -side : side) < 0 ? -1 : 1) };
        // 0 = theo hồ sơ đoạn này (lò dốc 200, lò gần bằng 900); khác 0 = người vẽ tự chỉ
        setup.Offset = offset > 0 ? offset : (setup.Steep ? 200 : 900);
        return setup;
    }

    /// <summary>
    /// Load and Save use the same file key, so a renamed key must be changed in both.
    /// </summary>
    public static JunctionSettings Load() => SettingsStore.Load<JunctionSettings>("nga-ba");
    public void Save() => SettingsStore.Save("nga-ba", this);
}
