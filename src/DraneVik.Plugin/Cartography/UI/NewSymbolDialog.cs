/*
 * Lets the user turn a selected drawing into a saved user symbol and manages the library of saved
 * symbols. NewSymbolDialog keeps the selected primitives, their base point and their largest
 * dimension. On every edit it rebuilds a UserSymbolDef through Build, and Save runs that same
 * Build before any file is written. SymbolLibraryDialog loads every stored definition into a list,
 * keeping each definition in its item's Tag. After an import or delete it reloads the list by
 * calling Fill again. Both windows are shown modally through their static entry points, which hand
 * back the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Autodesk.AutoCAD.ApplicationServices;
using DialogHost = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Cartography.UI;

/// <summary>Đặt tên và thông số ký hiệu mới từ hình đã chọn (<c>ZALDELIA_TD_KYHIEUMOI</c>).</summary>
public sealed class NewSymbolDialog : Window
{
    /// <summary>
    /// These three values come from the caller and never change; every Build normalizes the same
    /// raw primitives again, so changing options never compounds earlier scaling.
    /// </summary>
    private readonly IReadOnlyList<RawPrim> _raw;
    private readonly (double X, double Y) _base;
    private readonly double _dim;

    private readonly TextBox _name = new() { Width = 300 };
    /// <summary>
    /// The group and layer defaults match the fallbacks Build uses when the box is cleared, so an
    /// empty box and the default give the same symbol.
    /// </summary>
    private readonly TextBox _group = new() { Width = 300, Text = "Ký hiệu người dùng" };
    private readonly TextBox _layer = new() { Width = 200, Text = "TD-KH_NGUOI_DUNG" };
    private readonly TextBox _color = new() { Width = 60, Text = "7" };
    /// <summary>
    /// Size, step and main width are paper millimetres that only shape line symbols, but Build
    /// still parses them in point mode, so a bad value there also blocks saving a point symbol.
    /// </summary>
    private readonly TextBox _sizeMm = new() { Width = 60, Text = "2" };
    private readonly TextBox _step = new() { Width = 60, Text = "5" };
    private readonly TextBox _mainW = new() { Width = 60, Text = "0.18" };
    private readonly RadioButton _point = new()
    {
        Content = "Ký hiệu điểm (chèn bằng Ký hiệu)",
        IsChecked = true,
        Margin = new Thickness(0, 0, 16, 0),
    };
    private readonly RadioButton _line = new() { Content = "Ký hiệu đường (lặp dọc đường, Ký hiệu đường)" };
    private readonly CheckBox _main = new() { Content = "Có nét chính liền", IsChecked = true };
    private readonly CheckBox _alt = new() { Content = "So le 2 bên" };
    /// <summary>
    /// The 220×70 box matches the size Refresh passes to the line preview; point previews are drawn
    /// at 64 inside it.
    /// </summary>
    private readonly Border _preview = new()
    {
        Width = 220,
        Height = 70,
        Margin = new Thickness(0, 6, 0, 0),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
    };
    /// <summary>
    /// Only Save writes to this text, so errors found while typing leave the previous preview in
    /// place and show no message.
    /// </summary>
    private readonly TextBlock _status = DlgUtil.Error();

    public UserSymbolDef Result { get; private set; }

    private NewSymbolDialog(IReadOnlyList<RawPrim> raw, (double X, double Y) basePt, double dim)
    {
        DialogKit.ApplyTheme(this, "Ký hiệu mới (thư viện người dùng)", 600);
        _raw = raw;
        _base = basePt;
        _dim = dim;
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(DialogKit.Hint(
            $"Hình vẽ chọn: {raw.Count} phần tử, kích thước lớn nhất {GridKit.S(dim, 3)} đơn vị bản vẽ. Ký hiệu lưu thành tệp JSON trong "
            + UserSymbolLibrary.Folder + " — gửi tệp (hoặc Xuất gói ở Thư viện) cho người khác để dùng chung."));
        root.Children.Add(DialogKit.Form(200,
            ("Tên ký hiệu", _name),
            ("Nhóm", _group),
            ("Loại", GridKit.Wrap(_point, _line)),
            ("Layer / màu (ACI)", GridKit.Wrap(_layer, DialogKit.Label("   "), _color)),
            ("Ký hiệu đường: cỡ hình (mm giấy)", _sizeMm),
            ("Ký hiệu đường: bước lặp (mm giấy)", _step),
            ("Ký hiệu đường: nét chính (mm)", GridKit.Wrap(_main, DialogKit.Label("  rộng "), _mainW, GridKit.Gap(12), _alt))));
        root.Children.Add(DialogKit.Label("Xem trước:"));
        root.Children.Add(_preview);
        root.Children.Add(_status);
        // Only these number boxes and the kind and option controls redraw the preview; editing the
        // name, group, layer or colour does not call Refresh.
        foreach (var box in new[] { _sizeMm, _step, _mainW })
        {
            box.TextChanged += (_, _) => Refresh();
        }
        _point.Checked += (_, _) => Refresh();
        _line.Checked += (_, _) => Refresh();
        _main.Click += (_, _) => Refresh();
        _alt.Click += (_, _) => Refresh();
        // The middle element of the tuple is not used here; only the save button gets a handler,
        // and the returned row is added to the form.
        var (save, _, buttons) = DlgUtil.Buttons("Lưu vào thư viện");
        save.Click += (_, _) => Save();
        root.Children.Add(buttons);
        Content = root;
        // The first Refresh runs with the default values, so a preview shows as soon as the window
        // opens.
        Refresh();
    }

    /// <summary>
    /// Parses and checks every field, adding messages to err, and returns null if any were added,
    /// so Refresh and Save share the same rules.
    /// </summary>
    private UserSymbolDef Build(List<string> err)
    {
        var isLine = _line.IsChecked == true;
        // When Num rejects the text, its default keeps the later checks running, so all input
        // errors are collected in one pass.
        var size = GridKit.Num(_sizeMm.Text, "Cỡ hình", err) ?? 2;
        var step = GridKit.Num(_step.Text, "Bước lặp", err) ?? 5;
        var mainW = GridKit.Num(_mainW.Text, "Nét chính", err) ?? 0.18;
        // "0", "256" and "abc" are all rejected here; TryParse leaves color at 0 when it fails.
        if (!short.TryParse(_color.Text.Trim(), out var color) || color is < 1 or > 255)
        {
            err.Add("Màu ACI 1 … 255.");
        }
        if (size <= 0)
        {
            err.Add("Cỡ hình phải dương.");
        }
        if (err.Count > 0)
        {
            return null;
        }
        // For a line symbol the scale is drawing units per paper millimetre of the chosen size, so
        // dim 10 with size 2 gives 5; a point symbol uses the dimension itself.
        var scale = isLine ? _dim / size : _dim;
        var norm = UserSymbolLibrary.Normalize(_raw, _base.X, _base.Y, scale);
        // An empty name still produces a key from "ky hieu", so the preview works before the
        // symbol is named; Save rejects the empty name separately.
        var name = _name.Text.Trim();
        return new UserSymbolDef
        {
            Kind = isLine ? "duong" : "diem",
            Key = UserSymbolLibrary.KeyFromName(name.Length > 0 ? name : "ky hieu"),
            Name = name,
            Group = _group.Text.Trim().Length > 0 ? _group.Text.Trim() : "Ký hiệu người dùng",
            Layer = _layer.Text.Trim().Length > 0 ? _layer.Text.Trim() : "TD-KH_NGUOI_DUNG",
            Color = color == 0 ? (short)7 : color,
            Prims = norm.Select(PrimDto.From).ToList(),
            StepMm = step,
            MainLine = _main.IsChecked == true,
            MainWidthMm = mainW,
            Alternate = _alt.IsChecked == true,
        };
    }

    /// <summary>
    /// Redraws the preview from a fresh Build and returns silently when the input is invalid.
    /// </summary>
    private void Refresh()
    {
        var err = new List<string>();
        var def = Build(err);
        if (def == null)
        {
            return;
        }
        if (def.IsLine)
        {
            _preview.Child = CartoPreview.Line(def.ToLineStyle(), 220, 70);
        }
        else
        {
            _preview.Child = SymbolDialog.Preview(def.ToPointSymbol(), 64);
        }
    }

    /// <summary>
    /// Checks run in this order: parse errors, a missing name, the definition's own Validate, then
    /// an overwrite prompt. A failure at any step stops before Result is set.
    /// </summary>
    private void Save()
    {
        var err = new List<string>();
        var def = Build(err);
        if (def == null)
        {
            _status.Text = string.Join(" ", err);
            return;
        }
        if (def.Name.Length == 0)
        {
            _status.Text = "Đặt tên ký hiệu.";
            return;
        }
        var vErr = def.Validate();
        if (vErr.Count > 0)
        {
            _status.Text = string.Join(" ", vErr);
            return;
        }
        // The existing file is found through the key, so two different names that give the same
        // key count as the same symbol and trigger the replace prompt.
        var exists = File.Exists(UserSymbolLibrary.PathOf(def.Key));
        if (exists && MessageBox.Show(this, $"Thư viện đã có ký hiệu \"{def.Key}\" — thay bằng hình mới?",
                "ZALDELIA CAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        Result = def;
        // Setting DialogResult to true closes the modal window, and Show then returns Result; in
        // every other case Show returns null.
        DialogResult = true;
    }

    public static UserSymbolDef Show(IReadOnlyList<RawPrim> raw, (double X, double Y) basePt, double dim)
    {
        var win = new NewSymbolDialog(raw, basePt, dim);
        return DialogHost.ShowModalWindow(win) == true ? win.Result : null;
    }
}

/// <summary>Thư viện ký hiệu người dùng: xem, nhập, xuất, xóa (<c>ZALDELIA_TD_THUVIENKHM</c>).</summary>
public sealed class SymbolLibraryDialog : Window
{
    /// <summary>
    /// Extended mode gives Ctrl and Shift multi-selection, which Selected reads for export and
    /// delete.
    /// </summary>
    private readonly ListBox _list = new()
    {
        Height = 360,
        SelectionMode = SelectionMode.Extended,
    };
    private readonly TextBlock _status = DlgUtil.Error();

    private SymbolLibraryDialog()
    {
        DialogKit.ApplyTheme(this, "Thư viện ký hiệu người dùng", 620);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(DialogKit.Hint(
            "Thư mục: " + UserSymbolLibrary.Folder + ". Ký hiệu điểm hiện trong \"Ký hiệu\" (ZALDELIA_TD_KYHIEU), "
            + "ký hiệu đường trong \"Ký hiệu đường\". Chọn nhiều dòng bằng Ctrl / Shift."));
        root.Children.Add(_list);
        root.Children.Add(_status);
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        row.Children.Add(GridKit.Btn("Nhập…", Import));
        row.Children.Add(GridKit.Btn("Xuất đã chọn…", () => Export(Selected())));
        row.Children.Add(GridKit.Btn("Xuất tất cả…", () => Export(UserSymbolLibrary.LoadAll())));
        row.Children.Add(GridKit.Btn("Xóa đã chọn", Delete));
        row.Children.Add(GridKit.Btn("Mở thư mục", () =>
        {
            // The folder is created first so the shell always has a folder to open, even before
            // any symbol has been saved.
            Directory.CreateDirectory(UserSymbolLibrary.Folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UserSymbolLibrary.Folder)
            {
                UseShellExecute = true,
            });
        }));
        row.Children.Add(new System.Windows.Controls.Button
        {
            Content = "Đóng",
            IsCancel = true,
            Padding = new Thickness(16, 6, 16, 6),
        });
        root.Children.Add(row);
        Content = root;
        Fill();
    }

    /// <summary>
    /// Rebuilds the whole list from disk, pairing each preview with a label and storing the
    /// definition in Tag. Messages for files that failed to load are shown in the status text.
    /// </summary>
    private void Fill()
    {
        _list.Items.Clear();
        var bad = new List<string>();
        foreach (var def in UserSymbolLibrary.LoadAll(errors: bad))
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            UIElement prev = def.IsLine
                ? CartoPreview.Line(def.ToLineStyle(), 120, 30)
                : SymbolDialog.Preview(def.ToPointSymbol(), 30);
            panel.Children.Add(new Border
            {
                Child = prev,
                Margin = new Thickness(0, 2, 10, 2),
                Background = new SolidColorBrush(Color.FromRgb(37, 39, 43)),
            });
            var label = DialogKit.Label($"{def.Name}  ·  {(def.IsLine ? "đường" : "điểm")}  ·  {def.Group}  ·  {def.Key}");
            label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            panel.Children.Add(label);
            _list.Items.Add(new System.Windows.Controls.ListBoxItem { Content = panel, Tag = def });
        }
        // This assignment replaces any earlier status, so callers that report a result must set
        // their message after calling Fill.
        _status.Text = (_list.Items.Count == 0
            ? "Thư viện trống — tạo ký hiệu bằng ZALDELIA_TD_KYHIEUMOI (chọn hình vẽ). "
            : "") + string.Join(" ", bad);
    }

    /// <summary>
    /// Every item is created by Fill with a UserSymbolDef in its Tag, so the cast holds.
    /// </summary>
    private List<UserSymbolDef> Selected() =>
        _list.SelectedItems.OfType<System.Windows.Controls.ListBoxItem>().Select(i => (UserSymbolDef)i.Tag).ToList();

    /// <summary>
    /// Both export buttons come here; an empty selection and a cancelled file dialog write nothing.
    /// </summary>
    private void Export(List<UserSymbolDef> defs)
    {
        if (defs.Count == 0)
        {
            _status.Text = "Chưa chọn ký hiệu nào.";
            return;
        }
        var path = SurveyDialogKit.SaveFile(this, "Xuất gói ký hiệu", "Ky hieu ZALDELIA.thgkh.json",
            "Gói ký hiệu ZALDELIA (*.thgkh.json)|*.thgkh.json|JSON (*.json)|*.json");
        if (path == null)
        {
            return;
        }
        try
        {
            UserSymbolLibrary.Export(defs, path);
            _status.Text = $"Đã xuất {defs.Count} ký hiệu → {path}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Không ghi được tệp: " + ex.Message;
        }
    }

    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Nhập ký hiệu",
            Filter = "Ký hiệu ZALDELIA (*.json)|*.json",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        var note = new List<string>();
        var added = 0;
        var replaced = 0;
        // Each file gets its own try, so one unreadable file adds a note and the remaining files
        // are still imported.
        foreach (var file in dlg.FileNames)
        {
            try
            {
                var (a, r) = UserSymbolLibrary.Import(file, note);
                added += a;
                replaced += r;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                note.Add(Path.GetFileName(file) + ": " + ex.Message);
            }
        }
        // Fill runs before the summary is written because Fill overwrites the status text.
        Fill();
        _status.Text = $"Nhập {added} ký hiệu mới, thay {replaced} ký hiệu trùng khóa. " + string.Join(" ", note);
    }

    /// <summary>
    /// Deletes each selected definition by its key after confirmation, then reloads the list. Fill
    /// clears the status unless the library is empty or has load errors.
    /// </summary>
    private void Delete()
    {
        var defs = Selected();
        if (defs.Count == 0)
        {
            _status.Text = "Chưa chọn ký hiệu nào.";
            return;
        }
        if (MessageBox.Show(this, $"Xóa {defs.Count} ký hiệu khỏi thư viện? (Ký hiệu đã vẽ trên bản vẽ giữ nguyên, "
                + "nhưng không vẽ lại / đổi tỷ lệ được nữa.)",
                "ZALDELIA CAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        foreach (var d in defs)
        {
            UserSymbolLibrary.Delete(d.Key);
        }
        Fill();
    }

    /// <summary>
    /// Opens the library modally and returns no value; all changes are written to the library
    /// folder directly.
    /// </summary>
    public static void Open() => DialogHost.ShowModalWindow(new SymbolLibraryDialog());
}
