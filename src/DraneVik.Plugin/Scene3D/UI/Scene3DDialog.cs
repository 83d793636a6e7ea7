/*
 * The dialog of the 3D scene export, built in code. Its tabs edit the drawing's export settings
 * held in a shared Scene3DDialogState: Chung (region, surface, folder, name, preset), Layer (the
 * role of each layer), Cây & vật thể (the tree group of each block), Nhà (building rules) and
 * Địa hình & xuất (terrain and export options, cameras, sun). A button writes the inputs back,
 * records its action and closes the dialog; the command carries the action out and reopens it.
 */
namespace DraneVik.Plugin.Features.Scene3D.UI;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Features.Scene3D.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.UI;

public enum Scene3DAction { Close, Guide, PickRegion, AddView, ApplyPreset, SavePreset, Preview, Export }

/// <summary>What the dialog shows and edits; the command fills it before each opening.</summary>
public sealed class Scene3DDialogState
{
    public Scene3DState S { get; set; } = new();
    public List<string> Surfaces { get; set; } = new();
    public List<string> Presets { get; set; } = new();
    public List<LayerRoleRow> Layers { get; set; } = new();
    public List<TreeRow> Trees { get; set; } = new();
    public string Status { get; set; } = "";
    public int Tab { get; set; }
}

public sealed class Scene3DDialog : Window
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Scene3DDialogState _st;
    private Scene3DAction _action;
    private readonly TabControl _tabs = new() { Height = 460 };
    private readonly ComboBox _surface = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _preset = new() { Width = 260, IsEditable = true, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _folder = new() { Width = 360 }, _name = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _onlyRoles = new() { Content = "Chỉ hiện layer có vai trò", Margin = new Thickness(0, 0, 0, 6) };
    private readonly ObservableCollection<BuildingRuleRow> _rules;
    private readonly TextBox _floor = N(), _rock = N(), _arc = N(), _edge = N(), _sun = N();
    private readonly CheckBox _contours = C("Xuất đồng mức"), _labels = C("Xuất nhãn"), _cosTexts = C("Xuất chữ cao độ"),
        _reference = C("Nét tham chiếu (nét layer \"Bỏ qua\" sang ZALDELIA 3D)"), _cameras = C("4 góc chim bay + nhìn từ trên tự động");

    private static TextBox N() => new() { Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
    private static CheckBox C(string text) => new() { Content = text, Margin = new Thickness(0, 3, 0, 3) };

    /// <summary>Shows the dialog; the command then carries out the action returned.</summary>
    public static Scene3DAction Show(Scene3DDialogState st)
    {
        var w = new Scene3DDialog(st);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w._action;
    }

    private Scene3DDialog(Scene3DDialogState st)
    {
        _st = st;
        var s = st.S;
        var o = s.Options;
        DialogKit.ApplyTheme(this, "Xuất phối cảnh 3D", width: 820);

        var region = s.RegionHandle.Length > 0 ? $"polyline kín {s.RegionHandle}"
            : s.Window.Length == 4 ? $"cửa sổ {s.Window[2] - s.Window[0]:0} × {s.Window[3] - s.Window[1]:0} m" : "mặc định (ranh giới / khung bao bề mặt)";
        _surface.ItemsSource = st.Surfaces;
        _surface.SelectedItem = st.Surfaces.Contains(s.Surface) ? s.Surface : st.Surfaces.FirstOrDefault();
        _preset.ItemsSource = st.Presets;
        _preset.Text = s.Preset;
        (_folder.Text, _name.Text) = (s.Folder, s.Name);
        var general = new StackPanel();
        general.Children.Add(DialogKit.Form(160,
            ("Vùng xuất", GridKit.Wrap(DialogKit.Label(region + "   "), GridKit.Btn("Chọn vùng…", () => Finish(Scene3DAction.PickRegion)))),
            ("Bề mặt địa hình", _surface),
            ("Thư mục lưu", GridKit.Wrap(_folder, GridKit.Btn("…", () => _folder.Text = FolderPicker.Pick(this, "Thư mục lưu phối cảnh", _folder.Text) ?? _folder.Text))),
            ("Tên", _name),
            ("Mẫu xuất", GridKit.Wrap(_preset, GridKit.Btn("Áp mẫu", () => Finish(Scene3DAction.ApplyPreset)), GridKit.Btn("Lưu thành mẫu", () => Finish(Scene3DAction.SavePreset))))));
        general.Children.Add(DialogKit.Hint("Bản vẽ có đối tượng lạc ở xa thì nên chọn vùng. Kết quả: thư mục <tên>.zaldelia3d gồm scene.glb và scene.json."));

        var layers = new ObservableCollection<LayerRoleRow>(st.Layers);
        var roleNames = SceneRoles.All.Select(SceneRoles.Name).ToList();
        var layerGrid = Grid(layers,
            new DataGridTextColumn { Header = "Layer", Binding = new Binding(nameof(LayerRoleRow.Layer)), IsReadOnly = true, Width = 200 },
            new DataGridComboBoxColumn { Header = "VAI TRÒ", ItemsSource = roleNames, SelectedItemBinding = new Binding(nameof(LayerRoleRow.Role)), Width = 190 },
            new DataGridTextColumn { Header = "Gợi ý", Binding = new Binding(nameof(LayerRoleRow.Suggested)), IsReadOnly = true, Width = 150 },
            Count("Điểm", nameof(LayerRoleRow.Points)), Count("Hở", nameof(LayerRoleRow.Open)), Count("Kín", nameof(LayerRoleRow.Closed)),
            Count("Block", nameof(LayerRoleRow.Blocks)), Count("Chữ", nameof(LayerRoleRow.Texts)), Count("Hatch", nameof(LayerRoleRow.Hatches)));
        _onlyRoles.Checked += (_, _) => layerGrid.ItemsSource = layers.Where(r => r.Role != SceneRoles.Name(SceneRole.Ignore)).ToList();
        _onlyRoles.Unchecked += (_, _) => layerGrid.ItemsSource = layers;
        var layerTab = new DockPanel();
        DockPanel.SetDock(_onlyRoles, Dock.Top);
        layerTab.Children.Add(_onlyRoles);
        layerTab.Children.Add(layerGrid);

        var groups = o.TreeGroups.Select(g => g.Key).ToList();
        var trees = Grid(new ObservableCollection<TreeRow>(st.Trees),
            new DataGridTextColumn { Header = "Block", Binding = new Binding(nameof(TreeRow.Key)), IsReadOnly = true, Width = 220 },
            Count("Số", nameof(TreeRow.Count)),
            new DataGridTextColumn { Header = "Layer", Binding = new Binding(nameof(TreeRow.Layers)), IsReadOnly = true, Width = 220 },
            new DataGridComboBoxColumn { Header = "Nhóm cây", ItemsSource = groups, SelectedItemBinding = new Binding(nameof(TreeRow.Group)), Width = 140 });

        _rules = new(o.BuildingRules.Select(r => new BuildingRuleRow
        {
            Keyword = r.Keyword, Floors = r.Floors?.ToString(Inv) ?? "", Height = r.Height?.ToString("0.##", Inv) ?? "",
        }));
        var rules = GridKit.Table(_rules, false, ("Từ khóa trong tên", nameof(BuildingRuleRow.Keyword), 260),
            ("Số tầng", nameof(BuildingRuleRow.Floors), 90), ("Cao (m), 0 = chỉ nền", nameof(BuildingRuleRow.Height), 160));
        var houses = new DockPanel();
        var floor = DialogKit.Form(160, ("Chiều cao một tầng (m)", _floor));
        DockPanel.SetDock(floor, Dock.Top);
        houses.Children.Add(floor);
        houses.Children.Add(rules);

        (_floor.Text, _rock.Text, _arc.Text, _edge.Text, _sun.Text) = (F(o.FloorHeight), F(o.RockSlopeDeg), F(o.ArcTolerance), F(o.MaxTriangleEdge), o.SunTime);
        (_contours.IsChecked, _labels.IsChecked, _cosTexts.IsChecked, _reference.IsChecked, _cameras.IsChecked) =
            (o.ExportContours, o.ExportLabels, o.ExportElevationTexts, o.ExportReferenceLines, o.AutoCameras);
        var export = new StackPanel();
        export.Children.Add(DialogKit.Form(220,
            ("Dốc hơn (°) thì ra đá / taluy", _rock), ("Dung sai chia cung (m)", _arc), ("Bỏ tam giác cạnh dài hơn (m, 0 = tự động)", _edge),
            ("Giờ mặt trời (vd 09:00, trống = 9:00 hôm xuất)", _sun)));
        foreach (var c in new[] { _contours, _labels, _cosTexts, _reference, _cameras }) export.Children.Add(c);
        export.Children.Add(GridKit.Wrap(GridKit.Btn("Thêm điểm nhìn…", () => Finish(Scene3DAction.AddView)),
            DialogKit.Label($"  {o.ViewPoints.Count} điểm nhìn đã thêm")));

        foreach (var (header, content) in new (string, UIElement)[] { ("Chung", general), ("Layer", layerTab), ("Cây & vật thể", trees), ("Nhà", houses), ("Địa hình & xuất", export) })
            _tabs.Items.Add(new TabItem { Header = header, Content = content });
        _tabs.SelectedIndex = st.Tab;

        var foot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        foot.Children.Add(GridKit.Btn("Hướng dẫn", () => Finish(Scene3DAction.Guide)));
        foot.Children.Add(GridKit.Btn("Xem trước", () => Finish(Scene3DAction.Preview)));
        foot.Children.Add(SurveyDialogKit.Primary("Xuất", () => Finish(Scene3DAction.Export)));
        foot.Children.Add(GridKit.Btn("Đóng", () => Finish(Scene3DAction.Close)));
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(_tabs);
        panel.Children.Add(DialogKit.Hint(st.Status));
        panel.Children.Add(foot);
        Content = panel;
    }

    private static string F(double v) => v.ToString("0.###", Inv);

    private static DataGridTextColumn Count(string header, string path) =>
        new() { Header = header, Binding = new Binding(path), IsReadOnly = true, Width = 55 };

    private static DataGrid Grid<T>(ObservableCollection<T> rows, params DataGridColumn[] columns)
    {
        var g = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        foreach (var c in columns) g.Columns.Add(c);
        return g;
    }

    /// <summary>Writes the inputs back into the state (numbers that don't read keep their value), records the action and closes.</summary>
    private void Finish(Scene3DAction action)
    {
        var s = _st.S;
        var o = s.Options;
        s.Surface = _surface.SelectedItem as string ?? s.Surface;
        (s.Preset, s.Folder, s.Name, o.SunTime) = (_preset.Text.Trim(), _folder.Text.Trim(), _name.Text.Trim(), _sun.Text.Trim());
        o.FloorHeight = Num(_floor, o.FloorHeight);
        o.RockSlopeDeg = Num(_rock, o.RockSlopeDeg);
        o.ArcTolerance = Num(_arc, o.ArcTolerance);
        o.MaxTriangleEdge = Num(_edge, o.MaxTriangleEdge);
        (o.ExportContours, o.ExportLabels, o.ExportElevationTexts, o.ExportReferenceLines, o.AutoCameras) =
            (_contours.IsChecked == true, _labels.IsChecked == true, _cosTexts.IsChecked == true, _reference.IsChecked == true, _cameras.IsChecked == true);
        o.BuildingRules = _rules.Where(r => r.Keyword.Trim().Length > 0).Select(r => new BuildingRule
        {
            Keyword = r.Keyword.Trim(),
            Floors = int.TryParse(r.Floors, NumberStyles.Integer, Inv, out var f) ? f : null,
            Height = double.TryParse(r.Height.Replace(',', '.'), NumberStyles.Float, Inv, out var h) ? h : null,
        }).ToList();
        _st.Tab = _tabs.SelectedIndex;
        _action = action;
        DialogResult = true;
    }

    private static double Num(TextBox t, double old) => DialogKit.Num(t, out var v) ? v : old;
}
