/*
 * Shows a modal dialog that collects the settings for labelling lines and returns them to the
 * caller. The constructor maps earlier settings onto radio groups, text boxes and a decimals
 * combo, then lays them out in sections. Unlike the scale bar dialog, this one has no live
 * preview, and all validation happens in Ok when the user confirms. Show returns the settings
 * built by Ok only when the window closes with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using Math = System.Math;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Utilities.UI
{
    /// <summary>Hộp thoại Nhãn đường đồng mức/đồng đẳng: nguồn giá trị (Z đỉnh / thuộc tính XData),
    /// khoảng cách nhãn, chữ số lẻ, tiền/hậu tố, đường cái, cao chữ, che nét, layer nhãn.</summary>
    public sealed class LineLabelDialog : Window
    {
        /// <summary>
        /// Seeded with the incoming settings and replaced by Ok with the validated values.
        /// </summary>
        public LineLabelSettings? Result { get; private set; }

        /// <summary>
        /// The shared group name "src" keeps the three source options mutually exclusive, and
        /// "mask" does the same for the two masking options.
        /// </summary>
        private readonly RadioButton _auto = UKit.Radio("Tự động", "src", tip:
            "Polyline 2D: Elevation · đường 3D: Z đỉnh · cao độ 0 mà có số trong XData thì lấy XData");
        private readonly RadioButton _elev = UKit.Radio("Elevation / Z đỉnh", "src");
        private readonly RadioButton _prop = UKit.Radio("Thuộc tính số (XData, tên layer)", "src");

        private readonly TextBox _spacing = UKit.Box("100", 70);
        private readonly TextBox _height = UKit.Box("2", 70);
        private readonly TextBox _interval = UKit.Box("10", 70);
        private readonly TextBox _prefix = UKit.Box("", 70);
        private readonly TextBox _suffix = UKit.Box("", 70);
        private readonly TextBox _layer = UKit.Box("GC-NHAN_DUONG", 180);
        /// <summary>
        /// Each item's index equals its decimal count, so SelectedIndex is used directly as the
        /// number of decimals.
        /// </summary>
        private readonly ComboBox _dec = new ComboBox { Width = 70, ItemsSource = new[] { "0", "1", "2", "3" } };
        private readonly CheckBox _major = UKit.Check("Chỉ ghi đường cái — bội số của");
        private readonly CheckBox _replace = UKit.Check("Ghi lại: xóa nhãn ZALDELIA cũ của chính các đường được chọn", true);
        private readonly RadioButton _mask = UKit.Radio("Che nét dưới chữ (MTEXT nền che)", "mask");
        private readonly RadioButton _noMask = UKit.Radio("Không che (TEXT)", "mask");

        private LineLabelDialog(LineLabelSettings s)
        {
            DialogKit.ApplyTheme(this, "Nhãn đường đồng mức / đồng đẳng", 540);
            // The lines after this select one option per radio group. Any source other than
            // Elevation or Property selects Auto, and any mask other than None selects masking.
            Result = s;
            (s.Source == LabelSource.Elevation ? _elev
                : s.Source == LabelSource.Property ? _prop : _auto).IsChecked = true;
            // A negative spacing is shown as 0. A missing text height or major interval falls back
            // to 2 or 10.
            _spacing.Text = UKit.F(Math.Max(0, s.Spacing));
            _height.Text = UKit.F(s.TextHeight > 0 ? s.TextHeight : 2);
            // Clamped into 0–3 so that the index always matches an existing item.
            _dec.SelectedIndex = Math.Max(0, Math.Min(3, s.Decimals));
            _major.IsChecked = s.MajorOnly;
            _interval.Text = UKit.F(s.MajorInterval > 0 ? s.MajorInterval : 10);
            _prefix.Text = s.Prefix;
            _suffix.Text = s.Suffix;
            _layer.Text = string.IsNullOrWhiteSpace(s.Layer) ? "GC-NHAN_DUONG" : s.Layer;
            _replace.IsChecked = s.ReplaceOld;
            (s.Mask == LabelMask.None ? _noMask : _mask).IsChecked = true;

            var body = new StackPanel();
            body.Children.Add(DialogKit.Section("GIÁ TRỊ LẤY TỪ"));
            body.Children.Add(UKit.Wrap(_auto, _elev, _prop));
            body.Children.Add(DialogKit.Section("ĐẶT NHÃN"));
            body.Children.Add(DialogKit.Form(190,
                ("Khoảng cách nhãn (m)", UKit.Wrap(_spacing, new TextBlock { Text = "  0 = bấm điểm đặt từng nhãn", VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 })),
                ("Cao chữ (đv bản vẽ)", UKit.Wrap(_height, new TextBlock { Text = "  1:1000, chữ 2 mm → 2", VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 })),
                ("Số chữ số lẻ", _dec),
                ("Tiền tố / hậu tố", UKit.Wrap(_prefix, new TextBlock { Width = 8 }, _suffix)),
                ("Layer nhãn", _layer)));
            body.Children.Add(UKit.Wrap(_major, _interval));
            body.Children.Add(UKit.Wrap(_mask, _noMask));
            body.Children.Add(_replace);
            body.Children.Add(DialogKit.Hint(
                "Chữ xoay theo hướng đường, luôn đọc xuôi (không lộn ngược); font số liệu theo ZALDELIA_FONTSO. "
                + "Nền che in ra màu nền giấy, đường dưới chữ vẫn nguyên (xóa nhãn là đường hiện lại)."));
            UKit.Frame(this, body, "Chọn đường", Ok);
        }

        /// <summary>
        /// Validates the fields in order and stops at the first failure, writing its message to
        /// status. Prefix and suffix are taken as typed, without any check.
        /// </summary>
        private bool Ok(TextBlock status)
        {
            // A spacing of 0 is accepted as a valid value.
            if (!UKit.Num(_spacing, out double spacing) || spacing < 0) { status.Text = "Khoảng cách: số ≥ 0 (0 = bấm điểm)."; return false; }
            if (!UKit.Num(_height, out double h) || h <= 0) { status.Text = "Cao chữ phải là số dương."; return false; }
            // The major interval is only enforced when "major lines only" is ticked. Otherwise, an
            // invalid value is quietly replaced with 10, so the stored interval is always
            // positive.
            if (!UKit.Num(_interval, out double interval) || interval <= 0) { if (_major.IsChecked == true) { status.Text = "Khoảng đường cái phải là số dương."; return false; } interval = 10; }
            string layer = _layer.Text.Trim();
            // The trimmed layer name must be non-empty and contain none of these characters.
            if (layer.Length == 0 || layer.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0)
            { status.Text = "Tên layer không hợp lệ."; return false; }
            // Decimals is clamped at 0 because SelectedIndex is -1 when nothing is selected. The
            // mask is written back as Matte for any choice other than "no mask".
            Result = new LineLabelSettings
            {
                Source = _elev.IsChecked == true ? LabelSource.Elevation
                    : _prop.IsChecked == true ? LabelSource.Property : LabelSource.Auto,
                Spacing = spacing, TextHeight = h, Decimals = Math.Max(0, _dec.SelectedIndex),
                MajorOnly = _major.IsChecked == true, MajorInterval = interval,
                Prefix = _prefix.Text, Suffix = _suffix.Text, Layer = layer,
                ReplaceOld = _replace.IsChecked == true,
                Mask = _noMask.IsChecked == true ? LabelMask.None : LabelMask.Matte
            };
            return true;
        }

        /// <summary>
        /// Any close other than a true dialog result returns null, even though Result was seeded.
        /// </summary>
        public static LineLabelSettings? Show(LineLabelSettings s)
        {
            var dlg = new LineLabelDialog(s);
            return Application.ShowModalWindow(dlg) == true ? dlg.Result : null;
        }
    }
}
