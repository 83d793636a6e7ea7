/*
 * Shows a modal WPF window that edits sequential-numbering settings and returns a new
 * NumberingSettings, or null when the window is not confirmed. UKit supplies small control
 * factories, invariant-culture number helpers and the Frame layout that routes the confirm button
 * to a validation callback. The dialog fills its controls from the incoming settings, then keeps
 * enabled states and a sample line current through Sync and Preview. Both Preview and Ok go
 * through Read, which validates the fields and builds the result. Show is the only entry point
 * because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using Autodesk.AutoCAD.ApplicationServices;

namespace DraneVik.Plugin.Features.Utilities.UI
{
    internal static class UKit
    {
        public static RadioButton Radio(string text, string group, bool on = false, string tip = null)
        {
            var r = new RadioButton { Content = text, GroupName = group, IsChecked = on, Margin = new Thickness(0, 3, 14, 3), ToolTip = tip };
            // SetResourceReference looks the brush up by the Zaldelia.Text key rather than copying
            // it once, so a later change to that resource also recolors the control.
            r.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
            return r;
        }
        public static CheckBox Check(string text, bool on = false, string tip = null)
        {
            var r = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 3, 14, 3), ToolTip = tip };
            r.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
            return r;
        }
        public static TextBox Box(string text, double width = 90) { return new TextBox { Text = text, Width = width, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) }; }
        public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats with at most three decimals and a dot separator whatever the user's locale: 2.5
        /// gives "2.5", 2.0 gives "2" and 1.23456 gives "1.235".
        /// </summary>
        public static string F(double v) { return v.ToString("0.###", Inv); }
        /// <summary>
        /// Parsing goes through Core.Numbers.TryParse, and NaN or infinity is rejected on top of
        /// that, so a true result always comes with a finite value.
        /// </summary>
        public static bool Num(TextBox t, out double v) { return Core.Numbers.TryParse(t.Text, out v) && !double.IsNaN(v) && !double.IsInfinity(v); }
        /// <summary>
        /// Accepts only a whole number with an optional sign after trimming: " 12 " gives 12 and
        /// "-3" gives -3, while "1.5", "1,000" or an empty box return false.
        /// </summary>
        public static bool Int(TextBox t, out int v) { return int.TryParse(t.Text.Trim(), System.Globalization.NumberStyles.Integer, Inv, out v); }
        public static WrapPanel Wrap(params UIElement[] items)
        {
            var w = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            foreach (var it in items) w.Children.Add(it);
            return w;
        }
        /// <summary>
        /// Places the status line and the button row at the bottom and the body in the remaining
        /// space. The confirm click is routed through ok together with the status block, so the
        /// callback can report its own error.
        /// </summary>
        public static void Frame(Window w, UIElement body, string okText, Func<TextBlock, bool> ok)
        {
            var doc = new DockPanel { Margin = new Thickness(14) };
            var status = DlgUtil.Error();
            var (okBtn, cancel, buttons) = DlgUtil.Buttons(okText);
            // The status is cleared before each attempt so an old message does not outlive its
            // cause. Only a true result sets DialogResult, which closes the modal window; false
            // leaves it open with ok's message showing.
            okBtn.Click += (_, _) => { status.Text = ""; if (ok(status)) w.DialogResult = true; };
            var bottom = new StackPanel();
            bottom.Children.Add(status); bottom.Children.Add(buttons);
            DockPanel.SetDock(bottom, Dock.Bottom);
            doc.Children.Add(bottom);
            // The body must be the last child, because a DockPanel stretches its last child over
            // whatever space is left after the docked bottom strip.
            doc.Children.Add(body);
            w.Content = doc;
        }
    }

    public sealed class NumberingDialog : Window
    {
        /// <summary>
        /// Starts as the incoming settings, which Read uses as the fallback text height, and is
        /// replaced only by a successful Ok.
        /// </summary>
        public NumberingSettings Result { get; private set; }

        /// <summary>
        /// The group names "t" and "o" form two independent sets of mutually exclusive radio
        /// buttons: where the number is written, and the order in which numbers are placed.
        /// </summary>
        private readonly RadioButton _new = UKit.Radio("Chữ mới tại điểm bấm", "t");
        private readonly RadioButton _edit = UKit.Radio("Sửa chữ có sẵn", "t");
        private readonly RadioButton _attr = UKit.Radio("Thuộc tính block", "t");
        private readonly ComboBox _tag = new ComboBox { IsEditable = true, Width = 160, ToolTip = "Tên tag thuộc tính nhận số (chọn hoặc gõ)" };
        private readonly TextBox _prefix = UKit.Box("");
        private readonly TextBox _suffix = UKit.Box("");
        private readonly TextBox _start = UKit.Box("1", 70);
        private readonly TextBox _step = UKit.Box("1", 70);
        private readonly TextBox _height = UKit.Box("2.5", 70);
        private readonly ComboBox _digits = new ComboBox { Width = 70, ItemsSource = new[] { "1", "2 (01)", "3 (001)", "4 (0001)" } };
        private readonly CheckBox _mtext = UKit.Check("Dùng MTEXT");
        private readonly CheckBox _numOnly = UKit.Check("Chỉ thay cụm số cuối (giữ phần chữ, vd \"LK05\" → \"LK12\")");
        private readonly CheckBox _continue = UKit.Check("Lần sau tự tiếp số", true, "Bắt đầu lần sau = số kế tiếp sau số cuối đã đánh");
        private readonly RadioButton _oClick = UKit.Radio("Theo lần bấm", "o");
        private readonly RadioButton _oX = UKit.Radio("Chọn hàng loạt → trái sang phải (X)", "o");
        private readonly RadioButton _oY = UKit.Radio("Chọn hàng loạt → trên xuống dưới (Y)", "o");
        private readonly RadioButton _oRows = UKit.Radio("Chọn hàng loạt → theo hàng (trái → phải, trên → dưới)", "o");
        private readonly RadioButton _oPath = UKit.Radio("Chọn hàng loạt → dọc theo một polyline", "o");
        private readonly TextBlock _preview = DialogKit.Styled(new TextBlock { Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.SemiBold }, "Zaldelia.Label");

        private NumberingDialog(NumberingSettings s, IReadOnlyList<string> tags)
        {
            DialogKit.ApplyTheme(this, "Đánh số tăng dần", 560);
            Result = s;
            switch (s.Target)
            {
                case NumberTarget.EditText: _edit.IsChecked = true; break;
                case NumberTarget.Attribute: _attr.IsChecked = true; break;
                default: _new.IsChecked = true; break;
            }
            _tag.ItemsSource = tags;
            _tag.Text = s.AttributeTag;
            _prefix.Text = s.Prefix;
            _suffix.Text = s.Suffix;
            // Start and step are written with the invariant culture, so UKit.Int, which parses
            // invariantly too, reads them back unchanged.
            _start.Text = s.Start.ToString(UKit.Inv);
            _step.Text = s.Step.ToString(UKit.Inv);
            // Clamps the stored count to the four choices. Digits 0 selects index 0 ("1") and
            // Digits 6 selects index 3 ("4 (0001)"), so Read always sees an index from 0 to 3 and
            // adds one back.
            _digits.SelectedIndex = Math.Max(0, Math.Min(3, s.Digits - 1));
            _height.Text = UKit.F(s.TextHeight);
            _mtext.IsChecked = s.UseMText;
            _numOnly.IsChecked = s.ReplaceNumberOnly;
            _continue.IsChecked = s.Continue;
            switch (s.Order)
            {
                case NumberOrder.ByX: _oX.IsChecked = true; break;
                case NumberOrder.ByY: _oY.IsChecked = true; break;
                case NumberOrder.Rows: _oRows.IsChecked = true; break;
                case NumberOrder.AlongPolyline: _oPath.IsChecked = true; break;
                default: _oClick.IsChecked = true; break;
            }

            var body = new StackPanel();
            body.Children.Add(DialogKit.Section("GHI SỐ VÀO"));
            body.Children.Add(UKit.Wrap(_new, _edit, _attr));
            body.Children.Add(DialogKit.Form(150, ("Cao chữ mới (đv bản vẽ)", UKit.Wrap(_height, new TextBlock { Width = 12 }, _mtext)),
                ("Tag thuộc tính", _tag)));
            body.Children.Add(_numOnly);
            body.Children.Add(DialogKit.Section("ĐỊNH DẠNG SỐ"));
            body.Children.Add(DialogKit.Form(150, ("Tiền tố / hậu tố", UKit.Wrap(_prefix, new TextBlock { Width = 8 }, _suffix)),
                ("Bắt đầu / bước", UKit.Wrap(_start, new TextBlock { Width = 8 }, _step)),
                ("Số chữ số", _digits)));
            body.Children.Add(_continue);
            body.Children.Add(DialogKit.Section("THỨ TỰ"));
            foreach (var item in new[] { _oClick, _oX, _oY, _oRows, _oPath }) body.Children.Add(item);
            body.Children.Add(DialogKit.Hint("Theo lần bấm: bấm lần lượt từng chỗ, Enter / Esc để dừng, gõ L để lùi một số. Chọn hàng loạt: quét chọn rồi Enter — số tự sắp theo vị trí."));
            body.Children.Add(_preview);

            // Handlers are attached only after the controls have been filled from the settings, so
            // that loading triggered none of them. This is why Sync and Preview are called once by
            // hand below.
            foreach (var box in new[] { _prefix, _suffix, _start, _step, _height })
                box.TextChanged += (_, _) => Preview();
            _digits.SelectionChanged += (_, _) => Preview();
            _tag.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Preview()));
            // Only Checked is needed: checking one radio in the group unchecks the others, and the
            // newly checked one always raises Checked.
            foreach (var r in new[] { _new, _edit, _attr })
                r.Checked += (_, _) => { Sync(); Preview(); };
            Sync();
            Preview();
            UKit.Frame(this, body, "Bắt đầu", Ok);
        }

        private void Sync()
        {
            // Each option is enabled only for the target it applies to. Disabled controls keep
            // their values, and Read still copies them into the result.
            _height.IsEnabled = _mtext.IsEnabled = _new.IsChecked == true;
            _tag.IsEnabled = _attr.IsChecked == true;
            _numOnly.IsEnabled = _edit.IsChecked == true;
        }

        private NumberingSettings Read(TextBlock status)
        {
            // A null status means silent validation for the preview. The first failing check
            // writes its message and returns null, so only one error is shown at a time.
            if (!UKit.Int(_start, out int start)) { if (status != null) status.Text = "Số bắt đầu phải là số nguyên."; return null; }
            // Zero is rejected because every number would repeat. A negative step counts down:
            // start 10 with step -2 gives 10, 8, 6.
            if (!UKit.Int(_step, out int step) || step == 0) { if (status != null) status.Text = "Bước phải là số nguyên khác 0 (âm = đếm lùi)."; return null; }
            // Height is validated only for new text. For the other targets it keeps the previous
            // value, so a bad height box does not block editing text or attributes.
            double height = Result.TextHeight;
            if (_new.IsChecked == true && (!UKit.Num(_height, out height) || height <= 0)) { if (status != null) status.Text = "Cao chữ phải là số dương."; return null; }
            // Edit is tested before attribute, and anything else falls back to new text. The order
            // falls back to ClickOrder in the same way.
            var target = _edit.IsChecked == true ? NumberTarget.EditText : _attr.IsChecked == true ? NumberTarget.Attribute : NumberTarget.AddText;
            if (target == NumberTarget.Attribute && _tag.Text.Trim().Length == 0) { if (status != null) status.Text = "Gõ hoặc chọn tên tag thuộc tính nhận số."; return null; }
            // A new object is built every time, so the incoming settings are never modified and a
            // cancelled dialog leaves them as they were.
            return new NumberingSettings
            {
                Target = target,
                Prefix = _prefix.Text,
                Suffix = _suffix.Text,
                Start = start,
                Step = step,
                Digits = _digits.SelectedIndex + 1,
                AttributeTag = _tag.Text.Trim(),
                ReplaceNumberOnly = _numOnly.IsChecked == true,
                UseMText = _mtext.IsChecked == true,
                TextHeight = height,
                Continue = _continue.IsChecked == true,
                Order = _oX.IsChecked == true ? NumberOrder.ByX : _oY.IsChecked == true ? NumberOrder.ByY
                    : _oRows.IsChecked == true ? NumberOrder.Rows : _oPath.IsChecked == true ? NumberOrder.AlongPolyline : NumberOrder.ClickOrder,
            };
        }

        private void Preview()
        {
            // Runs Read without a status block, so typing mistakes only change the sample line and
            // never the error area.
            var s = Read(null);
            // An invalid start, a zero step, or a bad height while new text is chosen all produce
            // the placeholder line. Otherwise AutoNumber.Preview renders a sample from the
            // validated settings.
            _preview.Text = s == null ? "Ví dụ: (số bắt đầu / bước chưa hợp lệ)" : "Ví dụ: " + AutoNumber.Preview(s);
        }

        private bool Ok(TextBlock status)
        {
            // Same validation as the preview but with the status block, so the user sees why the
            // dialog stays open.
            var s = Read(status);
            if (s == null) return false;
            // Result is overwritten only once every check has passed.
            Result = s;
            return true;
        }

        public static NumberingSettings Show(NumberingSettings s, IReadOnlyList<string> tags)
        {
            var dlg = new NumberingDialog(s, tags);
            // ShowModalWindow returns a nullable bool, so comparing with true treats both false
            // and null as not confirmed, and null is returned for them.
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
        }
    }
}
