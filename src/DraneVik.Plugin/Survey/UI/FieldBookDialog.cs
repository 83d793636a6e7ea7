/*
 * Shows a modal window that loads one or more field book files and lists their stations and shots
 * for editing. It recomputes the field checks, station orientations and detail-point coordinates
 * each time a book is loaded or an action runs. Two pieces of state are shared: the loaded book
 * and the latest computed result. Every drawing or hand-off action calls Compute first, so it
 * works from the current grid edits. Selecting a station fills the shot grid, and splitting a
 * station edits the book in place and reloads it. The window returns a Result: either None, or
 * ToAdjust carrying an adjustment project built from the control observations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;
using IOPath = System.IO.Path;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Sổ đo: nạp → tách trạm → TÍNH (ghép + Bảng 6 + Bảng 7 + đi–về
/// + định hướng) → đưa sang bình sai / vẽ điểm / xuất. Tính ngay lúc nạp.
/// </summary>
public sealed class FieldBookDialog : Window
{
    /// <summary>
    /// Tells the caller what to do once the window has closed; only ToAdjust comes with a project.
    /// </summary>
    public enum Action
    {
        None,
        ToAdjust
    }

    /// <summary>
    /// Project is non-null only when Action is ToAdjust, which ToAdjust sets just before closing
    /// the window.
    /// </summary>
    public sealed record Result(Action Action, AdjProject? Project);

    /// <summary>
    /// Invariant culture keeps a decimal point in all formatted numbers, whatever the user's
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly IReadOnlyList<ControlPoint> _catalog;
    private readonly Document _doc;

    /// <summary>
    /// Null until a book is loaded; Split changes this same object in place and then loads it
    /// again.
    /// </summary>
    private FieldBook? _book;
    /// <summary>
    /// Holds the result of the latest Compute; the drawing actions recompute before reading it,
    /// while ExportCsv reads it as it stands.
    /// </summary>
    private FieldBookResult? _res;
    /// <summary>
    /// The station grid drives the shot grid: each change of station selection refills _shots from
    /// that station's shots.
    /// </summary>
    private readonly DataGrid _stGrid, _shGrid;
    private readonly ObservableCollection<StationRow> _stations = new();
    private readonly ObservableCollection<ShotRow> _shots = new();
    private readonly ObservableCollection<CheckRow> _checks = new();
    private readonly ObservableCollection<DetailRow> _details = new();
    private readonly ObservableCollection<OrientRow> _orients = new();
    private readonly TextBlock _info = DialogKit.Hint("");
    private readonly TextBlock _status = DlgUtil.Error();
    /// <summary>
    /// Its state is read twice in ToAdjust, once as an argument to ToProject and once to set ThreeD
    /// on the project.
    /// </summary>
    private readonly CheckBox _threeD = new()
    {
        Content = "Bình sai 3D kết hợp (cạnh nghiêng + góc thiên đỉnh)",
        IsChecked = true,
        Margin = new Thickness(0, 4, 0, 0)
    };
    /// <summary>
    /// When ticked, DrawDetails and DrawCos also write the computed points into the control-point
    /// catalog of the drawing database.
    /// </summary>
    private readonly CheckBox _toCatalog = new()
    {
        Content = "Ghi cả vào danh mục mốc",
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Compute maps SelectedIndex to the required number of sets: index 1 gives 4, index 2 gives 6,
    /// and any other index gives null, which leaves the count unchecked.
    /// </summary>
    private readonly ComboBox _instrument = new()
    {
        ItemsSource = new[] { "Không kiểm số lần đo", "1\" – 2\" (đo 4 lần)", "3\" – 5\" (đo 6 lần)" },
        SelectedIndex = 0,
        Width = 170,
        Margin = new Thickness(0, 0, 6, 4),
        ToolTip = "TCVN 10673:2015 Bảng 6 — số lần đo góc ngang trong lưới đường chuyền"
    };
    /// <summary>
    /// ToAdjust splits this text on commas, semicolons and spaces and drops empty pieces, so "A1,
    /// A2 A3" gives three names.
    /// </summary>
    private readonly TextBox _ctrl = new()
    {
        Width = 260,
        ToolTip = "Tên điểm chi tiết cũng là điểm khống chế (cách nhau dấu phẩy) — ngoài trạm, điểm định hướng, điểm trước."
    };

    /// <summary>
    /// Stays None when the window closes any way other than through ToAdjust, including the close
    /// button and Escape.
    /// </summary>
    private Result _result = new(Action.None, null);

    private FieldBookDialog(Document doc, IReadOnlyList<ControlPoint> catalog)
    {
        DialogKit.ApplyTheme(this, "Sổ đo", 1280);
        // Manual sizing lets the fixed height take effect and lets the user resize the window.
        SizeToContent = SizeToContent.Manual;
        Height = 740;
        MinWidth = 900;
        ResizeMode = ResizeMode.CanResize;
        _doc = doc;
        _catalog = catalog;

        _stGrid = new DataGrid
        {
            ItemsSource = _stations, AutoGenerateColumns = false, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, Width = 500
        };
        // Station columns commit on lost focus; Count is read-only because it reflects the number
        // of shots, not an editable value.
        E("TRẠM", "Name", 70); E("CAO MÁY", "HI", 60); E("X", "X", 90); E("Y", "Y", 80);
        E("H", "H", 60); E("ĐỊNH HƯỚNG", "Backsight", 92);
        E("SỐ", "Count", 40, ro: true);
        // Also fires on the selection that Load makes of the first row, so the first station's
        // shots appear at once.
        _stGrid.SelectionChanged += (_, _) => ShowShots();

        _shGrid = new DataGrid
        {
            ItemsSource = _shots, AutoGenerateColumns = false, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        // Local helper for editable shot columns; each one binds a ShotRow property and commits on
        // lost focus.
        void HCol(string q, string p, double w) => _shGrid.Columns.Add(new DataGridTextColumn
        { Header = q, Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = w });
        HCol("ĐÍCH", "Target", 80);
        // The editing style is looked up by the ComboBox type key, and FindResource throws if no
        // such resource exists.
        _shGrid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "LOẠI", ItemsSource = ShotRow.Kinds,
            SelectedItemBinding = new System.Windows.Data.Binding("Kind"), Width = 90,
            EditingElementStyle = (Style)FindResource(typeof(ComboBox))
        });
        HCol("Hz", "Hz", 95); HCol("V (THIÊN ĐỈNH)", "V", 95);
        HCol("S NGHIÊNG", "SD", 75); HCol("S BẰNG", "HD", 65); HCol("Δh", "DH", 55);
        HCol("CAO GƯƠNG", "TH", 80); HCol("MÃ", "Code", 60);
        _shGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "BỎ", Binding = new System.Windows.Data.Binding("Off"), Width = 40
        });

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        bar.Children.Add(Btn("Mở tệp sổ đo…", Open,
            "GSI, IDX, SDR, Nikon RAW/TRN, Topcon GTS, sổ chữ (DAIXIEN / DAIBANG / DAIDOCMIA / BADAY / THUYBINH_DH). Chọn được nhiều tệp."));
        bar.Children.Add(Btn("TXT / CSV tự khai cột…", OpenCustom,
            "Tệp chữ theo thứ tự cột tự khai: Tram, Diem, Hz, V, CanhNghieng, CanhBang, ChenhCao, CaoMay, CaoGuong, Ma."));
        bar.Children.Add(Btn("Tách trạm từ dòng đang chọn", Split,
            "GSI không ghi trạm máy: chọn lần ngắm đầu của trạm mới rồi bấm."));
        bar.Children.Add(Btn("Tính / kiểm tra", Compute,
            "Ghép thuận – đảo, kiểm Bảng 6, Bảng 7, đo đi – về, định hướng trạm, toạ độ điểm chi tiết."));
        bar.Children.Add(DialogKit.Label("  Máy đo góc: "));
        bar.Children.Add(_instrument);

        // Each of the three read-only tabs is bound to one collection that Compute clears and
        // refills.
        var tabs = new TabControl { Margin = new Thickness(0, 6, 0, 0), Height = 250 };
        tabs.Items.Add(new TabItem
        {
            Header = "Kiểm tra (Bảng 7, đi – về)",
            Content = Ro(_checks, ("CHỈ TIÊU", "Item", 0), ("TRỊ THỰC", "Value", 110),
                ("HẠN SAI", "Limit", 130), ("KẾT LUẬN", "Verdict", 80), ("CĂN CỨ", "Clause", 180))
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Định hướng trạm",
            Content = Ro(_orients, ("TRẠM", "Station", 90), ("ω (PHƯƠNG VỊ VẠCH 0)", "Omega", 150),
                ("CÁCH XÁC ĐỊNH", "Source", 0))
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Điểm chi tiết",
            Content = Ro(_details, ("ĐIỂM", "Name", 80), ("TRẠM", "Station", 70),
                ("X", "X", 110), ("Y", "Y", 100), ("H", "H", 80), ("MÃ", "Code", 80),
                ("LỆCH SO VỚI MÁY (mm)", "Diff", 0))
        });

        var act = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        act.Children.Add(Btn("Đưa sang bình sai…", ToAdjust,
            "Tạo hồ sơ bình sai từ trị đo khống chế (trạm, điểm định hướng, điểm trước, điểm khai thêm) rồi mở hộp thoại Bình sai."));
        act.Children.Add(DialogKit.Label("   khống chế thêm: "));
        act.Children.Add(_ctrl);
        act.Children.Add(Btn("Vẽ điểm cos (lưu nguồn đo)", DrawCos,
            "Lưu sổ vào bản vẽ, vẽ điểm cos ZALDELIA_DIEMCOS (layer TD-DIEM_COS) có liên kết nguồn đo: sửa toạ độ trạm trong danh mục mốc / hộp Nguồn đo thì tính lại được điểm. Vẽ lại sổ đã lưu không nhân đôi."));
        act.Children.Add(Btn("Vẽ điểm chi tiết", DrawDetails,
            "Vẽ POINT + tên + cao độ (layer TD-DIEM_CHI_TIET); vẽ lại không nhân đôi. Không lưu nguồn đo."));
        act.Children.Add(Btn("Vẽ theo mã…", DrawByCode,
            "Điểm chi tiết có mã → ký hiệu, nối đường theo bảng mã (TT1, CT2.K…)."));
        act.Children.Add(_toCatalog);
        act.Children.Add(Btn("Xuất CSV…", ExportCsv));

        var sp = new DockPanel { Margin = new Thickness(8, 0, 0, 0) };
        sp.Children.Add(_shGrid);
        var split = new DockPanel();
        DockPanel.SetDock(_stGrid, Dock.Left);
        split.Children.Add(_stGrid);
        split.Children.Add(sp);

        // Only the close button and the button panel are used here; the close button becomes the
        // Cancel button, so Escape closes the window.
        var (close, _, cr) = DlgUtil.Buttons("Đóng");
        close.IsDefault = false; close.IsCancel = true;
        close.Click += (_, _) => Close();
        // Removes the panel's second child, then puts the reference-window button first in the
        // row.
        cr.Children.RemoveAt(1);
        cr.Children.Insert(0, ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.sodo")));
        var bottom = new DockPanel();
        DockPanel.SetDock(cr, Dock.Right);
        bottom.Children.Add(cr);
        bottom.Children.Add(_status);

        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        top.Children.Add(bar);
        top.Children.Add(_info);
        DockPanel.SetDock(top, Dock.Top);
        var foot = new StackPanel();
        foot.Children.Add(tabs);
        foot.Children.Add(_threeD);
        foot.Children.Add(act);
        foot.Children.Add(bottom);
        DockPanel.SetDock(foot, Dock.Bottom);
        // Top and foot are docked first; the split grid area is added last, so it fills the space
        // left between them.
        root.Children.Add(top);
        root.Children.Add(foot);
        root.Children.Add(split);
        Content = root;
        _info.Text = "Mở tệp sổ đo để bắt đầu.";
    }

    /// <summary>
    /// Loads a given book before showing the window, so the window opens already computed.
    /// </summary>
    public static Result Show(Document doc, IReadOnlyList<ControlPoint> catalog, FieldBook? book = null)
    {
        var w = new FieldBookDialog(doc, catalog);
        if (book is not null)
        {
            w.Load(book);
        }
        // Blocks until the window closes; _result is still None unless ToAdjust replaced it.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w._result;
    }

    /// <summary>
    /// Any width of zero or less makes the column a star column that takes the remaining width.
    /// </summary>
    private static DataGrid Ro<T>(ObservableCollection<T> rows, params (string H, string P, double W)[] cols)
    {
        var g = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true,
            CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column
        };
        foreach (var (h, p, w) in cols)
        {
            g.Columns.Add(new DataGridTextColumn
            {
                Header = h, Binding = new System.Windows.Data.Binding(p),
                Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        }
        return g;
    }

    /// <summary>
    /// Wraps a parameterless action as the click handler; a null tip leaves the button without a
    /// tooltip.
    /// </summary>
    private static Button Btn(string text, System.Action click, string? tip = null)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 4), ToolTip = tip };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// All messages and errors go to one status line, and each message replaces the previous one.
    /// </summary>
    private void Say(string s) => _status.Text = s;

    /// <summary>Toạ độ đã biết = điểm trong danh mục mốc.</summary>
    private Dictionary<string, (double? N, double? E, double? H)> Known() =>
        _catalog.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => ((double?)g.First().N, (double?)g.First().E, g.First().H),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads every chosen file with the format reader; a .txt or .csv file that fails with
    /// FormatException is retried with the remembered column order instead of being reported as a
    /// failure.
    /// </summary>
    private void Open()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Mở sổ đo", Multiselect = true,
            Filter = "Sổ đo (*.gsi;*.idx;*.sdr;*.raw;*.trn;*.gt7;*.gt6;*.txt)|*.gsi;*.idx;*.sdr;*.raw;*.trn;*.gt7;*.gt6;*.txt|Tất cả (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        var books = new List<FieldBook>();
        var fail = new List<string>();
        var noColumns = new List<string>();
        // Kiểu ghi cột mặc định dùng chung.
        var settings = SurveySettings.Load();
        // Each file is handled on its own, so one failure never stops the others; only
        // OutOfMemoryException escapes the loop.
        foreach (var f0 in dlg.FileNames)
        {
            try
            {
                books.Add(FieldBookReader.Read(f0));
            }
            catch (FormatException) when (IOPath.GetExtension(f0).ToLowerInvariant() is ".txt" or ".csv")
            {
                // Chữ KHÔNG có từ khoá: thử thứ tự cột đã nhớ.
                string text;
                try
                {
                    // A read error here is recorded as a failure for this file, and the loop moves
                    // on to the next one.
                    text = AdjustFile.DecodeText(File.ReadAllBytes(f0));
                }
                catch (IOException ex)
                {
                    fail.Add(IOPath.GetFileName(f0) + ": " + ex.Message);
                    continue;
                }
                // A null from TryCustom means the remembered order did not fit; such files are set
                // aside for the custom-column dialog.
                if (FieldBookReader.TryCustom(text, settings.FieldBookColumns) is { } found)
                {
                    var fb = found.Item1;
                    fb.Name = IOPath.GetFileName(f0);
                    books.Add(fb);   // KHÔNG nhảy thẳng vào hộp thoại tự khai cột khi chọn nhiều tệp.
                }
                else
                {
                    noColumns.Add(f0);
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                fail.Add(IOPath.GetFileName(f0) + ": " + e.Message);
            }
        }
        // With no book read, the custom dialog opens only for the first file that lacked a column
        // order; otherwise the collected failures are shown.
        if (books.Count == 0)
        {
            // Tệp chữ chưa rõ thứ tự cột → mở hộp thoại tự khai.
            if (noColumns.Count > 0)
            {
                OpenCustom(noColumns[0]);
                return;
            }
            Say(string.Join("; ", fail));
            return;
        }
        // Several books are merged into one before loading, and files still lacking a column order
        // are reported together with the read failures.
        Load(FieldBook.Merge(books));
        fail.AddRange(noColumns.Select(f => IOPath.GetFileName(f) + ": chưa rõ thứ tự cột — mở bằng \"TXT / CSV tự khai cột…\""));
        if (fail.Count > 0)
        {
            Say("Không đọc được: " + string.Join("; ", fail));
        }
    }

    /// <summary>Sổ đo TXT/CSV KHÔNG gắn nhãn: người dùng tự khai thứ tự cột rồi tính ngay
    /// trong hộp thoại sổ đo. Lần sau hiện sẵn chuỗi đã nhớ trong SurveySettings.FieldBookColumns.</summary>
    private void OpenCustom() => OpenCustom(null);

    /// <summary>
    /// path is null when the button calls this method; Open passes a file that the remembered
    /// column order could not read.
    /// </summary>
    private void OpenCustom(string? path)
    {
        if (path is null)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Mở sổ đo TXT / CSV",
                Filter = "Chữ (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            path = dlg.FileName;
        }

        var settings = SurveySettings.Load();
        string text;
        try
        {
            text = AdjustFile.DecodeText(File.ReadAllBytes(path));
        }
        catch (IOException ex)
        {
            Say(ex.Message);
            return;
        }

        // Mặc định lấy thứ tự cột đoán được từ chính văn bản, không có thì lấy mẫu đã nhớ.
        var detected = FieldBookReader.HeaderColumns(text) ?? settings.FieldBookColumns;
        // The prompt is prefilled with the order detected from the file's header, or else the
        // remembered order; Cancel returns null and nothing changes.
        string? cols = InputDialog.Ask("Sổ đo tự khai cột", IOPath.GetFileName(path)
            + " — thứ tự cột (Tram, CaoMay, Diem, Hz, V, CanhNghieng, CanhBang, ChenhCao, CaoGuong, Ma, Bo; - = bỏ cột):", detected);
        if (cols is null)
        {
            return;
        }

        // The column order is saved only after Custom succeeds, so an order that fails never
        // replaces the remembered one.
        try
        {
            var fb = FieldBookReader.Custom(text, cols);
            fb.Name = IOPath.GetFileName(path);
            settings.FieldBookColumns = cols;
            settings.Save();
            Load(fb);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Say(e.Message);
        }
    }

    /// <summary>
    /// Replaces all station rows and shows a summary with at most three warnings. It then selects
    /// the first station so its shots appear, and recomputes at once.
    /// </summary>
    private void Load(FieldBook fb)
    {
        _book = fb;
        _stations.Clear();
        foreach (var s in fb.Stations)
        {
            _stations.Add(new StationRow(s));
        }
        _info.Text = $"{fb.Name} — {fb.Format}: {fb.Stations.Count} trạm, {fb.ShotCount} lần ngắm, "
                     + $"{fb.Points.Count} điểm có toạ độ trong tệp."
                     + (fb.Warnings.Count > 0
                         ? "  ⚠ " + string.Join(" · ", fb.Warnings.Take(3))
                         : "");
        if (_stations.Count > 0)
        {
            _stGrid.SelectedIndex = 0;
        }
        Compute();
    }

    /// <summary>
    /// Each shot row keeps its shot as Model, which Split uses to find the selected position within
    /// the station.
    /// </summary>
    private void ShowShots()
    {
        _shots.Clear();
        if (_stGrid.SelectedItem is StationRow r)
        {
            foreach (var s in r.Model.Shots)
            {
                _shots.Add(new ShotRow(s));
            }
        }
    }

    /// <summary>Sổ GSI không ghi trạm: chọn lần ngắm đầu của trạm mới → cắt đôi tại đó.</summary>
    private void Split()
    {
        // Splitting needs a loaded book, a selected station and a selected shot of that station.
        if (_book is null || _stGrid.SelectedItem is not StationRow r ||
            _shGrid.SelectedItem is not ShotRow s)
        {
            Say("Chọn trạm và lần ngắm đầu của trạm mới.");
            return;
        }

        // Index 0 would leave the original station empty, and -1 means the shot was not found, so
        // both are refused.
        var i = r.Model.Shots.IndexOf(s.Model);
        if (i <= 0)
        {
            Say("Chọn lần ngắm không phải dòng đầu.");
            return;
        }

        // Example: splitting a six-shot station at index 2 leaves shots 0 and 1 in place. The
        // station named with the suffix "_2" gets the last four shots. Only the name, instrument
        // height and shots are set on the new station.
        var next = new Station
        {
            Name = r.Model.Name + "_2", HI = r.Model.HI,
            Shots = r.Model.Shots.Skip(i).ToList()
        };
        // Runs after Skip(i).ToList() has copied the tail, so the moved shots are not lost.
        r.Model.Shots.RemoveRange(i, r.Model.Shots.Count - i);
        // Inserting right after the old station keeps the observation order; Load then rebuilds
        // every row and recomputes.
        _book.Stations.Insert(_book.Stations.IndexOf(r.Model) + 1, next);
        Load(_book);
        Say("Đã tách trạm mới " + next.Name + " — đặt lại tên, cao máy.");
    }

    private void Compute()
    {
        // Commits pending row edits in both grids first, so the calculation sees values that are
        // still being typed.
        _stGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _shGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_book is null)
        {
            Say("Chưa mở sổ đo.");
            return;
        }

        // Known coordinates come from the catalog, one entry per case-insensitive name; when names
        // repeat, the first entry wins.
        _res = FieldBookCalc.Run(_book, Known(), new FieldTolerance
        {
            RequiredSets = _instrument.SelectedIndex switch { 1 => 4, 2 => 6, _ => null }
        });

        _checks.Clear();
        foreach (var c in _res.Checks)
        {
            _checks.Add(new CheckRow(c.Item, c.Value, c.Limit, c.Verdict, c.Clause));
        }
        _orients.Clear();
        foreach (var o in _res.Orientations)
        {
            // The orientation is shown in degrees, minutes and seconds, or as a dash when it is
            // undetermined; the spread is added only when it is positive.
            _orients.Add(new OrientRow(o.Station, o.Omega is double w ? Angle.ToDms(w, 1) : "—",
                o.Source + (o.SpreadSec is > 0 ? $" (phân tán {o.SpreadSec:0.0}\")" : "")));
        }
        _details.Clear();
        foreach (var d in _res.Details)
        {
            // A missing height or file difference shows as empty text; coordinates always use
            // three decimals.
            _details.Add(new DetailRow(d.Name, d.Station, F(d.N), F(d.E),
                d.H is double h ? F(h) : "", d.Code,
                d.DiffFileMm is double df ? df.ToString("0.0", Inv) : ""));
        }

        // Tổng kết theo số chỉ tiêu KHÔNG ĐẠT.
        var fail = _res.Checks.Count(c => c.Pass == false);
        // Only checks with Pass equal to false count as failures, so a check without a verdict is
        // not counted.
        Say($"{_res.Details.Count} điểm chi tiết; {_res.Checks.Count} chỉ tiêu kiểm tra"
            + (fail > 0 ? $", {fail} KHÔNG ĐẠT" : ", đều đạt")
            + (_res.Warnings.Count > 0 ? ". ⚠ " + string.Join(" · ", _res.Warnings.Take(2)) : "."));

        // Xuất bản kết quả kiểm tra ra bảng tham chiếu.
        RefCatalog.Publish("td.sodo", _book.Name,
            _res.Checks.Select(c => new RefLive(c.Item, c.Value, c.Limit, c.Pass, c.Clause)),
            new[] { $"{_book.Format}: {_book.Stations.Count} trạm, {_book.ShotCount} lần ngắm; "
                    + $"{_res.Details.Count} điểm chi tiết; máy: {_instrument.SelectedItem}" }
            .Concat(_res.Warnings.Select(w => "⚠ " + w)));
    }

    /// <summary>
    /// Uses three decimals and the invariant culture; for example, 1234.5 becomes "1234.500".
    /// </summary>
    private static string F(double v) => v.ToString("0.000", Inv);

    private void ToAdjust()
    {
        // Recomputes first, so the project is built from the current grid edits.
        Compute();
        if (_book is null || _res is null)
        {
            return;
        }
        // Extra names are control points added on top of stations, backsight points and foresight
        // points.
        var extra = _ctrl.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var prj = FieldBookCalc.ToProject(_book, _res, _threeD.IsChecked == true, extra, Known(), null);
        prj.ThreeD = _threeD.IsChecked == true;
        // Without any control observation the window stays open and no project is returned.
        if (!prj.HasPlan)
        {
            Say("Không có trị đo khống chế (trạm, điểm định hướng, điểm trước) để bình sai.");
            return;
        }
        // Closing right after setting _result makes Show return this project to its caller.
        _result = new Result(Action.ToAdjust, prj);
        Close();
    }

    private void DrawByCode()
    {
        Compute();
        if (_book is null || _res is null || _res.Details.Count == 0)
        {
            Say("Chưa có điểm chi tiết (trạm cần toạ độ + định hướng).");
            return;
        }
        // Detail points are passed with their codes; the returned count is the number of objects
        // drawn.
        var n = CodeDrawDialog.Show(_doc, "SODO " + _book.Name,
            _res.Details.Select(d => new CodedInput(d.Name, d.N, d.E, d.H, d.Code)).ToList());
        // A zero count leaves the status line showing the summary from Compute.
        if (n > 0)
        {
            Say($"Đã vẽ theo mã {n} đối tượng. Đóng hộp thoại để xem.");
        }
    }

    private void DrawDetails()
    {
        Compute();
        if (_book is null || _res is null || _res.Details.Count == 0)
        {
            Say("Chưa có điểm chi tiết (trạm cần toạ độ + định hướng).");
            return;
        }
        int n;
        // Both the drawing and the catalog writes happen inside the document lock.
        using (_doc.LockDocument())
        {
            n = FieldBookService.DrawDetails(_doc.Database, _book.Name, _res.Details, SurveySettings.Load());
            if (_toCatalog.IsChecked == true)
            {
                foreach (var d in _res.Details)
                {
                    var old = SurveyStore.Find(_doc.Database, d.Name);
                    // A point that already exists keeps its kind, and keeps its old height when
                    // the new one is missing; a new point gets the instrument-station kind.
                    SurveyStore.SavePoint(_doc.Database,
                        (old ?? new ControlPoint { Kind = "Trạm máy" }) with
                        {
                            Name = d.Name, N = d.N, E = d.E,
                            H = d.H ?? old?.H, Note = "Sổ đo " + _book.Name
                        }, old?.Name);
                }
            }
        }
        if (_toCatalog.IsChecked == true)
        {
            // Refresh runs after the lock is released, and only when the catalog was written.
            SurveyController.Instance.Refresh(_doc);
        }
        Say($"Đã vẽ {n} điểm chi tiết (layer TD-DIEM_CHI_TIET)"
            + (_toCatalog.IsChecked == true ? " và ghi vào danh mục mốc." : ".")
            + " Đóng hộp thoại để xem.");
    }

    /// <summary>Vẽ ngay điểm cos có liên kết nguồn đo: lưu sổ vào bản vẽ; sửa toạ độ trạm
    /// thì điểm cos tính lại được. "Ghi cả vào danh mục mốc" còn ghi từng điểm vào CSDL —
    /// mốc đã có cùng tên thì giữ nguyên.</summary>
    private void DrawCos()
    {
        Compute();
        if (_book is null || _res is null || _res.Details.Count == 0)
        {
            Say("Chưa có điểm chi tiết (trạm cần toạ độ + định hướng).");
            return;
        }
        var db = _doc.Database;
        try
        {
            // The catalog writing below runs only when src comes back non-null and the box is
            // ticked.
            var dr = SourceService.DrawWithPrompts(_doc, _book, out var via, out var src);
            if (_toCatalog.IsChecked == true && src is { } cb)
            {
                using (_doc.LockDocument())
                {
                    var catalog = SurveyStore.ListPoints(db);
                    // Names are trimmed and compared case-insensitively, so " A1" and "a1" both
                    // count as already present.
                    var existing = new HashSet<string>(
                        catalog.Select(c => c.Name.Trim()), StringComparer.OrdinalIgnoreCase);
                    // Points that the stored source defines are left out of the catalog.
                    var watched = SourceRecalc.Watched(_book);
                    int added = 0, kept = 0;
                    // Only points with Ok set are written; N and E are read with the
                    // null-forgiving operator, so an Ok point is expected to have both.
                    foreach (var sp in SourceService.Compute(cb, catalog).Points.Values.Where(p => p.Ok))
                    {
                        if (watched.Contains(sp.Target))
                        {
                            continue;   // điểm do nguồn đo định nghĩa
                        }
                        if (existing.Contains(sp.Target))
                        {
                            kept++;     // mốc đã có — không động vào
                            continue;
                        }
                        SurveyStore.SavePoint(db, new ControlPoint
                        {
                            Name = sp.Target, N = sp.N!.Value, E = sp.E!.Value,
                            H = sp.H, Kind = "Trạm máy", Note = "Sổ đo " + cb.Name
                        });
                        added++;
                    }
                    via += $" Ghi {added} điểm vào danh mục mốc"
                           + (kept > 0 ? $" (giữ nguyên {kept} mốc đã có cùng tên)" : "")
                           + ".";
                }
            }
            // Refresh runs whether or not any catalog points were written.
            SurveyController.Instance.Refresh(_doc);
            Say(SourceService.Describe(dr) + via
                + " Đóng hộp thoại để xem; sửa trạm → ZALDELIA_TD_NGUONDO.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure is logged and shown on the status line, and the window stays open.
            Log.Error("Sổ đo: vẽ điểm cos có nguồn đo", ex);
            Say("Không vẽ được: " + ex.Message);
        }
    }

    /// <summary>
    /// Exports the result of the last computation and does not call Compute first.
    /// </summary>
    private void ExportCsv()
    {
        if (_res is null || _res.Details.Count == 0)
        {
            Say("Chưa có điểm chi tiết.");
            return;
        }
        // The default file name is the book name without its extension plus "_diem", or
        // "sodo_diem" when no book is loaded.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất điểm chi tiết",
            FileName = IOPath.GetFileNameWithoutExtension(_book?.Name ?? "sodo") + "_diem",
            Filter = "CSV (*.csv)|*.csv|TXT (*.txt)|*.txt"
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        // Each detail point is written as a control point, with its code placed in Note.
        var pts = _res.Details.Select(d => new ControlPoint
        {
            Name = d.Name, N = d.N, E = d.E, H = d.H, Kind = "Trạm máy", Note = d.Code
        });
        try
        {
            ControlPointFile.Write(dlg.FileName, pts);
            Say($"Đã xuất {_res.Details.Count} điểm → {IOPath.GetFileName(dlg.FileName)}.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are caught here; any other exception propagates.
            Say("Không ghi được: " + e.Message);
        }
    }

    /// <summary>
    /// Adds a station column that commits on lost focus; ro makes the column read-only, as it is
    /// for the shot count.
    /// </summary>
    private void E(string h, string p, double w, bool ro = false) => _stGrid.Columns.Add(new DataGridTextColumn
    {
        Header = h, Binding = new System.Windows.Data.Binding(p) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = w, IsReadOnly = ro
    });
}
