/*
 * Takes one face survey for a point already picked on the drawing and previews its effect live.
 * Every edit of the date, elevation, support count or tape box reruns Update. Update measures the
 * new segment from the last face, or from the drift start if there are no faces. It also suggests
 * a support count, totals the month to date, checks the tape length, and compares the face with
 * the design axis. The summary goes both to the preview text and to the reference catalogue under
 * the same id as the window's reference button. Accept repeats the checks, asks before saving
 * doubtful values, and builds the FaceSurvey that Show returns.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Nhập một lần đo đến gương. Trả null nếu hủy. Tính trước dH và chiều dài nghiêng để kỹ sư kiểm.</summary>
public sealed class FaceDialog : Window
{
    private readonly Drift _drift;
    private readonly NE _p;
    private FaceSurvey? _result;
    private bool _viTouched; // người đo đã chỉnh Vi thì đừng ghi đè gợi ý khi đổi ngày
    private readonly TextBox _date = new(), _h = new(), _vi = new(), _note = new(), _tape = new();
    private readonly TextBlock _preview = DialogKit.Styled(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.SemiBold }, "Zaldelia.Label");
    private readonly TextBlock _error = DlgUtil.Error();

    private FaceDialog(Drift d, NE p, double? h, DateTime date)
    {
        DialogKit.ApplyTheme(this, "Đo gương — " + d.Name, 500);
        _drift = d; _p = p;
        _date.Text = DriftMath.Date(date);
        // No suggested elevation leaves the box blank, and a blank elevation is accepted later as
        // "no height".
        _h.Text = h?.ToString("0.000", DlgUtil.Inv) ?? "";
        _note.Text = "";
        // Chỉ khóa ghi đè khi người đo tự gõ Vi, không phải lúc tự suy diễn Vi
        _vi.TextChanged += (_, _) => { if (_vi.IsKeyboardFocused) _viTouched = true; };
        foreach (var t in new[] { _date, _h, _vi, _tape })
            t.TextChanged += (_, _) => Update();
        _tape.ToolTip = "Mét lò đo lần 2 bằng thước thép / máy đo dài laze từ gương trước "
            + "— kiểm chênh ≤ 1:200 (TCVN 10673:2015 8.2.2, 8.2.3). Bỏ trống nếu không đo.";

        // With earlier faces the header shows the last face's date, cumulative length and count.
        // Otherwise it shows the drift's starting length and count.
        var last = d.Faces.LastOrDefault();
        string start = last is not null
            ? $"Gương trước: {DriftMath.Date(last.Date)} · lũy kế {DriftMath.Chainages(d)[^1]:0.0} m · {last.Vi} vì"
            : $"Điểm đầu lò · lũy kế {d.StartChainage:0.0} m · {d.StartVi} vì";
        var (ok, _, buttons) = DlgUtil.Buttons("Lưu và vẽ");
        ok.Click += (_, _) => Accept();
        // Inserted at index 0 so the reference button sits to the left of OK and Cancel.
        buttons.Children.Insert(0, ReferenceWindow.Button(ReferenceWindow.Attach(this, "td.metlo")));
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(DialogKit.Hint(start));
        panel.Children.Add(DialogKit.Hint(string.Format("Gương mới: X = {0:0.000}   Y = {1:0.000}", p.N, p.E)));
        panel.Children.Add(DialogKit.Form(170,
            ("Ngày đo (dd.mm.yyyy)", _date), ("Cao độ gương (m)", _h), ("Số vì tại gương", _vi),
            ("Đo kiểm thước / laze (m)", _tape), ("Ghi chú", _note)));
        panel.Children.Add(_preview);
        panel.Children.Add(_error);
        panel.Children.Add(buttons);
        Content = panel;
        // Called once after the layout is built, so the preview and the suggested support count
        // appear before any typing.
        Update();
        // Selecting the suggested count lets a typed number replace it. Typing while the box has
        // focus also stops later suggestions.
        Loaded += (_, _) => { _vi.Focus(); _vi.SelectAll(); };
    }

    public static FaceSurvey? Show(Drift d, NE p, double? h, DateTime date)
    {
        var win = new FaceDialog(d, p, h, date);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
        return win._result;
    }

    /// <summary>
    /// Trailing apostrophes are stripped before parsing. Unparseable text gives null, and Accept
    /// separates that case from a blank box.
    /// </summary>
    private double? H() => CoordSystemDialog.Num(_h.Text.TrimEnd('\''), out double v) ? v : null;

    private void Update()
    {
        double? h = H();
        // Chiều dài nghiêng có chiều cao (thượng, tầng, lò nghiêng)
        var last = _drift.Faces.LastOrDefault();
        // The segment starts at the last face's position and elevation, or at the drift start if
        // there is none. Deviation and Accept make the same choice, so keep all three in step.
        double dh = DriftMath.SegmentLength(last?.Pos ?? _drift.Start, last is not null ? last.H : _drift.StartH,
            _p, h, _drift.SlopeLength);
        double c = DriftMath.NextChainage(_drift, _p, h);
        // Overwrites the count only until the user has typed in the box, so changing the date or
        // elevation never replaces a hand-entered value.
        if (!_viTouched)
            _vi.Text = DriftMath.SuggestVi(DriftMath.LastVi(_drift), dh, _drift.SupportStep).ToString(DlgUtil.Inv);
        string tail = "";
        // The month total needs both a valid date and an integer count, otherwise no month line is
        // shown.
        if (DlgUtil.TryDate(_date.Text, out DateTime date) && int.TryParse(_vi.Text, out int viNow))
        {
            // The candidate face is appended to a copy of the drift, and index Count-1 points at
            // it. The stored drift is not touched while previewing.
            var preview = _drift with { Faces = [.._drift.Faces, new FaceSurvey { Date = date, N = _p.N, E = _p.E, H = h, Vi = viNow }] };
            var (monthC, monthV) = DriftMath.MonthToDate(preview, preview.Faces.Count - 1);
            tail = $"\nTừ đầu tháng {date:MM/yyyy}: {monthC:0.0} m, {monthV} vì";
        }
        // Kiểm thước 1:200 ngay lúc nhập (TCVN 10673:2015 8.2.3)
        var tape = Tape();
        // The tape check runs only when the tape box holds a positive number.
        var t = tape is { } tm ? DriftMath.Tape(dh, tm) : null;
        string tapeNote = t is null ? "" : "\nKiểm 1:200: " + t.Text;
        // Lệch trục thiết kế — tính ngay khi nhập, trước lúc bấm Lưu
        var dev = Deviation(DlgUtil.TryDate(_date.Text, out var dv) ? dv : DateTime.Today, h);
        // The offset is shown as a magnitude, with non-negative values labelled right and negative
        // values labelled left. The height difference carries an explicit sign. Only checks whose
        // Pass is exactly false are listed, so checks with a null Pass are never named as
        // failures.
        string devNote = dev is null ? "" : $"\nSo trục thiết kế: lý trình {dev.S:0.00} m, "
            + $"lệch {Math.Abs(dev.Offset):0.000} m {(dev.Offset >= 0 ? "phải" : "trái")}"
            + (dev.DH is { } d0 ? $", cao {d0:+0.000;-0.000} m" : "")
            + (dev.Pass == false
                ? " — KHÔNG ĐẠT: " + string.Join("; ", dev.Checks.Where(c => c.Pass == false).Select(c => c.Item))
                : "");
        _preview.Text = $"Đoạn mới: {dh:0.00} m · lũy kế: {c:0.0} m{tail}{tapeNote}{devNote}";

        // Mét lò đo kiểm → khung Tham chiếu, không chờ lưu:
        // báo chênh quá giới hạn ngay lúc gõ, trước cả khi lần đo được ghi (TCVN 10673:2015 8.2.2, 8.2.3).
        const string refId = "td.metlo";
        string refTitle = _drift.Name + " — gương mới";
        // With no tape value the row list is empty, but the summary line is still published so the
        // reference panel stays current.
        var rows = t is null ? [] : new[]
        {
            new RefLive("Mét lò đo 2 lần (toạ độ / thước – laze)",
                $"{t.Survey:0.00} / {t.Tape:0.00} m, chênh {t.Diff * 100:0} cm",
                $"≤ {t.Limit * 100:0} cm (1/200)",
                t.Pass, "TCVN 10673:2015 8.2.2, 8.2.3"),
        };
        // Newlines in the month text become " · " because the summary is a single line.
        RefCatalog.Publish(refId, refTitle, rows,
            [$"Đoạn mới {dh:0.00} m · lũy kế {c:0.0} m{tail.Replace("\n", " · ")}"]);
    }

    /// <summary>Mét lò đo kiểm nếu nhập được số > 0, ngược lại null.</summary>
    private double? Tape() => CoordSystemDialog.Num(_tape.Text, out double v) && v > 0 ? v : null;

    /// <summary>So gương với trục thiết kế; null nếu trục thiết kế chưa đủ 2 điểm.</summary>
    private FaceDeviation? Deviation(DateTime date, double? h)
    {
        if (_drift.DesignAxis.Count < 2) return null;
        var last = _drift.Faces.LastOrDefault();
        return TunnelDrive.CheckFace(_drift.DesignAxis, date, _p, h, last?.Pos ?? _drift.Start,
            last is not null ? last.H : _drift.StartH, _drift.Width, _drift.Track, _drift.ShaftYard);
    }

    private void Accept()
    {
        // Invalid fields stop here with a message and the window stays open. The confirmation
        // questions come only after all fields parse.
        if (!DlgUtil.TryDate(_date.Text, out DateTime date))
        { _error.Text = "Ngày không hợp lệ (vd 06.10.2026)."; return; }
        if (!int.TryParse(_vi.Text.Trim(), out int vi) || vi < 0)
        { _error.Text = "Số vì phải là số nguyên ≥ 0."; return; }
        // A blank elevation is allowed and saved as null. Text that does not parse is rejected.
        if (_h.Text.Trim().Length > 0 && H() is null)
        { _error.Text = "Cao độ không hợp lệ."; return; }
        if (_tape.Text.Trim().Length > 0 && Tape() is null)
        { _error.Text = "Mét lò đo kiểm phải là số > 0 (m)."; return; }
        var last = _drift.Faces.LastOrDefault();
        if (Tape() is { } tapeMeters)
        {
            // The segment length is recomputed from the current boxes instead of reusing the
            // preview, so the saved check matches the values actually saved.
            var check = DriftMath.Tape(DriftMath.SegmentLength(last?.Pos ?? _drift.Start,
                last is not null ? last.H : _drift.StartH, _p, H(), _drift.SlopeLength), tapeMeters);
            // Declining the question returns without a result and leaves the window open for
            // correction.
            if (!check.Pass && !Dialogs.Ask("Mét lò đo 2 lần chênh quá 1:200 (" + check.Text
                + ").\nTCVN 10673:2015 8.2.3 — nên đo lại. Vẫn lưu?"))
                return;
        }
        var dev = Deviation(date, H());
        // Runs only when the deviation exists and its Pass is false. A missing axis or a null Pass
        // skips the question.
        if (dev is { Pass: false })
        {
            var fails = dev.Checks.Where(c => c.Pass == false).ToList();
            string detail = string.Join("\n", fails.Select(c => "• " + c.Item + ": " + c.Value + " (giới hạn " + c.Limit + ", " + c.Clause + ")"));
            // A failing check whose clause ends in "7.5.1" adds a stop-work line to the question.
            bool critical = fails.Any(c => c.Clause.EndsWith("7.5.1", StringComparison.Ordinal));
            if (!Dialogs.Ask("Gương lệch trục thiết kế:\n" + detail + "\n\n"
                + (critical ? "TCVN 10673:2015 7.5.1: phải báo cáo giám đốc, dừng đào chờ phương án xử lý.\n\n" : "")
                + "Vẫn lưu lần đo này?"))
                return;
        }
        if (last is not null)
        {
            // Compares calendar days only, so a second survey on the same day as the last one is
            // not questioned.
            if (date.Date < last.Date.Date &&
                !Dialogs.Ask("Ngày đo " + DriftMath.Date(date) + " trước lần đo cuối (" +
                DriftMath.Date(last.Date) + "). Vẫn lưu?")) return;
        }
        // A count below the last recorded one is allowed after confirmation.
        if (vi < DriftMath.LastVi(_drift) &&
            !Dialogs.Ask("Số vì nhỏ hơn lần đo trước. Vẫn lưu?")) return;
        // Elevation and tape are read again from the boxes. A blank tape box stores null.
        _result = new FaceSurvey { Date = date, N = _p.N, E = _p.E, H = H(), Vi = vi, Note = _note.Text.Trim(),
            TapeMeters = Tape() };
        DialogResult = true;
    }
}
