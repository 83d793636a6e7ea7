/*
 * Lets the user review cross-sections already found in the drawing and returns the fill-boundary
 * layer list. Each incoming ExistingSectionRow is wrapped in a Row, and the DataGrid binds to
 * these Row wrappers. Use, Name, Set and Station are edited on the wrapper. Accept validates the
 * ticked rows and only then copies the edits back into every Src. If the user cancels, the rows
 * passed in stay unchanged. Show opens the window modally, then reads the _ok flag and the layer
 * text box after the window has closed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Dialog nhận mặt cắt CÓ SẴN: danh sách tên nhận diện được (khung + tên trong file) kèm
/// hàng đo kiểm — thước cao độ, tuyến trên bình đồ, hệ tuyến. Tick / sửa tên / hệ tuyến /
/// lý trình ở đây, cùng danh sách layer làm biên khi tô.</summary>
public sealed class ExistingSectionDialog : Window
{
    /// <summary>
    /// Editable wrapper around one ExistingSectionRow; the read-only display properties below are
    /// recomputed from Src on every read.
    /// </summary>
    public sealed class Row
    {
        public bool Use { get; set; }
        public ExistingSectionRow Src { get; init; } = new();
        public string Name { get; set; } = "";
        public string Set { get; set; } = "";
        public string Station { get; set; } = "";   // rỗng = chưa gán lý trình

        /// <summary>
        /// A scale of 500 shows as "1:500"; no scale shows blank.
        /// </summary>
        public string Scale => Src.Scale is { } s ? "1:" + s.ToString("0", Inv) : "";
        /// <summary>
        /// Shows the ruler's K with up to three decimals, or "(1)" when the section has no ruler.
        /// </summary>
        public string K => Src.Ruler?.K.ToString("0.###", Inv) ?? "(1)";
        /// <summary>
        /// For example, MinZ 12.4, MaxZ 98.6 and Count 9 give "12…99 (9 số)".
        /// </summary>
        public string Ruler => Src.Ruler is { } r ? $"{r.MinZ:0}…{r.MaxZ:0} ({r.Count} số)" : "";
        public string Plan => Src.Plan;
        public string Status => Src.Status;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private bool _ok;
    private readonly ObservableCollection<Row> _rows = [];
    private readonly TextBox _layers = new() { MinWidth = 300 };
    private readonly TextBlock _error = DlgUtil.Error();

    private ExistingSectionDialog(IReadOnlyList<ExistingSectionRow> rows, IReadOnlyList<string> layers)
    {
        DialogKit.ApplyTheme(this, "Nhận mặt cắt có sẵn", 1180);
        // Station is held as text so the grid can accept any typing; for example, 125.456 becomes
        // "125.46" and a null station becomes "".
        foreach (var r in rows)
            _rows.Add(new Row
            {
                Src = r,
                Use = r.Use,
                Name = r.Name,
                Set = r.Set,
                Station = r.Station is { } v ? v.ToString("0.##", Inv) : "",
            });
        // Show later splits this text back on commas, so the ", " separator round-trips.
        _layers.Text = string.Join(", ", layers);

        var grid = new DataGrid { ItemsSource = _rows, AutoGenerateColumns = false,
            CanUserAddRows = false, CanUserDeleteRows = false, Height = 420,
            HeadersVisibility = DataGridHeadersVisibility.Column };
        // PropertyChanged pushes a tick into Row.Use at once, instead of waiting for the cell to
        // lose focus.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "DÙNG", Width = 50,
            Binding = new System.Windows.Data.Binding(nameof(Row.Use))
                { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
        grid.Columns.Add(new DataGridTextColumn { Header = "TUYẾN", Width = 90,
            Binding = new System.Windows.Data.Binding(nameof(Row.Name)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "TỶ LỆ", Width = 70, IsReadOnly = true,
            Binding = new System.Windows.Data.Binding(nameof(Row.Scale)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "PHÓNG ĐỨNG", Width = 85, IsReadOnly = true,
            Binding = new System.Windows.Data.Binding(nameof(Row.K)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "THƯỚC CAO ĐỘ", Width = 130, IsReadOnly = true,
            Binding = new System.Windows.Data.Binding(nameof(Row.Ruler)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "TUYẾN TRÊN BÌNH ĐỒ", Width = 160,
            IsReadOnly = true, Binding = new System.Windows.Data.Binding(nameof(Row.Plan)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "HỆ TUYẾN", Width = 150,
            Binding = new System.Windows.Data.Binding(nameof(Row.Set)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "LÝ TRÌNH (m)", Width = 90,
            Binding = new System.Windows.Data.Binding(nameof(Row.Station)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "TÌNH TRẠNG", Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            IsReadOnly = true, Binding = new System.Windows.Data.Binding(nameof(Row.Status)) });

        // Counts for the hint: every incoming row, rows whose frame has positive width (X1 > X0),
        // and rows that arrive already ticked.
        var withFrame = rows.Count;
        var ready = rows.Count(r => r.X1 > r.X0);
        var used = rows.Count(r => r.Use);
        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(DialogKit.Hint(
            $"Tìm thấy {withFrame} tên mặt cắt địa chất · {ready} có khung · {used} đủ thước + tuyến trên bình đồ (đã tick). " +
            "Lý trình = khoảng cách vuông góc giữa các tuyến cùng hệ đo trên bình đồ — sửa / gõ được; " +
            "mặt cắt không có lý trình vẫn tô được nhưng không vào khối lượng. Hình của phòng không bị sửa."));
        root.Children.Add(grid);
        root.Children.Add(DialogKit.Form(300, ("Layer làm biên khi tô (cách nhau dấu phẩy)", _layers)));
        root.Children.Add(DialogKit.Hint("Khi bấm vào vùng để tô nham thạch trên mặt cắt có sẵn, chỉ các layer này làm đường bao (vỉa, mặt đất, đứt gãy…); cột lỗ khoan, chữ, thước, hatch cũ được tạm ẩn rồi trả lại."));
        root.Children.Add(_error);
        var (ok, _, buttons) = DlgUtil.Buttons("Lưu");
        ok.Click += (_, _) => Accept();
        root.Children.Add(buttons);
        Content = root;
    }

    /// <summary>
    /// Checks only ticked rows and stops at the first error, showing it in _error and leaving the
    /// dialog open.
    /// </summary>
    private void Accept()
    {
        foreach (var r in _rows.Where(r => r.Use))
        {
            // Same frame test as the "ready" count: a frame of zero or negative width cannot be
            // used.
            if (r.Src.X1 <= r.Src.X0)
            {
                _error.Text = $"Tuyến {r.Name}: không có khung kín chứa tên — không dùng được.";
                return;
            }
            if (r.Name.Trim().Length == 0)
            {
                _error.Text = "Tên tuyến không được để trống.";
                return;
            }
            // A blank station is allowed; any other text must parse as a number.
            if (r.Station.Trim().Length > 0 && !DraneVik.Plugin.Core.Numbers.TryParse(r.Station, out _))
            {
                _error.Text = $"Tuyến {r.Name}: lý trình phải là số (m) hoặc để trống.";
                return;
            }
        }
        // Duplicates are found on the trimmed (set, name) pair among ticked rows, so two ticked
        // "T1" rows in set "A" are rejected, while "T1" in sets "A" and "B" is allowed.
        var dup = _rows.Where(r => r.Use)
            .GroupBy(r => (Set: r.Set.Trim(), Name: r.Name.Trim()))
            .FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
        {
            _error.Text = $"Hệ \"{dup.Key.Set}\" có 2 mặt cắt cùng tên \"{dup.Key.Name}\" — đổi tên hoặc bỏ tick một cái.";
            return;
        }
        // Writes back every row, ticked or not, so edits to unticked rows are also kept.
        foreach (var r in _rows)
        {
            r.Src.Use = r.Use;
            r.Src.Name = r.Name.Trim();
            r.Src.Set = r.Set.Trim();
            // A station that is blank or does not parse is stored as null.
            r.Src.Station = DraneVik.Plugin.Core.Numbers.TryParse(r.Station, out var s) ? s : null;
        }
        // Show reads _ok after ShowModalWindow returns; it stays false when the window is closed
        // any other way.
        _ok = true;
        DialogResult = true;
    }

    /// <summary>Mở dialog; trả danh sách layer biên hoặc null nếu huỷ.</summary>
    public static List<string>? Show(IReadOnlyList<ExistingSectionRow> rows, IReadOnlyList<string> layers)
    {
        var d = new ExistingSectionDialog(rows, layers);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d);
        // For example, "a, ,b ," gives ["a", "b"].
        return d._ok
            ? d._layers.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
            : null;
    }
}
