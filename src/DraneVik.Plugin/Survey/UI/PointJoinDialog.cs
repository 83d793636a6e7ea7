/*
 * Builds the dialog that joins named points with polylines entirely in code, and keeps its options
 * between uses. Show reads the drawing's layer names, loads the saved PointJoinSettings and opens
 * the window modally. Typing in the name list reparses it through Logic.PointJoin.Parse to refresh
 * a summary line. On accept the inputs are checked and copied into a fresh PointJoinSettings,
 * which is saved and returned. Cancelling returns null and keeps the options saved earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Tùy chọn hộp Nối điểm, lưu lại cho lần mở sau (kể cả danh sách tên).</summary>
public sealed class PointJoinSettings
{
    /// <summary>Danh sách tên đã nhập lần trước.</summary>
    public string Text { get; set; } = "";
    /// <summary>true = Polyline 3D. False = Polyline 2D.</summary>
    public bool ThreeD { get; set; } = true;
    /// <summary>Khép mọi đường, không cần gõ tên cuối = đầu.</summary>
    public bool CloseAll { get; set; }
    /// <summary>Layer chung cho các đường vẽ ra.</summary>
    public string Layer { get; set; } = "TD-NOI_DIEM";
    /// <summary>Điểm cos ZALDELIA (STT) + điểm đo phần mềm cũ.</summary>
    public bool FromCos { get; set; } = true;
    /// <summary>Mốc trong danh mục.</summary>
    public bool FromCatalog { get; set; } = true;
    /// <summary>POINT hoặc block có chữ tên ghi cạnh.</summary>
    public bool FromLabels { get; set; } = true;

    /// <summary>Đọc tùy chọn đã lưu từ SettingsStore.</summary>
    public static PointJoinSettings Load() => Core.SettingsStore.Load<PointJoinSettings>("noi-diem");
    /// <summary>Lưu tùy chọn qua SettingsStore.</summary>
    public void Save() => Core.SettingsStore.Save("noi-diem", this);
}

/// <summary>HỘP NỐI ĐIỂM: vẽ polyline qua các điểm theo danh sách tên.</summary>
public sealed class PointJoinDialog : Window
{
    /// <summary>
    /// Stays null until Accept passes all its checks; Show returns it after the modal window
    /// closes.
    /// </summary>
    private PointJoinSettings? _result;

    /// <summary>Text có theme Zaldelia.Hint (gợi ý dưới ô nhập).</summary>
    private static TextBlock Summary() => DialogKit.Styled(new TextBlock
    { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) }, "Zaldelia.Hint");

    /// <summary>
    /// Multi-line input where each line becomes one polyline; turning wrapping off keeps one visual
    /// line per row, including rows pasted from Excel.
    /// </summary>
    private readonly TextBox _text = new()
    {
        AcceptsReturn = true,
        AcceptsTab = false,
        Height = 190,
        TextWrapping = TextWrapping.NoWrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
    };

    /// <summary>
    /// Shares the "dim" group with _2d so only one mode can be checked; the constructor picks one
    /// from ThreeD.
    /// </summary>
    private readonly RadioButton _3d = new()
    {
        Content = "Polyline 3D (theo cao độ điểm)",
        GroupName = "dim",
        Margin = new Thickness(0, 0, 16, 0),
    };

    private readonly RadioButton _2d = new()
    {
        Content = "Polyline 2D (cao độ 0)",
        GroupName = "dim",
    };

    private readonly CheckBox _close = new()
    {
        Content = "Khép kín mọi đường (dòng có tên cuối = tên đầu luôn khép)",
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// Editable so a layer name missing from the list can be typed; Accept reads the text, not the
    /// selection.
    /// </summary>
    private readonly ComboBox _layer = new() { IsEditable = true, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };

    private readonly CheckBox _cos = new() { Content = "Điểm cos ZALDELIA (STT) + điểm đo phần mềm cũ", Margin = new Thickness(0, 0, 16, 0) };
    private readonly CheckBox _cat = new() { Content = "Mốc trong danh mục", Margin = new Thickness(0, 0, 16, 0) };
    private readonly CheckBox _lab = new() { Content = "POINT / block có chữ tên ghi cạnh" };

    private readonly TextBlock _preview = Summary();
    private readonly TextBlock _error = DlgUtil.Error();

    private PointJoinDialog(PointJoinSettings s, IEnumerable<string> layers)
    {
        DialogKit.ApplyTheme(this, "Nối điểm theo danh sách tên", 640);
        _text.Text = s.Text;
        (s.ThreeD ? _3d : _2d).IsChecked = true;
        _close.IsChecked = s.CloseAll;
        // Preset layer names come first, then the drawing's layers. Distinct with an ignore-case
        // comparer keeps the first spelling, so a drawing layer "td-noi_diem" does not add a
        // second entry.
        _layer.ItemsSource = new[] { "TD-NOI_DIEM", "TD-MEP_TANG", "TD-CHAN_TANG", "TD-DUONG" }.Concat(layers).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _layer.Text = s.Layer;
        _cos.IsChecked = s.FromCos;
        _cat.IsChecked = s.FromCatalog;
        _lab.IsChecked = s.FromLabels;

        // Attached after the saved text is assigned, so the first summary comes from the explicit
        // Preview call below.
        _text.TextChanged += (_, _) => Preview();

        var panel = new StackPanel { Margin = new Thickness(16) }; // padding 16
        panel.Children.Add(DialogKit.Section("DANH SÁCH TÊN ĐIỂM (MỖI DÒNG MỘT ĐƯỜNG)"));
        panel.Children.Add(DialogKit.Hint("Vd: 1-5-7-12 · 20:35 (dải 20 → 35) · P1:P9 · AT-1, AT-2, AT-3 (tên có gạch ngang thì ngăn bằng dấu phẩy / dấu cách) · 3-4-9-3 (tên cuối = tên đầu → khép kín). Dán từ Excel: mỗi HÀNG là một đường (các ô cùng hàng ngăn bằng Tab). Dòng bắt đầu # bỏ qua."));
        panel.Children.Add(_text);
        panel.Children.Add(_preview);

        panel.Children.Add(DialogKit.Section("CÁCH VẼ"));
        var modeRow = new StackPanel { Orientation = Orientation.Horizontal };
        modeRow.Children.Add(_3d);
        modeRow.Children.Add(_2d);
        panel.Children.Add(modeRow);
        panel.Children.Add(_close);
        panel.Children.Add(DialogKit.Form(110, ("Layer", _layer)));

        panel.Children.Add(DialogKit.Section("LẤY ĐIỂM CÓ TÊN TỪ"));
        var sources = new WrapPanel();
        sources.Children.Add(_cos);
        sources.Children.Add(_cat);
        sources.Children.Add(_lab);
        panel.Children.Add(sources);
        panel.Children.Add(DialogKit.Hint("Tên trùng ở nhiều nguồn: ưu tiên điểm cos → mốc danh mục → POINT có chữ tên. Tên không có trong bản vẽ được báo ở dòng lệnh, đường vẫn vẽ qua các điểm còn lại."));

        var (ok, cancel, buttons) = DlgUtil.Buttons("Nối điểm");

        // Checks run in order and stop at the first failure, writing the message to _error. They
        // require at least one parsed line (with the first parse error appended, if any), a layer
        // name accepted by ValidLayer, and at least one point source ticked.
        void Accept()
        {
            var bad = new List<string>();
            if (Logic.PointJoin.Parse(_text.Text, bad).Count == 0) { _error.Text = "Chưa có dòng nào đủ 2 tên điểm." + (bad.Count > 0 ? " " + bad[0] : ""); return; }
            var layer = _layer.Text.Trim();
            if (!PointToolCommands.ValidLayer(layer)) { _error.Text = "Tên layer \"" + layer + "\" không hợp lệ."; return; }
            if (_cos.IsChecked != true && _cat.IsChecked != true && _lab.IsChecked != true) { _error.Text = "Chọn ít nhất một nguồn điểm có tên."; return; }
            // The raw text is stored rather than the parsed lines, so the next opening shows the
            // list exactly as typed.
            _result = new PointJoinSettings
            {
                Text = _text.Text,
                ThreeD = _3d.IsChecked == true,
                CloseAll = _close.IsChecked == true,
                Layer = layer,
                FromCos = _cos.IsChecked == true,
                FromCatalog = _cat.IsChecked == true,
                FromLabels = _lab.IsChecked == true,
            };
            // Saving happens only here, so cancelling leaves the earlier stored options untouched.
            _result.Save();
            DialogResult = true;
        }

        ok.Click += (_, _) => Accept();

        panel.Children.Add(_error);
        panel.Children.Add(buttons);
        Content = panel;
        Preview();
        Loaded += (_, _) => _text.Focus();
    }

    /// <summary>Hiện hộp với các layer của bản vẽ; trả về tùy chọn đã chọn, null nếu huỷ.</summary>
    public static PointJoinSettings? Show(Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        var layers = new List<string>();
        // Layer names are read inside a transaction that opens objects only for reading and is
        // committed once the list is built.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var table = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in table)
            {
                // Dependent layers, those belonging to external references, are left out of the
                // suggestions.
                if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layer && !layer.IsDependent)
                    layers.Add(layer.Name);
            }
            tr.Commit();
        }

        // Sorted case-insensitively, and the constructor places them after the preset names.
        var dlg = new PointJoinDialog(PointJoinSettings.Load(), layers.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result;
    }

    /// <summary>Đếm số đường, số tên, số đường khép kín và báo vài dòng lỗi đầu.</summary>
    private void Preview()
    {
        var bad = new List<string>();
        var lines = Logic.PointJoin.Parse(_text.Text, bad);
        // For example, if Parse returns one open line of 3 names and one closed line of 4 names,
        // the text reads "2 đường, 7 tên, 1 đường khép kín". At most three parse errors are
        // appended.
        _preview.Text = $"{lines.Count} đường, {lines.Sum(l => l.Names.Count)} tên"
            + (lines.Any(l => l.Closed) ? $", {lines.Count(l => l.Closed)} đường khép kín" : "")
            + (bad.Count > 0 ? " · " + string.Join("; ", bad.Take(3)) : "");
    }
}
