/*
 * Edits a drift's header data in a modal window and returns an updated copy, or null on cancel.
 * The constructor fills the boxes from the given drift. Show hosts the window through AutoCAD and
 * reads _result after it closes. Accept validates the fields and, only on success, builds the
 * result as a copy of the source drift. Any drift data not on the form therefore passes through
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Bảng thông số đường lò (tên, vỉa/mức, bề rộng, bước chống). Trả null nếu hủy.</summary>
public sealed class DriftDialog : Window
{
    /// <summary>
    /// Compared case-insensitively, so "L1" and "l1" count as the same name.
    /// </summary>
    private readonly IReadOnlyList<string> _others; // tên đường lò khác, để kiểm trùng
    private readonly Drift _src;
    private Drift? _result;
    private readonly TextBox _name = new(), _seam = new(), _level = new(), _width = new(), _step = new(),
        _startC = new(), _startV = new(), _note = new();
    private readonly CheckBox _slope = new() { Content = "Đoạn có cao độ 2 đầu: tính chiều dài nghiêng (thượng, lò nghiêng)", Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _error = DlgUtil.Error();

    private DriftDialog(Drift d, IReadOnlyList<string> others, bool isNew)
    {
        DialogKit.ApplyTheme(this, isNew ? "Đường lò mới" : "Thông số đường lò", 520);
        _src = d; _others = others;
        _name.Text = d.Name; _seam.Text = d.Seam; _level.Text = d.Level;
        // "0.###" keeps at most three decimals and drops trailing zeros, so 4.000 shows as "4" and
        // 0.85 as "0.85".
        _width.Text = d.Width.ToString("0.###", DlgUtil.Inv);
        _step.Text = d.SupportStep.ToString("0.###", DlgUtil.Inv);
        _startC.Text = d.StartChainage.ToString("0.###", DlgUtil.Inv);
        _startV.Text = d.StartVi.ToString(DlgUtil.Inv);
        _slope.IsChecked = d.SlopeLength;
        _note.Text = d.Note;

        var (ok, _, buttons) = DlgUtil.Buttons(isNew ? "Tạo lò" : "Lưu");
        ok.Click += (_, _) => Accept();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(DialogKit.Section(isNew ? "ĐƯỜNG LÒ MỚI" : "THÔNG SỐ ĐƯỜNG LÒ"));
        panel.Children.Add(DialogKit.Form(200,
            ("Tên lò", _name), ("Vỉa", _seam), ("Mức", _level),
            ("Bề rộng lò (m) — vẽ biên", _width), ("Bước chống (m/vì) — gợi ý số vì", _step),
            ("Chiều dài đã đào trước (m)", _startC), ("Số vì đã chống trước", _startV),
            ("Ghi chú", _note)));
        panel.Children.Add(_slope);
        if (isNew)
            panel.Children.Add(DialogKit.Hint("Sau khi tạo: bấm điểm đầu lò trên bản vẽ (điểm bắt đầu theo dõi — thường là gương lần đo trước hoặc điểm đường chuyền), hoặc gõ tên mốc."));
        panel.Children.Add(_error);
        panel.Children.Add(buttons);
        Content = panel;
        // Focus is set on Loaded because controls cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => _name.Focus();
    }

    public static Drift? Show(Drift d, IReadOnlyList<string> others, bool isNew)
    {
        var win = new DriftDialog(d, others, isNew);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
        // Stays null unless Accept completed, which covers Cancel, Esc and closing the window.
        return win._result;
    }

    private void Accept()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0) { _error.Text = "Nhập tên lò."; return; }
        // Hai lò trùng tên là lỗi hiện trường thật: báo cáo, bảng Tên, thống kê đều chọn theo tên.
        if (_others.Contains(name, StringComparer.OrdinalIgnoreCase))
        { _error.Text = "Đã có lò tên \"" + name + "\"."; return; }
        // Width must be positive and the support step may be zero. The starting length has no
        // range check here, and the prior support count must be an integer. The first failing test
        // stops the chain and shows one combined message.
        if (!DialogKit.Num(_width, out double width) || width <= 0
            || !DialogKit.Num(_step, out double step) || step < 0
            || !DialogKit.Num(_startC, out double startC)
            || !int.TryParse(_startV.Text.Trim(), out int startVi))
        { _error.Text = "Kiểm tra: bề rộng > 0, bước chống ≥ 0, chiều dài và số vì đã có dạng số."; return; }
        // The `with` copy keeps every member of the source drift that the form does not set, so
        // the original drift is never modified.
        _result = _src with
        {
            Name = name, Seam = _seam.Text.Trim(), Level = _level.Text.Trim(),
            Width = width, SupportStep = step, StartChainage = startC, StartVi = startVi,
            SlopeLength = _slope.IsChecked == true, Note = _note.Text.Trim(),
        };
        // Setting DialogResult closes the modal window, so it must come after _result is assigned.
        DialogResult = true;
    }
}
