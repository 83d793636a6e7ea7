/*
 * Shows a modal dialog that collects graphic scale bar settings and returns them to the caller.
 * The constructor fills the fields from earlier settings and wires every input to Preview. Read is
 * the single validator: Preview calls it silently on each edit, and Ok calls it with a status line
 * when the user confirms. Preview passes the parsed settings through ScaleBar.Build and reports
 * the resulting lengths. Show returns Result only when the modal window closes with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Utilities.UI
{
    /// <summary>Hộp thoại Thước tỷ lệ: tỷ lệ 1:X, số đoạn, độ dài đoạn (tự động chọn số tròn), cỡ
    /// chữ và cao thước (mm trên giấy in), tùy chọn chia ô. Bấm vào drawing bằng một điểm chèn.</summary>
    public sealed class ScaleBarDialog : Window
    {
        /// <summary>
        /// Seeded with the incoming settings and replaced by Ok with the validated values.
        /// </summary>
        public ScaleBarSettings? Result { get; private set; }

        /// <summary>
        /// Editable, so a denominator not among the listed items can be typed in.
        /// </summary>
        private readonly ComboBox _scale = new ComboBox { IsEditable = true, Width = 110, ToolTip = "Chọn hoặc gõ mẫu số tỷ lệ (vd 2500)" };
        private readonly TextBox _segments = UKit.Box("4", 60);
        private readonly TextBox _length = UKit.Box("", 70);
        private readonly TextBox _text = UKit.Box("2.5", 60);
        private readonly TextBox _bar = UKit.Box("2", 60);
        private readonly CheckBox _subdivide = UKit.Check("Chia nhỏ 1 đoạn bên trái số 0 thành 5 ô", false);
        private readonly TextBlock _preview = DialogKit.Styled(new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap }, "Zaldelia.Label");

        private ScaleBarDialog(ScaleBarSettings s)
        {
            DialogKit.ApplyTheme(this, "Thước tỷ lệ", 470);
            Result = s;
            // Out-of-range stored values fall back to defaults: a scale of 0 shows 1000, segments
            // below 1 show 1, and a zero segment length leaves the box blank.
            foreach (int v in ScaleBarSettings.CommonScales) _scale.Items.Add(v.ToString(UKit.Inv));
            _scale.Text = (s.Scale > 0 ? s.Scale : 1000).ToString(UKit.Inv);
            _segments.Text = Math.Max(1, s.Segments).ToString(UKit.Inv);
            _length.Text = s.SegmentLength > 0 ? UKit.F(s.SegmentLength) : "";
            _text.Text = UKit.F(s.TextMm > 0 ? s.TextMm : 2.5);
            _bar.Text = UKit.F(s.BarMm > 0 ? s.BarMm : 2);
            _subdivide.IsChecked = s.Subdivide;

            var body = new StackPanel();
            body.Children.Add(DialogKit.Hint(
                "Đơn vị bản vẽ là mét. Cỡ chữ và cao thước tính theo mm trên giấy in: kích thước trong bản vẽ = mm × tỷ lệ / 1000."));
            body.Children.Add(DialogKit.Form(170,
                ("Tỷ lệ 1 :", _scale),
                ("Số đoạn", _segments),
                ("Độ dài 1 đoạn (m)", UKit.Wrap(_length, new TextBlock { Text = "  để trống = tự chọn số tròn", VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 })),
                ("Cỡ chữ (mm giấy)", _text),
                ("Cao thước (mm giấy)", _bar)));
            body.Children.Add(_subdivide);
            body.Children.Add(_preview);
            // All numeric inputs refresh the preview on each keystroke.
            foreach (var box in new[] { _segments, _length, _text, _bar })
                box.TextChanged += (_, _) => Preview();
            // ComboBox has no TextChanged event of its own, so the routed TextChanged raised by
            // the editable combo's inner text box is caught here instead.
            _scale.AddHandler(TextBox.TextChangedEvent,
                new TextChangedEventHandler((_, _) => Preview()));
            // Deferred through the dispatcher so that Preview runs after the combo box has
            // finished applying the new selection.
            _scale.SelectionChanged += (_, _) =>
                Dispatcher.BeginInvoke(new Action(Preview));
            _subdivide.Click += (_, _) => Preview();
            Preview();
            UKit.Frame(this, body, "Chọn điểm đặt", Ok);
        }

        /// <summary>
        /// A null status validates silently, which is how Preview uses it. Any failure returns null
        /// at the first bad field.
        /// </summary>
        private ScaleBarSettings? Read(TextBlock? status)
        {
            void Err(string m) { if (status != null) status.Text = m; }
            // A selected list item takes priority over the typed text, and a leading "1:" is
            // stripped, so "1:2500" parses as 2500. The accepted range is 1 to 1000000.
            if (!int.TryParse((_scale.SelectedItem as string ?? _scale.Text).Trim().Replace("1:", "").Trim(),
                    System.Globalization.NumberStyles.Integer, UKit.Inv, out int scale) || scale < 1 || scale > 1000000)
            { Err("Tỷ lệ: mẫu số nguyên dương, vd 1000."); return null; }
            if (!UKit.Int(_segments, out int seg) || seg < 1 || seg > 20)
            { Err("Số đoạn từ 1 đến 20."); return null; }
            // A blank length keeps len at 0 and passes validation; only a typed value must be a
            // positive number.
            double len = 0;
            if (_length.Text.Trim().Length > 0 && (!UKit.Num(_length, out len) || len <= 0))
            { Err("Độ dài đoạn: số dương (m) hoặc để trống."); return null; }
            if (!UKit.Num(_text, out double tx) || tx <= 0 || tx > 20) { Err("Cỡ chữ: 0–20 mm."); return null; }
            if (!UKit.Num(_bar, out double ba) || ba <= 0 || ba > 20) { Err("Cao thước: 0–20 mm."); return null; }
            return new ScaleBarSettings
            {
                Scale = scale, Segments = seg, SegmentLength = len,
                Subdivide = _subdivide.IsChecked == true, TextMm = tx, BarMm = ba
            };
        }

        private void Preview()
        {
            // Invalid input clears the preview rather than showing an error.
            if (Read(null) is not { } s) { _preview.Text = ""; return; }
            var lay = ScaleBar.Build(s);
            // The built layout's width is in drawing metres. Multiplying by 1000 and dividing by
            // the scale gives paper millimetres, and dividing by 10 gives centimetres: at 1:1000,
            // 400 m gives 400 mm, shown as 40 cm. The segment length is read from the layout, not
            // from s, because s holds 0 when the box is blank.
            double wM = lay.Right - lay.Left;
            _preview.Text = $"Thước 1:{s.Scale}: {s.Segments} đoạn × {ScaleBar.Num(lay.SegmentLength)} m = "
                + $"{ScaleBar.Num(s.Segments * lay.SegmentLength)} m" + $" — dài {ScaleBar.Num(wM * 1000.0 / s.Scale / 10.0)} cm trên giấy; "
                + $"chữ cao {ScaleBar.Num(lay.TextHeight)} m trong bản vẽ.";
        }

        /// <summary>
        /// Passed to UKit.Frame as the confirm handler. Returning false with a message in status
        /// rejects the input.
        /// </summary>
        private bool Ok(TextBlock status)
        {
            if (Read(status) is not { } s) return false;
            Result = s;
            return true;
        }

        /// <summary>
        /// Any close other than a true dialog result returns null, even though Result was seeded.
        /// </summary>
        public static ScaleBarSettings? Show(ScaleBarSettings s)
        {
            var dlg = new ScaleBarDialog(s);
            return Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
        }
    }
}
