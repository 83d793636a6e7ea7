/*
 * Lets the user pick a coal seam and whether to build its roof, its floor or both as surfaces,
 * along with options for section points, boundary, faults, edge trimming, mesh and contours. It
 * returns a SeamSurfaceStyle, or null. Show fills every control from a previous style, opens the
 * window modally through AutoCAD and returns _result. A count function from the caller is called
 * by Refresh whenever the seam, side or section-points choice changes, and its text is shown in
 * _info. Accept checks the seam and the three number boxes before building the style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Model3D.UI
{
    /// <summary>Mặt vách / trụ vỉa: chọn vỉa + bề mặt + có chọn thêm ranh giới, lưới, đồng mức.</summary>
    public sealed class SeamSurfaceDialog : Window
    {
        /// <summary>
        /// The order fixes the Sides code: index 0 is the roof, 1 the floor and 2 both. The style
        /// stores the combo index as is.
        /// </summary>
        private static readonly string[] SideNames = { "Vách vỉa", "Trụ vỉa", "Cả vách và trụ (2 bề mặt)" };

        private readonly ComboBox _seam = new();
        private readonly ComboBox _side = new();
        private readonly TextBox _maxEdge = new();
        private readonly TextBox _interval = new();
        private readonly TextBox _h = new();
        private readonly CheckBox _section = Box("Thêm điểm vách / trụ trên các mặt cắt địa chất ZALDELIA đã vẽ (điểm khống chế đường vỉa giữa các lỗ khoan)");
        private readonly CheckBox _boundary = Box("Chọn polyline kín làm ranh giới (không chọn: bao lồi các điểm)");
        private readonly CheckBox _faults = Box("Chọn thêm đường đứt gãy (đứt gãy của dự án — ZALDELIA_DC_DUTGAY — đã dùng sẵn; không nội suy qua đứt gãy)");
        private readonly CheckBox _mesh = Box("Vẽ lưới mặt 3D (tô màu theo cao độ)");
        private readonly CheckBox _contours = Box("Vẽ đường đồng mức vách / trụ");
        private readonly TextBlock _info = DialogKit.Hint("");
        private readonly TextBlock _error = DlgUtil.Error();
        /// <summary>
        /// Called with the seam name, the side index and the section-points flag; the string it
        /// returns is shown as it stands.
        /// </summary>
        private readonly Func<string, int, bool, string> _count;
        /// <summary>
        /// Set only after Accept passes its checks, so Show returns null on cancel or close.
        /// </summary>
        private SeamSurfaceStyle _result;

        private static CheckBox Box(string text) =>
            new() { Content = text, Margin = new Thickness(0, 4, 0, 4) };

        private SeamSurfaceDialog(SeamSurfaceStyle s, IReadOnlyList<string> seams, Func<string, int, bool, string> count, string project)
        {
            DialogKit.ApplyTheme(this, "Bề mặt vách / trụ vỉa", 620);
            _count = count;
            _seam.ItemsSource = seams;
            // Picks the saved seam by a case-insensitive match and falls back to the first seam if
            // it is missing. With an empty list nothing is selected, which Refresh and Accept
            // treat as "no seam".
            _seam.SelectedItem = seams.FirstOrDefault(x =>
                string.Equals(x, s.Seam, StringComparison.OrdinalIgnoreCase)) ?? seams.FirstOrDefault();
            _side.ItemsSource = SideNames;
            // Clamps a saved Sides value into 0..2; for example, 5 becomes 2 (both) and -1 becomes
            // 0 (roof).
            _side.SelectedIndex = Math.Max(0, Math.Min(2, s.Sides));
            // A saved MaxEdge of 0 or less is shown as a plain 0, which means no trimming. A
            // positive value is shown with one decimal.
            _maxEdge.Text = s.MaxEdge > 0 ? DialogKit.F(s.MaxEdge, 1) : "0";
            _interval.Text = DialogKit.F(s.Interval, 2);
            _h.Text = DialogKit.F(s.TextHeight, 2);
            _section.IsChecked = s.SectionPoints;
            _boundary.IsChecked = s.PickBoundary;
            _faults.IsChecked = s.PickFaults;
            _mesh.IsChecked = s.Mesh;
            _contours.IsChecked = s.Contours;
            // Only these three inputs are passed to count, so only they trigger Refresh. The
            // handlers are attached after the selections above were set, so those first settings
            // did not fire them.
            _seam.SelectionChanged += (_, _) => Refresh();
            _side.SelectionChanged += (_, _) => Refresh();
            _section.Checked += (_, _) => Refresh();
            _section.Unchecked += (_, _) => Refresh();

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(DialogKit.Hint(
                "Dự án " + project + ". Mỗi lỗ khoan gặp vỉa một điểm X, Y, Z tại vách (hoặc trụ) theo quỹ đạo thật của lỗ cong; " +
                "nội suy tuyến tính trên lưới tam giác như bình đồ đẳng trị. Kết quả là BỀ MẶT ZALDELIA tên VIA_<vỉa>_VACH / _TRU: " +
                "chọn được làm vách / trụ vỉa khi tính khối lượng, cắt mặt cắt."));
            panel.Children.Add(DialogKit.Form(250, ("Vỉa", _seam), ("Bề mặt", _side)));
            panel.Children.Add(_section);
            panel.Children.Add(_info);
            panel.Children.Add(_boundary);
            panel.Children.Add(_faults);
            panel.Children.Add(DialogKit.Form(250, ("Bỏ tam giác mép có cạnh > (m, 0 = không)", _maxEdge)));
            panel.Children.Add(_mesh);
            panel.Children.Add(_contours);
            panel.Children.Add(DialogKit.Form(250,
                ("Khoảng cao đều đồng mức (m)", _interval), ("Cao chữ nhãn đồng mức (m)", _h)));
            panel.Children.Add(DialogKit.Hint(
                "Đứt gãy chỉ ngắt nội suy của lưới / đồng mức vẽ ra lúc này; Lộ thiên bấm \"Cập nhật\" bề mặt sẽ dựng lại từ điểm (không biết đứt gãy) " +
                "— khi có đứt gãy, chạy lại lệnh này sau khi sửa số liệu thay vì Cập nhật bên Lộ thiên."));
            panel.Children.Add(_error);
            var (ok, _, buttons) = DlgUtil.Buttons("Dựng");
            ok.Click += (_, _) => Accept();
            panel.Children.Add(buttons);
            Content = panel;
            // Fills _info once before the window is shown, since no handler has run yet.
            Refresh();
        }

        private void Refresh()
        {
            // A SelectedIndex of -1 is passed to count as 0.
            var seam = _seam.SelectedItem as string;
            _info.Text = seam == null
                ? "Dự án chưa có vỉa nào."
                : _count(seam, Math.Max(0, _side.SelectedIndex), _section.IsChecked == true);
        }

        private void Accept()
        {
            // This fails only when nothing is selected, which happens when the project has no
            // seams.
            if (_seam.SelectedItem is not string seam)
            {
                _error.Text = "Chọn vỉa.";
                return;
            }
            // The checks stop at the first failure. MaxEdge may be 0, but the contour interval and
            // the text height must be positive.
            if (!DialogKit.Num(_maxEdge, out var maxEdge) || maxEdge < 0
                || !DialogKit.Num(_interval, out var interval) ||
                interval <= 0 || !DialogKit.Num(_h, out var height) || height <= 0)
            {
                _error.Text = "Cạnh tối đa ≥ 0; khoảng cao đều, cao chữ > 0.";
                return;
            }
            // Sides uses the same 0..2 code that the constructor reads back on the next opening.
            _result = new SeamSurfaceStyle
            {
                Seam = seam,
                Sides = Math.Max(0, _side.SelectedIndex),
                SectionPoints = _section.IsChecked == true,
                PickBoundary = _boundary.IsChecked == true,
                PickFaults = _faults.IsChecked == true,
                MaxEdge = maxEdge,
                Mesh = _mesh.IsChecked == true,
                Contours = _contours.IsChecked == true,
                Interval = interval,
                TextHeight = height,
            };
            // Closes the modal window; when a check fails the window stays open with the message
            // shown.
            DialogResult = true;
        }

        /// <summary>
        /// Blocks until the window closes and returns null unless Accept succeeded.
        /// </summary>
        public static SeamSurfaceStyle Show(SeamSurfaceStyle s, IReadOnlyList<string> seams,
            Func<string, int, bool, string> count, string project)
        {
            var dlg = new SeamSurfaceDialog(s, seams, count, project);
            Application.ShowModalWindow(dlg);
            return dlg._result;
        }
    }
}
