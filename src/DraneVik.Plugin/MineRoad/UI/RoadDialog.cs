/*
 * The mine-road dialog: the design's main parameters (name, road class, terrain, speed, lanes,
 * maximum grade, stake spacing, ground source), the result of the last computation (or its error)
 * and the buttons of what to do next. It edits a copy of the design and returns the chosen action
 * with that copy; closing the window returns the action Ok and no design.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.MineRoad.UI
{
    public sealed class RoadDialog : Window
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly RoadDesign _d;
        private readonly TextBox _name = new(), _speed = new(), _lanes = new(), _grade = new(), _step = new(), _layers = new();
        private readonly ComboBox _class = new(), _terrain = new(), _ground = new(), _surface = new();
        private readonly TextBlock _error = new() { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        private RoadAction _action = RoadAction.Ok;
        private bool _done;

        private RoadDialog(RoadDesign d, RoadResult? r, string error, IReadOnlyList<string> surfaces, int tab)
        {
            DialogKit.ApplyTheme(this, "Tuyến đường mỏ", 560);
            _d = JsonSerializer.Deserialize<RoadDesign>(JsonSerializer.Serialize(d))!;
            _name.Text = _d.Name;
            _class.ItemsSource = Enum.GetValues(typeof(RoadClass)).Cast<RoadClass>().Select(RoadStandard.ClassName).ToList();
            _class.SelectedIndex = (int)_d.Class;
            _terrain.ItemsSource = Enum.GetValues(typeof(RoadTerrain)).Cast<RoadTerrain>().Select(RoadStandard.TerrainName).ToList();
            _terrain.SelectedIndex = (int)_d.Terrain;
            _speed.Text = _d.Speed.ToString(Inv);
            _lanes.Text = _d.Lanes.ToString(Inv);
            _grade.Text = _d.MaxGrade.ToString(Inv);
            _step.Text = _d.StakeStep.ToString(Inv);
            _ground.ItemsSource = new[] { "Đường có cao độ trên các layer", "Bề mặt TIN" };
            _ground.SelectedIndex = (int)_d.Ground;
            _surface.ItemsSource = surfaces;
            _surface.SelectedItem = surfaces.FirstOrDefault(s => s == _d.Surface);
            _layers.Text = _d.GroundLayers;

            var form = DialogKit.Form(170, ("Tên tuyến", _name), ("Cấp đường", _class), ("Địa hình", _terrain), ("Tốc độ (km/h)", _speed),
                ("Số làn", _lanes), ("Dốc dọc tối đa (%)", _grade), ("Khoảng cọc (m)", _step), ("Mặt đất lấy từ", _ground),
                ("Bề mặt", _surface), ("Layer đường có cao độ (;)", _layers));
            var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            result.Text = r == null ? "Chưa tính được."
                : FormattableString.Invariant($"Dài {r.Alignment.Length:0.0} m, {r.Stakes.Count} cọc, {r.Sections.Count} trắc ngang; đào {r.Volume.Cut:#,##0} m³, đắp {r.Volume.Fill:#,##0} m³; {r.Checks.Count(c => !c.Ok)} chỉ tiêu không đạt.");
            _error.Text = error;
            var tabs = new TabControl { Margin = new Thickness(0, 0, 0, 8) };
            tabs.Items.Add(new TabItem { Header = "Thông số", Content = form });
            tabs.Items.Add(new TabItem { Header = "Kết quả", Content = new StackPanel { Children = { result, _error } } });
            tabs.SelectedIndex = tab is 0 or 1 ? tab : error.Length > 0 ? 1 : 0;

            var actions = new WrapPanel();
            foreach (var (text, act) in new (string, RoadAction)[]
            {
                ("Tính lại", RoadAction.Recompute), ("Bình đồ", RoadAction.DrawPlan), ("Trắc dọc", RoadAction.DrawProfile),
                ("Trắc ngang", RoadAction.DrawCross), ("Bảng", RoadAction.Tables), ("Vẽ tất cả", RoadAction.DrawAll),
                ("Excel", RoadAction.Excel), ("Đường đỏ từ polyline", RoadAction.RedLine), ("Đường đỏ từ trục 3D", RoadAction.RedLine3d), ("Lưu", RoadAction.Ok),
            })
            {
                var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
                b.Click += (_, _) => Close(act);
                actions.Children.Add(b);
            }
            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(tabs);
            root.Children.Add(actions);
            Content = root;
        }

        /// <summary>Việc cần làm và bản thiết kế đã sửa; thiết kế null khi đóng hộp thoại.</summary>
        public static (RoadAction Action, RoadDesign? Design) Show(RoadDesign d, RoadResult? r, string error, IReadOnlyList<string> surfaces, int tab)
        {
            var dlg = new RoadDialog(d, r, error, surfaces, tab);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
            return dlg._done ? (dlg._action, dlg._d) : (RoadAction.Ok, null);
        }

        private void Close(RoadAction action)
        {
            static bool Num(TextBox t, out double v) => DialogKit.Num(t, out v);
            if (_name.Text.Trim().Length == 0) { _error.Text = "Nhập tên tuyến."; return; }
            if (!Num(_speed, out double speed) || speed <= 0 || !Num(_lanes, out double lanes) || lanes < 1
                || !Num(_grade, out double grade) || grade <= 0 || !Num(_step, out double step) || step <= 0)
            { _error.Text = "Tốc độ, số làn, dốc dọc, khoảng cọc phải là số dương."; return; }
            _d.Name = _name.Text.Trim();
            var cls = (RoadClass)Math.Max(0, _class.SelectedIndex);
            if (cls != _d.Class) { _d.Class = cls; _d.ApplyClass(); }
            _d.Terrain = (RoadTerrain)Math.Max(0, _terrain.SelectedIndex);
            _d.Speed = speed;
            _d.Lanes = (int)lanes;
            _d.MaxGrade = grade;
            _d.StakeStep = step;
            _d.Ground = (GroundKind)Math.Max(0, _ground.SelectedIndex);
            _d.Surface = _surface.SelectedItem as string ?? "";
            _d.GroundLayers = _layers.Text.Trim();
            _action = action;
            _done = true;
            DialogResult = true;
        }
    }
}
