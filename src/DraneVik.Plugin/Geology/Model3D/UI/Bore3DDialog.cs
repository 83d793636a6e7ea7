/*
 * Lets the user choose which boreholes of a project to draw in 3D and sets the tube radius, label
 * height and seam labels, returning a Bore3DStyle or null. Show builds the window from a previous
 * Bore3DStyle and the project's (Name, Info) list, opens it modally through AutoCAD and returns
 * _result. Each hole becomes a HoleRow in an observable collection, and a three-column grid is
 * bound to it. The "all holes" checkbox turns the grid off without clearing its ticks. Accept
 * checks the two number boxes and the ticks, then builds the style and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Geology.Model3D.UI
{
    /// <summary>Lỗ khoan 3D: chọn hàng loạt lỗ + bán kính ống + cao chữ nhãn.</summary>
    public sealed class Bore3DDialog : Window
    {
        /// <summary>
        /// One grid row per borehole; only Use can be edited. The class raises no change
        /// notifications, so code that sets Use directly must refresh the grid itself, as SetAll
        /// does.
        /// </summary>
        public sealed class HoleRow
        {
            public bool Use { get; set; } = true;
            public string Name { get; set; } = "";
            public string Info { get; set; } = "";
        }

        /// <summary>
        /// Rows keep the order of the holes passed to Show, and Accept reads the ticked names back
        /// from here.
        /// </summary>
        private readonly ObservableCollection<HoleRow> _rows = new();
        private readonly DataGrid _grid;
        private readonly CheckBox _all = Box("Vẽ tất cả lỗ khoan của dự án (bỏ tick: chỉ các lỗ tick trong danh sách)");
        private readonly CheckBox _seams = Box("Ghi tên vỉa tại điểm gặp vách vỉa");
        private readonly TextBox _r = new();
        private readonly TextBox _h = new();
        private readonly TextBlock _error = DlgUtil.Error();
        /// <summary>
        /// Set only when Accept passes every check, so Show returns null when the user cancels or
        /// closes the window.
        /// </summary>
        private Bore3DStyle _result;

        private static CheckBox Box(string text) =>
            new() { Content = text, Margin = new Thickness(0, 4, 0, 4) };

        private Bore3DDialog(Bore3DStyle s, IReadOnlyList<(string Name, string Info)> holes, string project)
        {
            DialogKit.ApplyTheme(this, "Lỗ khoan 3D", 600);
            // Saved names are matched case-insensitively, so a saved "LK1" still ticks a row named
            // "lk1".
            var chosen = new HashSet<string>(s.Holes, StringComparer.OrdinalIgnoreCase);
            // A row starts ticked if the old style drew all holes or named none; otherwise it is
            // ticked only if its name was saved. For example, saved Holes {LK1} with AllHoles
            // false ticks only LK1, while an empty saved list ticks every row.
            foreach (var (name, info) in holes)
                _rows.Add(new HoleRow
                {
                    Name = name,
                    Info = info,
                    Use = s.AllHoles || chosen.Count == 0 || chosen.Contains(name),
                });
            _all.IsChecked = s.AllHoles;
            _seams.IsChecked = s.SeamNames;
            _r.Text = DialogKit.F(s.Radius, 2);
            _h.Text = DialogKit.F(s.TextHeight, 2);

            _grid = new DataGrid
            {
                ItemsSource = _rows,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                Height = 200,
                HeadersVisibility = DataGridHeadersVisibility.Column,
            };
            // Updating the source on PropertyChanged writes a click into HoleRow.Use at once, not
            // when the cell leaves edit mode, so Accept sees the latest ticks even if the user
            // presses the button right away.
            _grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "VẼ",
                Binding = new System.Windows.Data.Binding("Use")
                {
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                },
                Width = 45,
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "LỖ KHOAN",
                Binding = new System.Windows.Data.Binding("Name"),
                IsReadOnly = true,
                Width = 120,
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "SÂU · VỈA GẶP",
                Binding = new System.Windows.Data.Binding("Info"),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
            // These handlers are attached after IsChecked was set above, so they do not fire for
            // the starting value; the grid's first enabled state is set by hand on the next lines.
            _all.Checked += (_, _) => _grid.IsEnabled = false;
            _all.Unchecked += (_, _) => _grid.IsEnabled = true;
            _grid.IsEnabled = !s.AllHoles;

            var all = new Button { Content = "Tick hết", Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(10, 2, 10, 2) };
            var none = new Button { Content = "Bỏ hết", Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(10, 2, 10, 2) };
            all.Click += (_, _) => SetAll(true);
            none.Click += (_, _) => SetAll(false);
            var picks = new StackPanel { Orientation = Orientation.Horizontal };
            picks.Children.Add(all);
            picks.Children.Add(none);

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(DialogKit.Hint(
                $"Dự án {project} · {holes.Count} lỗ khoan. Mỗi lớp nham thạch là một polyline 3D dọc thân lỗ (lỗ cong theo độ lệch / phương vị đo), " +
                "màu theo bảng mã nham thạch; lớp than nét đậm. Xoay xem bằng 3DORBIT hoặc kiểu nhìn SE Isometric."));
            panel.Children.Add(_all);
            panel.Children.Add(_grid);
            panel.Children.Add(picks);
            panel.Children.Add(DialogKit.Form(260,
                ("Bán kính ống trụ (m, 0 = chỉ vẽ đường)", _r),
                ("Cao chữ tên / cao độ miệng (m)", _h)));
            panel.Children.Add(_seams);
            panel.Children.Add(DialogKit.Hint(
                "Ống trụ là khối Solid3d mỗi đoạn thẳng (than to gấp 1,5) — đẹp khi xoay 3D nhưng file nặng hơn; nên để 0 khi chỉ cần xem quỹ đạo. " +
                "Vẽ lại thì thay đúng hình 3D cũ của từng lỗ khoan (layer DC-LK_3D, DC-LK_3D_ONG, DC-LK_3D_NHAN)."));
            panel.Children.Add(_error);
            var (ok, _, buttons) = DlgUtil.Buttons("Vẽ");
            ok.Click += (_, _) => Accept();
            panel.Children.Add(buttons);
            Content = panel;
        }

        /// <summary>
        /// Overwrites Use on every row and then calls Items.Refresh, because the rows do not notify
        /// the grid.
        /// </summary>
        private void SetAll(bool on)
        {
            foreach (var r in _rows) r.Use = on;
            _grid.Items.Refresh();
        }

        private void Accept()
        {
            // The height is parsed only when the radius is valid. A radius of 0 is accepted and
            // means lines only; a height of 0 is rejected.
            if (!DialogKit.Num(_r, out var radius) || radius < 0
                || !DialogKit.Num(_h, out var height) || height <= 0)
            {
                _error.Text = "Bán kính ≥ 0, cao chữ > 0.";
                return;
            }
            var all = _all.IsChecked == true;
            var picked = _rows.Where(x => x.Use).Select(x => x.Name).ToList();
            // With "all" ticked, an empty pick list is allowed.
            if (!all && picked.Count == 0)
            {
                _error.Text = "Tick ít nhất một lỗ khoan (hoặc tick \"Vẽ tất cả\").";
                return;
            }
            _result = new Bore3DStyle
            {
                AllHoles = all,
                Holes = all ? new List<string>() : picked,
                Radius = radius,
                TextHeight = height,
                SeamNames = _seams.IsChecked == true,
            };
            // Setting DialogResult closes the modal window; when a check fails the window stays
            // open and shows the message instead.
            DialogResult = true;
        }

        /// <summary>
        /// Blocks until the window closes; the result is null unless Accept succeeded.
        /// </summary>
        public static Bore3DStyle Show(Bore3DStyle s, IReadOnlyList<(string Name, string Info)> holes, string project)
        {
            var dlg = new Bore3DDialog(s, holes, project);
            Application.ShowModalWindow(dlg);
            return dlg._result;
        }
    }
}
