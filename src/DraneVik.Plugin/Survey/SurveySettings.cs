/*
 * Holds the survey command's settings under their own store key, so they load and save apart from
 * other settings. Print sizes are kept in millimetres as entered and are turned into drawing units
 * from MapScale each time they are read. Load returns a stored instance, and Save writes this one
 * back under the same key.
 */
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey;

// Cài đặt chung của lệnh khảo sát — lưu riêng để không đụng các tab khác của plugin.
public sealed class SurveySettings
{
    /// <summary>
    /// Load and Save share this key, so saved values only round-trip while both use it.
    /// </summary>
    private const string Name = "survey";

    /// <summary>
    /// The size properties below scale linearly with this value, so a zero scale makes every
    /// derived drawing size zero.
    /// </summary>
    public double MapScale { get; set; } = 1000;          // mẫu số tỉ lệ bản vẽ (1000 = 1:1000)
    public double TextMm { get; set; } = 2.0;             // cỡ ghi chú số điểm (in, mm)
    public double SymbolMm { get; set; } = 2.5;           // cỡ biểu tượng điểm (in, mm)
    public int Decimals { get; set; } = 3;                // số lẻ hiển thị
    public bool LabelGrade { get; set; }                  // ghi cấp hạng vào ghi chú số điểm
    public bool LabelHeight { get; set; } = true;         // ghi cao độ vào ghi chú số điểm
    public bool NumberOn { get; set; }                    // bật ghi chú số điểm
    public bool NumberOnly { get; set; }                  // chỉ vẽ điểm của biên bản này
    public double MatchRadius { get; set; } = 5;          // bán kính khớp số điểm (m)
    public bool MarkByGrade { get; set; } = true;         // đổi biểu tượng theo cấp hạng
    public bool DrawAxis { get; set; }                    // vẽ vector trục từ điểm cha tới điểm tách
    public string NumberPrefix { get; set; } = "";        // tiền tố số điểm

    // Mẫu ghi chú mặt cắt.
    public string FaceTemplate { get; set; } = "{H}'\\P{NGAY}V{VI}\\PIIK{LK}";
    // Ghi chú tiến độ thi công: mẫu + mốc đếm tiến (true = từ ngày 01 đầu tháng).
    public string ProgressTemplate { get; set; } = "{NGAY}: {M}m {V}v";
    public bool ProgressFromMonthStart { get; set; } = true;
    public double DriftTextMm { get; set; } = 1.2;        // cỡ chữ tham số mặt cắt + tiến độ (mm in)
    public bool DrawProgressLabel { get; set; } = true;   // vẽ ghi chú tiến độ
    // Cột số đo sổ xuất Excel.
    public string FieldBookColumns { get; set; } = "Tram,Diem,Hz,V,CanhNghieng,CaoMay,CaoGuong,Ma";

    // Cỡ chữ ghi chú tính ra đơn vị bản vẽ (m) theo tỉ lệ.
    public double DriftTextHeight => DriftTextMm * MapScale / 1000.0;
    /// <summary>
    /// At the default 1:1000, 2.0 mm gives 2.0 drawing metres; at 1:500 it gives 1.0.
    /// </summary>
    public double TextHeight => TextMm * MapScale / 1000.0;
    /// <summary>
    /// This uses the same conversion, so 2.5 mm at 1:2000 gives 5.0 drawing units.
    /// </summary>
    public double SymbolSize => SymbolMm * MapScale / 1000.0;

    public static SurveySettings Load() => SettingsStore.Load<SurveySettings>(Name);
    public void Save() => SettingsStore.Save(Name, this);
}
