/*
 * Shows a modal form filled from a coordinate system and a settings object, checks the edits on
 * OK, and returns a new coordinate system together with the same settings object updated in place.
 * Show builds the window, whose constructor copies every stored value into a control, then blocks
 * in AutoCAD's modal loop. Ok_Click either writes a message into ErrorText and keeps the window
 * open, or fills _result and closes the window. Closing the window any other way leaves _result
 * null, and that null is what Show returns.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI
{
    /// <summary>Hệ tọa độ của bộ dữ liệu + các tham số vẽ khống chế.
    /// Kinh tuyến trục: chọn 1 trong danh sách, hoặc gõ; chấp nhận cả 107°45'
    /// lẫn dạng 107.45.00.</summary>
    public partial class CoordSystemDialog : Window
    {
        // Các kinh tuyến trục thường dùng.
        private static readonly (string Text, double Deg)[] Presets =
        {
            ("107°45' — Quảng Ninh", 107.75),
            ("107°00'",              107.00),
            ("106°30'",              106.50),
            ("106°15'",              106.25),
            ("105°45'",              105.75),
            ("105°00'",              105.00),
            ("104°30'",              104.50),
        };

        /// <summary>
        /// This is the caller's own settings object: Ok_Click writes into it directly, not into a
        /// copy.
        /// </summary>
        private readonly SurveySettings _st;
        /// <summary>
        /// Stays null unless Ok_Click gets through every check.
        /// </summary>
        private Result _result;

        private CoordSystemDialog(CoordSystem cs, SurveySettings st)
        {
            InitializeComponent();
            _st = st;
            MeridianBox.ItemsSource = Presets.Select(p => p.Text).ToList();
            // Tra preset theo GIÁ TRỊ đã lưu (sang tỉnh khác kinh tuyến sẽ khác).
            var hit = Presets.FirstOrDefault(p => Math.Abs(p.Deg - cs.CentralMeridian) < 1e-9);
            // Presets are matched by stored degrees, not by text. When none matches,
            // FirstOrDefault yields a default tuple whose Text is null, so the stored value is
            // formatted instead. For example, 107.75 shows "107°45' — Quảng Ninh".
            MeridianBox.Text = hit.Text ?? CoordSystem.MeridianText(cs.CentralMeridian);
            ZoneBox.ItemsSource = new[] { "3° (k0 = 0,9999) — bản đồ tỉ lệ lớn", "6° (k0 = 0,9996)" };
            // Only a stored width of 6 selects the second entry, and any other width shows as 3°.
            // Ok_Click maps index 1 back to 6 and every other index to 3.
            ZoneBox.SelectedIndex = cs.ZoneWidth == 6 ? 1 : 0;
            ConventionBox.ItemsSource = new[]
            {
                "Position Vector (PROJ / EPSG towgs84)",
                "Coordinate Frame",
            };
            // Same index mapping as the zone box: index 1 is CoordinateFrame, and Ok_Click turns
            // anything else into PositionVector.
            ConventionBox.SelectedIndex = cs.Convention == RotationConvention.CoordinateFrame ? 1 : 0;

            ScaleBox.Text    = F(st.MapScale);
            TextBox.Text     = F(st.TextMm);
            SymbolBox.Text   = F(st.SymbolMm);
            DecimalsBox.Text = st.Decimals.ToString(CultureInfo.InvariantCulture);
            HeightCheck.IsChecked = st.LabelHeight;
            MarkBox.ItemsSource = new[]
            {
                "Theo loại mốc (như cũ)",
                "Theo cấp hạng (TT 68/2015/TT-BTNMT, ZALDELIA tự vẽ)",
            };
            // Index 1 means marks drawn by grade; Ok_Click reads the same index back into
            // MarkByGrade.
            MarkBox.SelectedIndex = st.MarkByGrade ? 1 : 0;
            GradeLabelCheck.IsChecked = st.LabelGrade;
            // Nhãn lò (khống chế)
            FaceBox.Text         = st.FaceTemplate;
            ProgressBox.Text     = st.ProgressTemplate;
            DriftTextBox.Text    = F(st.DriftTextMm);
            RadiusBox.Text       = F(st.MatchRadius);
            MonthStartCheck.IsChecked  = st.ProgressFromMonthStart;
            ProgressLabelCheck.IsChecked = st.DrawProgressLabel;
            AxisCheck.IsChecked        = st.DrawAxis;
        }

        /// <summary>
        /// Returns null when the window is closed without a successful OK.
        /// </summary>
        public static Result Show(CoordSystem cs, SurveySettings st)
        {
            var w = new CoordSystemDialog(cs, st);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
            return w._result;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The text after the em dash is the preset's description, so only the part before it
            // is parsed; a typed value with no dash is parsed whole. Values below 100 or above 120
            // degrees are rejected.
            if (!Angle.TryParse(MeridianBox.Text.Split('—')[0].Trim(), out var deg) ||
                deg < 100 || deg > 120)
            {
                ErrorText.Text = "Kinh tuyến trục không hợp lệ (Việt Nam: 102°–118°, vd 107°45' hoặc 107.45.00).";
                return;
            }
            // Every field is checked before anything is written, so a rejected entry leaves the
            // settings object unchanged. The first failing check sets the message and returns.
            if (!Num(ScaleBox.Text, out var scale) || scale < 10) { ErrorText.Text = "Kiểm tra tỉ lệ (≥ 10), cỡ chữ / ký hiệu (> 0), số lẻ (0…6)."; return; }
            if (!Num(TextBox.Text, out var txt) || txt <= 0) { ErrorText.Text = "Kiểm tra tỉ lệ (≥ 10), cỡ chữ / ký hiệu (> 0), số lẻ (0…6)."; return; }
            if (!Num(SymbolBox.Text, out var sym) || sym <= 0) { ErrorText.Text = "Kiểm tra tỉ lệ (≥ 10), cỡ chữ / ký hiệu (> 0), số lẻ (0…6)."; return; }
            // The number of decimal places must be a whole number from 0 to 6.
            if (!int.TryParse(DecimalsBox.Text, out var dec) || dec < 0 || dec > 6) { ErrorText.Text = "Kiểm tra tỉ lệ (≥ 10), cỡ chữ / ký hiệu (> 0), số lẻ (0…6)."; return; }
            if (!Num(DriftTextBox.Text, out var driftTxt) || driftTxt <= 0) { ErrorText.Text = "Kiểm tra cỡ chữ nhãn lò và bán kính tìm nhãn (> 0)."; return; }
            if (!Num(RadiusBox.Text, out var radius) || radius <= 0) { ErrorText.Text = "Kiểm tra cỡ chữ nhãn lò và bán kính tìm nhãn (> 0)."; return; }
            // A template only needs some text other than spaces; it is stored trimmed.
            if (FaceBox.Text.Trim().Length == 0 || ProgressBox.Text.Trim().Length == 0)
            { ErrorText.Text = "Mẫu nhãn gương / nhãn tiến độ không được để trống."; return; }

            _st.FaceTemplate = FaceBox.Text.Trim();
            _st.ProgressTemplate = ProgressBox.Text.Trim();
            _st.DriftTextMm = driftTxt; _st.MatchRadius = radius;
            _st.ProgressFromMonthStart = MonthStartCheck.IsChecked == true;
            _st.DrawProgressLabel = ProgressLabelCheck.IsChecked == true;
            _st.DrawAxis = AxisCheck.IsChecked == true;
            _st.MapScale = scale;
            _st.TextMm = txt;
            _st.SymbolMm = sym;
            _st.Decimals = dec;
            _st.LabelHeight = HeightCheck.IsChecked == true;
            _st.MarkByGrade = MarkBox.SelectedIndex == 1;
            _st.LabelGrade = GradeLabelCheck.IsChecked == true;

            // The coordinate system is a new object built from the controls, while Settings is the
            // same instance that was passed to Show.
            _result = new Result(
                new CoordSystem
                {
                    CentralMeridian = deg,
                    ZoneWidth = ZoneBox.SelectedIndex == 1 ? 6 : 3,
                    Convention = ConventionBox.SelectedIndex == 1 ? RotationConvention.CoordinateFrame : RotationConvention.PositionVector,
                },
                _st);
            // Setting DialogResult closes the modal window, so Show continues and returns _result.
            DialogResult = true;   // đóng bằng OK thật sự, không phải click X
        }

        /// <summary>
        /// Keeps up to three decimals, drops trailing zeros and always uses a dot, e.g. 2.5 → "2.5"
        /// and 1000 → "1000".
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Number parsing shared by all dialogs: DialogKit.Num routes through here too, so every
        /// form accepts the same number formats.
        /// </summary>
        internal static bool Num(string s, out double v) => Numbers.TryParse(s, out v);

        /// <summary>Kết quả trả về của hộp thoại.</summary>
        public sealed record Result(CoordSystem System, SurveySettings Settings);
    }
}
