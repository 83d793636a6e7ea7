/*
 * Collects elevation bands in a modal window, either as an even split from three text boxes or as
 * a typed list of lower and upper levels. Grid rows hold raw strings. Read parses them with Num
 * into LevelRange values and, when asked, checks them with LevelList.Validate, writing any error
 * to the status line. Fill and Renumber push bands back into the grid, and the file buttons
 * round-trip the list through LevelList.Parse and LevelList.Format. Ok stores the sorted bands in
 * _result, which Show returns only when the window closes with a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    /// <summary>
    /// Dialog chia mức tính khối lượng. Hai chế độ:
    /// <list type="bullet">
    /// <item><description><b>Chia bước đều:</b> mức gốc <c>[từ mức, đến mức, bước]</c>
    /// (nút Chia mức bên trong dialog sẽ điền lại danh sách từ ba ô này).</description></item>
    /// <item><description><b>Chia theo danh sách mức (không đều):</b> lưới <c>No / Mức dưới (m) / Mức trên (m)</c> gõ được +
    /// mở/ghi tệp mức TXT (<see cref="LevelList"/>).</description></item>
    /// </list>
    /// Nút OK luôn cho dữ liệu về chế độ đã chọn.
    /// </summary>
    public sealed class LevelListDialog : Window
    {
        /// <summary>Một dòng lưới — cao độ giữ chuỗi do người dùng gõ (chuẩn hóa khi Đọc lên dialog).</summary>
        public sealed class Row
        {
            /// <summary>
            /// Cells hold text rather than numbers, so an entry that cannot be parsed stays visible
            /// until Read reports it. No is always rewritten by Renumber.
            /// </summary>
            public string No { get; set; } = "";
            public string Lo { get; set; } = "";
            public string Hi { get; set; } = "";
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot for both display and parsing,
        /// whatever the system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly ObservableCollection<Row> _rows = new();
        private readonly DataGrid _grid;
        private readonly RadioButton _even = new() { Content = "Chia bước đều (mức gốc + chiều cao mức trong hộp thoại chính)", Margin = new Thickness(0, 2, 0, 2) };
        private readonly RadioButton _list = new() { Content = "Chia theo danh sách mức dưới – trên (không đều)", Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _from = new() { Width = 70 };
        private readonly TextBox _to = new() { Width = 70 };
        private readonly TextBox _step = new() { Width = 60 };
        private readonly TextBlock _status;
        /// <summary>
        /// Stays null until Ok succeeds, and Show reads it only after a true dialog result.
        /// </summary>
        private LevelListResult? _result;

        private LevelListDialog(bool custom, IReadOnlyList<LevelRange> bands, double zMinHint, double zMaxHint, double stepHint)
        {
            DialogKit.ApplyTheme(this, "Chia mức tính khối lượng", 620);
            (custom ? _list : _even).IsChecked = true;
            _from.Text = zMinHint.ToString("0.##", Inv);
            _to.Text = zMaxHint.ToString("0.##", Inv);
            // A zero or negative step hint falls back to 10. The two-decimal format shows 12.345
            // as "12.35".
            _step.Text = (stepHint > 0 ? stepHint : 10).ToString("0.##", Inv);

            _grid = GridKit.Table(_rows, false, ("TT", "No", 50), ("MỨC DƯỚI (m)", "Lo", 140), ("MỨC TRÊN (m)", "Hi", 140));
            _grid.Height = 280;
            _grid.Columns[0].IsReadOnly = true;  // số thứ tự tự đánh lại; vẫn bôi/ghi được
            // Fill has to run after _grid is built, because Renumber refreshes the grid's items.
            Fill(bands);

            var stack = new StackPanel { Margin = new Thickness(14) };
            stack.Children.Add(_even);
            stack.Children.Add(_list);

            var evenRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            evenRow.Children.Add(DialogKit.Label("Từ mức "));
            evenRow.Children.Add(_from);
            evenRow.Children.Add(DialogKit.Label("  đến mức "));
            evenRow.Children.Add(_to);
            evenRow.Children.Add(DialogKit.Label("  bước "));
            evenRow.Children.Add(_step);
            evenRow.Children.Add(GridKit.Btn("  Chia mức", SplitEven));
            stack.Children.Add(evenRow);
            stack.Children.Add(_grid);

            var rowBar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            rowBar.Children.Add(GridKit.Btn("Thêm dòng", () => { _rows.Add(new Row()); Renumber(); }));
            rowBar.Children.Add(GridKit.Btn("Xóa dòng", () => { if (_grid.SelectedItem is Row r) { _rows.Remove(r); Renumber(); } }));
            // Sorting reads the grid without overlap checks, so an overlapping list can still be
            // reordered. A parse error leaves the grid untouched.
            rowBar.Children.Add(GridKit.Btn("Sắp xếp", () => { if (Read(out var cur, false) != null) Fill(LevelList.Sorted(cur!)); }));
            rowBar.Children.Add(GridKit.Btn("Mở tệp mức…", OpenFile));
            rowBar.Children.Add(GridKit.Btn("Ghi tệp mức…", SaveFile));
            stack.Children.Add(rowBar);
            stack.Children.Add(DialogKit.Hint(
                "Mỗi dòng một dải (cao độ dưới < trên). Dải không được chồng nhau; chỗ hở giữa các dải và phần ngoài danh sách được ghi dòng \"Ngoài các mức đã chia\" " +
                "để tổng vẫn bằng tổng chung. Tệp mức: mỗi dòng \"dưới trên\" hoặc \"TT dưới trên\" (cách bằng dấu cách / tab / chấm phẩy, \"100 - 110\" cũng được); " +
                "hoặc mỗi dòng 1 mức ranh giới. Dán từ Excel: Ctrl+V vào bảng."));

            // The footer's TextBlock becomes _status, the one place every parse, validation and
            // file message is written.
            var (bottom, actions, status) = SurveyDialogKit.Foot(this, "lt.khoiluong");
            _status = status;
            actions.Children.Add(SurveyDialogKit.Primary("OK", Ok));
            // IsCancel lets Esc or this button close the modal window without a true result, so
            // Show returns null.
            actions.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
            stack.Children.Add(bottom);
            Content = stack;
        }

        private void Fill(IEnumerable<LevelRange> bands)
        {
            _rows.Clear();
            foreach (var b in bands)
                _rows.Add(new Row { Lo = b.Lo.ToString("0.###", Inv), Hi = b.Hi.ToString("0.###", Inv) });
            Renumber();
        }

        private void Renumber()
        {
            var i = 1;
            foreach (var r in _rows) r.No = i++.ToString(Inv);
            // Row raises no change notifications, so the grid must be refreshed to show the new
            // numbers.
            _grid.Items.Refresh();
        }

        private static bool Num(string s, out double v)
        {
            // Accepts a comma decimal and the Unicode minus sign: " 12,5 " parses as 12.5 and "−3"
            // as -3.
            s = s.Trim().Replace(',', '.').Replace('−', '-');
            return double.TryParse(s, NumberStyles.Float, Inv, out v);
        }

        /// <summary>Đọc lưới → dải; <paramref name="validate"/> kiểm chồng nhua. Bỏ qua dòng hoàn toàn trống.</summary>
        private List<LevelRange>? Read(out List<LevelRange>? bands, bool validate = true)
        {
            // Commits a cell that is still being edited, so its text reaches the Row before it is
            // read.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            bands = new List<LevelRange>();
            var line = 0;
            foreach (var r in _rows)
            {
                // Blank rows are counted too, so the line number in an error message matches the
                // row's position in the grid.
                line++;
                if (string.IsNullOrWhiteSpace(r.Lo) && string.IsNullOrWhiteSpace(r.Hi)) continue;
                // A row with only one side filled fails here, because the empty side does not
                // parse.
                if (!Num(r.Lo, out var lo) || !Num(r.Hi, out var hi))
                {
                    _status.Text = $"Dòng {line}: mức dưới / trên phải là số.";
                    return null;
                }
                bands.Add(new LevelRange(lo, hi));
            }
            if (validate)
            {
                var err = LevelList.Validate(bands);
                if (err != null) { _status.Text = err; return null; }
            }
            // The returned list is the same instance as the out parameter, so callers may test
            // either one.
            return bands;
        }

        private void SplitEven()
        {
            if (!Num(_from.Text, out var from) || !Num(_to.Text, out var to) || !Num(_step.Text, out var step))
            {
                _status.Text = "Từ mức / đến mức / bước phải là số.";
                return;
            }
            // A successful split replaces the grid and switches to list mode, because the grid now
            // holds the bands. The text of an ArgumentException from Split goes to the status
            // line.
            try
            {
                Fill(LevelList.Split(from, to, step));
                _list.IsChecked = true;
                _status.Text = "";
            }
            catch (ArgumentException ex) { _status.Text = ex.Message; }
        }

        private void OpenFile()
        {
            var dlg = new OpenFileDialog { Title = "Mở tệp mức chia", Filter = "Tệp mức (*.txt;*.csv)|*.txt;*.csv|Mọi tệp|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var bands = LevelList.Parse(File.ReadAllText(dlg.FileName), out var issues);
                // When nothing is read, only the first parse issue is shown. Otherwise the grid is
                // replaced, list mode is selected, and the number of skipped lines is reported
                // with the first one.
                if (bands.Count == 0) { _status.Text = "Tệp không có dải mức nào đọc được." + (issues.Count > 0 ? " " + issues[0] : ""); return; }
                Fill(bands);
                _list.IsChecked = true;
                _status.Text = $"Đã đọc {bands.Count} dải từ {Path.GetFileName(dlg.FileName)}" + (issues.Count > 0 ? $" — {issues.Count} dòng bỏ qua: {issues[0]}" : ".");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _status.Text = "Không đọc được tệp: " + ex.Message;
            }
        }

        private void SaveFile()
        {
            // Validates first, so no save dialog opens while the grid is invalid.
            if (Read(out var bands, validate: true) == null) return;
            var dlg = new SaveFileDialog { Title = "Ghi tệp mức chia", Filter = "Tệp mức (*.txt)|*.txt", FileName = "Muc chia.txt" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // UTF8Encoding(true) writes a byte-order mark ahead of the text.
                File.WriteAllText(dlg.FileName, LevelList.Format(bands), new UTF8Encoding(true));
                _status.Text = "Đã ghi " + dlg.FileName;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _status.Text = "Không ghi được tệp (đang mở?): " + ex.Message;
            }
        }

        private void Ok()
        {
            var custom = _list.IsChecked == true;
            var bands = new List<LevelRange>();
            // In list mode the bands must pass full validation, or the dialog stays open with the
            // error shown.
            if (custom && Read(out bands, validate: true) == null) return;
            if (!custom) Read(out bands, validate: false);  // chế độ đều: danh sách bên trong chỉ giữ nháp
            // The bands are stored sorted, whichever mode was chosen.
            _result = new LevelListResult(custom, LevelList.Sorted(bands));
            DialogResult = true;
        }

        /// <summary>Dựng dialog với danh sách mức mẫu (30 → 90, bước 15).</summary>
        internal static Window Build() => new LevelListDialog(
            custom: true, LevelList.Split(30, 90, 15), zMinHint: 30, zMaxHint: 90, stepHint: 15);

        /// <summary>Mở dialog. Null nếu đóng bằng dấu X/Hủy.</summary>
        public static LevelListResult? Show(bool custom, IReadOnlyList<LevelRange> bands, double zMinHint, double zMaxHint, double stepHint)
        {
            var dlg = new LevelListDialog(custom, bands, zMinHint, zMaxHint, stepHint);
            // The window is shown through AutoCAD's modal host, and the result is read back from
            // the instance after it closes.
            return Application.ShowModalWindow(dlg) == true ? dlg._result : null;
        }

        /// <summary>Tóm tắt một dòng cho ô mô tả trong menu (vd: "Danh sách 6 dải: 30.000 … 90.000").</summary>
        public static string Summary(bool custom, IReadOnlyList<LevelRange> bands)
        {
            if (!custom) return "Chia bước đều.";
            if (bands.Count == 0) return "Danh sách mức trống.";
            // The sorted copy provides the labels, printing the last band's label first and then
            // the first band's. Gaps are counted on the unsorted input.
            var s = LevelList.Sorted(bands);
            var gaps = LevelList.Gaps(bands);
            return $"Danh sách {bands.Count} dải: {s[s.Count - 1].Label} … {s[0].Label}" + (gaps.Count > 0 ? $" (hở {gaps.Count} chỗ)" : "") + ".";
        }
    }
}
