/*
 * Shows a drift's face surveys as an editable grid and returns the edited drift only when the save
 * button succeeds, or null if the window is closed any other way. Fill rebuilds the rows from the
 * working drift, with chainage, segment length and tape check computed by DriftMath. Apply parses
 * the rows back into a fresh face list and reports the first bad row. Every button calls Apply
 * first, so grid edits survive deleting a face or opening the settings, and invalid input blocks
 * the action.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// Nhật ký các lần đo gương — nhóm khảo sát sửa trực tiếp cao độ / số vì / mét lò đo thước
/// rồi "Lưu và vẽ lại".
public sealed class FacesDialog : Window
{
    /// <summary>
    /// Grid row holding user-editable values as text, so parsing waits until Apply; N and E have no
    /// column and only carry the face coordinates through the round trip.
    /// </summary>
    public sealed class Row
    {
        public int No { get; set; }
        public string Date { get; set; } = "";
        public string H { get; set; } = "";
        public string Vi { get; set; } = "";
        public string Note { get; set; } = "";
        public string Chainage { get; set; } = "";
        public string Delta { get; set; } = "";
        public double N { get; set; }
        public double E { get; set; }
        public string Tape { get; set; } = "";
        public string TapeCheck { get; set; } = "";
    }

    private readonly ObservableCollection<Row> _rows = new();
    private readonly TextBlock _head = DialogKit.Hint("");
    private readonly TextBlock _error = DlgUtil.Error();
    /// <summary>
    /// Stays null unless save passes Apply, which is what Show returns for a cancelled dialog.
    /// </summary>
    private Drift? _result;

    /// <summary>
    /// Working copy, replaced through with-expressions rather than mutated in place.
    /// </summary>
    private Drift _drift;
    private readonly IReadOnlyList<string> _others;

    private FacesDialog(Drift d, IReadOnlyList<string> others)
    {
        DialogKit.ApplyTheme(this, "Các lần đo gương", 700);
        _drift = d;
        _others = others;
        var grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false,
            Height = 300, HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        void Add(string header, string path, double w, bool ro = false)
            => grid.Columns.Add(new DataGridTextColumn
            { Header = header, Binding = new Binding(path), Width = w, IsReadOnly = ro });
        Add("#", nameof(Row.No), 34, true);
        Add("NGÀY", nameof(Row.Date), 90);
        Add("CAO ĐỘ", nameof(Row.H), 80);
        Add("SỐ VÌ", nameof(Row.Vi), 60);
        Add("ĐOẠN (m)", nameof(Row.Delta), 70, true);
        Add("LŨY KẾ (m)", nameof(Row.Chainage), 80, true);
        Add("THƯỚC (m)", nameof(Row.Tape), 70);
        Add("KIỂM 1:200", nameof(Row.TapeCheck), 110, true);
        // Added separately because its star width cannot be passed through Add's double width
        // parameter.
        grid.Columns.Add(new DataGridTextColumn
        { Header = "GHI CHÚ", Binding = new Binding(nameof(Row.Note)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var del = new Button { Content = "Xóa lần đo cuối", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 6, 0) };
        del.Click += (_, _) =>
        {
            // With five faces, Take(4) keeps the first four; an empty list or a failed Apply makes
            // the click do nothing.
            if (!Apply() || _drift.Faces.Count == 0) return;
            _drift = _drift with { Faces = _drift.Faces.Take(_drift.Faces.Count - 1).ToList() };
            Fill();
        };
        var lining = new Button { Content = "Thông số lò…", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0) };
        lining.Click += (_, _) =>
        {
            if (!Apply()) return;
            var e = DriftDialog.Show(_drift, _others, isNew: false);
            // A null result leaves the applied edits in place without refilling; a new drift
            // refills so chainages reflect the changed settings.
            if (e is not null) { _drift = e; Fill(); }
        };
        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        tools.Children.Add(del);
        tools.Children.Add(lining);

        var (ok, _, buttons) = DlgUtil.Buttons("Lưu và vẽ lại");
        // Assigning DialogResult closes the modal window; a failed Apply keeps it open with the
        // error shown.
        ok.Click += (_, _) => { if (Apply()) { _result = _drift; DialogResult = true; } };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                _head, grid, tools,
                DialogKit.Hint("Sửa trực tiếp ngày (dd.mm.yyyy), cao độ, số vì, mét lò đo thước / laze, ghi chú. "
                    + "Muốn dời vị trí gương: xóa lần đo cuối rồi \"Đo gương\" lại. KIỂM 1:200: mét lò đo 2 lần (toạ độ và "
                    + "thước / laze) chênh ≤ 1/200 — TCVN 10673:2015 8.2.2, 8.2.3."),
                _error, buttons,
            },
        };
        Fill();
    }

    public static Drift? Show(Drift d, IReadOnlyList<string> others)
    {
        var win = new FacesDialog(d, others);
        // Blocks until the window closes, so _result is final when read.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
        return win._result;
    }

    private void Fill()
    {
        _rows.Clear();
        // Indexed in parallel with Faces, one cumulative chainage per face.
        var ch = DriftMath.Chainages(_drift);
        for (int i = 0; i < _drift.Faces.Count; i++)
        {
            var f = _drift.Faces[i];
            // A null result leaves the check column blank; otherwise Diff in metres is shown as
            // whole centimetres, so 0.034 displays as "3 cm".
            var t = DriftMath.Tape(_drift, i);
            _rows.Add(new Row
            {
                No = i + 1,
                Date = DriftMath.Date(f.Date),
                H = f.H?.ToString("0.000", DlgUtil.Inv) ?? "",
                Vi = f.Vi.ToString(DlgUtil.Inv),
                Note = f.Note,
                Chainage = ch[i].ToString("0.0", DlgUtil.Inv),
                Delta = (ch[i] - (i > 0 ? ch[i - 1] : _drift.StartChainage)).ToString("0.00", DlgUtil.Inv),
                Tape = f.TapeMeters?.ToString("0.00", DlgUtil.Inv) ?? "",
                TapeCheck = t is null
                    ? "" : $"{(t.Pass ? "Đạt" : "KHÔNG ĐẠT")} · {t.Diff * 100:0} cm",
                N = f.N, E = f.E,
            });
        }
        _head.Text = $"{_drift.Name} · bề rộng {_drift.Width:0.##} m · bước chống {_drift.SupportStep:0.##} m · "
                   + $"đầu lò: {_drift.StartChainage:0.0} m, {_drift.StartVi} vì · {_drift.Faces.Count} lần đo";
    }

    /// <summary>
    /// Builds the whole list before touching _drift, so the first invalid row returns false and
    /// leaves the working drift unchanged.
    /// </summary>
    private bool Apply()
    {
        _error.Text = "";
        var faces = new List<FaceSurvey>();
        foreach (var r in _rows)
        {
            if (!DlgUtil.TryDate(r.Date, out var date)) { _error.Text = $"Lần đo {r.No}: ngày không hợp lệ."; return false; }
            // The frame count is required, unlike elevation and tape, which may be left blank.
            if (!int.TryParse(r.Vi.Trim(), out int vi)) { _error.Text = $"Lần đo {r.No}: số vì không hợp lệ."; return false; }
            double? h = null;
            if (r.H.Trim().Length > 0)
            {
                // Trailing apostrophes are stripped before the elevation is parsed.
                if (!CoordSystemDialog.Num(r.H.TrimEnd('\''), out double hv))
                { _error.Text = $"Lần đo {r.No}: cao độ không hợp lệ."; return false; }
                h = hv;
            }
            double? tape = null;
            // Null and blank both mean no tape measurement; a value that is present must be
            // positive.
            if ((r.Tape ?? "").Trim().Length > 0)
            {
                if (!CoordSystemDialog.Num(r.Tape!, out double tv) || tv <= 0)
                { _error.Text = $"Lần đo {r.No}: mét lò đo thước không hợp lệ."; return false; }
                tape = tv;
            }
            faces.Add(new FaceSurvey
            {
                Date = date, N = r.N, E = r.E, H = h, Vi = vi,
                Note = r.Note?.Trim() ?? "", TapeMeters = tape,
            });
        }
        _drift = _drift with { Faces = faces };
        return true;
    }
}
