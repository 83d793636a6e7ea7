/*
 * Shows the survey points read from the drawing (name, X north, Y east, height, layer) so the user
 * can untick the ones not wanted and choose the point type for the catalogue (or let it follow
 * whether the point lies underground). Returns the ticked points and the type, or null on cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI
{
    public sealed class ReadPointsDialog : Window
    {
        private const string ByPlace = "(theo vị trí: trong lò / trên mặt)";

        public sealed record Result(List<SurveyTools.Found> Points, string? Kind);

        private sealed class Row
        {
            public bool Use { get; set; } = true;
            public SurveyTools.Found Point { get; init; } = null!;
            public string Name => Point.Name;
            public string N => DialogKit.F(Point.N);
            public string E => DialogKit.F(Point.E);
            public string H => Point.H is double h ? DialogKit.F(h) : "";
            public string Layer => Point.Layer;
        }

        private readonly List<Row> _rows;
        private readonly ComboBox _kind = new() { Width = 260 };
        private Result? _result;

        private ReadPointsDialog(IReadOnlyList<SurveyTools.Found> found, int total)
        {
            DialogKit.ApplyTheme(this, "Đọc điểm từ bản vẽ", 700);
            _rows = found.Select(f => new Row { Point = f }).ToList();
            var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, Height = 360, ItemsSource = _rows };
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Lấy", Binding = new System.Windows.Data.Binding(nameof(Row.Use)) });
            foreach (var (h, p) in new[] { ("Tên", nameof(Row.Name)), ("X (Bắc)", nameof(Row.N)), ("Y (Đông)", nameof(Row.E)), ("H", nameof(Row.H)), ("Layer", nameof(Row.Layer)) })
                grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(p), IsReadOnly = true });
            _kind.ItemsSource = new[] { ByPlace }.Concat(PointKinds.All).ToList();
            _kind.SelectedIndex = 0;

            var ok = new Button { Content = "Thêm vào danh mục", IsDefault = true, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 6, 0) };
            ok.Click += (_, _) =>
            {
                var picked = _rows.Where(r => r.Use).Select(r => r.Point).ToList();
                if (picked.Count == 0) return;
                _result = new Result(picked, _kind.SelectedIndex == 0 ? null : (string)_kind.SelectedItem);
                DialogResult = true;
            };
            var cancel = new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(10, 3, 10, 3) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(DialogKit.Hint($"Đọc được {found.Count} điểm có tên trong {total} điểm. Bỏ tick điểm không lấy."));
            root.Children.Add(grid);
            root.Children.Add(DialogKit.Form(120, ("Loại mốc", _kind)));
            root.Children.Add(buttons);
            Content = root;
        }

        /// <summary>Các điểm được chọn và loại mốc (null = theo vị trí); null khi hủy.</summary>
        public static Result? Show(IReadOnlyList<SurveyTools.Found> found, int total)
        {
            var dlg = new ReadPointsDialog(found, total);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
            return dlg._result;
        }
    }
}
