/*
 * Edits a blast site in place: the delay catalogue grid holds raw text, and Collect parses it into
 * the site together with the connector and warning settings. Recompute runs Collect, then
 * BlastTiming.Compute, and refills the firing-sequence grid, the summary line and the warning list
 * from the result. Every button that needs timing goes through Recompute first, so bad input stops
 * the action and is shown in the status line. Show opens the dialog modally in AutoCAD and returns
 * the chosen action, and returns the site only when Done closed the dialog with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Features.Blasting.Logic;
using ComboBox = System.Windows.Controls.ComboBox;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridEditAction = System.Windows.Controls.DataGridEditAction;
using DataGridSelectionMode = System.Windows.Controls.DataGridSelectionMode;
using DataGridTemplateColumn = System.Windows.Controls.DataGridTemplateColumn;
using DataGridEditingUnit = System.Windows.Controls.DataGridEditingUnit;
using DataTemplate = System.Windows.DataTemplate;
using DockPanel = System.Windows.Controls.DockPanel;
using FrameworkElementFactory = System.Windows.FrameworkElementFactory;
using Label = System.Windows.Controls.Label;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace DraneVik.Plugin.Features.Blasting.UI;

/// <summary>Cửa sổ Bãi nổ — thời gian &amp; thứ tự nổ: catalog kíp, đấu nối, delay.</summary>
public sealed class DelayDialog : System.Windows.Window
{
    /// <summary>
    /// This is the same object passed to the constructor, which Collect, the link buttons and
    /// AssignInHole change directly.
    /// </summary>
    public BlastSite Result => _s;

    /// <summary>ComboBox có thể gõ (kíp trong lỗ / trong hàng / giữa hàng lấy từ catalog kíp).</summary>
    private static ComboBox Combo() => new() { Width = 95, IsEditable = true };

    /// <summary>
    /// Values stay as text so invalid entries remain in the grid until Collect reports them.
    /// </summary>
    public sealed class DelayRow
    {
        public string Name { get; set; } = "";
        public string Ms { get; set; } = "";
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// All fields are strings preformatted by Recompute for the read-only sequence grid.
    /// </summary>
    public sealed class SeqRow
    {
        public string No { get; set; } = "";
        public string Name { get; set; } = "";
        public string RowNo { get; set; } = "";
        public string Surface { get; set; } = "";
        public string InHole { get; set; } = "";
        public string Fire { get; set; } = "";
        public string From { get; set; } = "";
        public string Via { get; set; } = "";
    }

    private readonly BlastSite _s;
    private readonly ObservableCollection<DelayRow> _delays = [];
    private readonly ObservableCollection<SeqRow> _seq = [];
    /// <summary>
    /// These four combos share one candidate list, which FillCombos rebuilds after every Collect.
    /// </summary>
    private readonly ComboBox _inHole = Combo();
    private readonly ComboBox _inRow = Combo();
    private readonly ComboBox _between = Combo();
    private readonly ComboBox _assign = Combo();
    /// <summary>
    /// Lists hole names, filled once in the constructor; holes added outside this dialog do not
    /// appear until it is rebuilt.
    /// </summary>
    private readonly ComboBox _start = new() { Width = 90, IsEditable = true };
    /// <summary>
    /// Each item carries its AutoLinkMode in Tag, which Collect reads back.
    /// </summary>
    private readonly ComboBox _mode = new() { Width = 130 };
    private readonly TextBox _near = BlastUi.Box(50);
    private readonly TextBox _gap = BlastUi.Box(45);
    private readonly DataGrid _delayGrid;
    private readonly DataGrid _seqGrid;
    private readonly TextBlock _info = BlastUi.Hint("");
    private readonly TextBlock _warn = BlastUi.Status();
    private readonly TextBlock _status = BlastUi.Status();

    /// <summary>
    /// Stays Close unless Done sets another action just before closing; Show returns it even on
    /// cancel.
    /// </summary>
    private DelayAction _action = DelayAction.Close;
    /// <summary>
    /// Last timing result; null until the first successful Recompute, and Simulate relies on it.
    /// </summary>
    private TimingResult? _t;

    private DelayDialog(BlastSite s)
    {
        _s = s;
        BlastUi.Theme(this, "Bãi nổ — kíp vi sai, thứ tự nổ", 1240, 780);

        _delayGrid = BlastUi.MakeGrid(_delays, readOnly: false);
        _delayGrid.Width = 300;
        BlastUi.Col(_delayGrid, "TÊN KÍP", nameof(DelayRow.Name), 80, false);
        BlastUi.Col(_delayGrid, "ms", nameof(DelayRow.Ms), 50, false, "Độ trễ theo thông số nhà sản xuất");
        BlastUi.Col(_delayGrid, "GHI CHÚ", nameof(DelayRow.Note));
        // Milliseconds are shown with up to two decimals, so 17.5 becomes "17.5" and 25 becomes
        // "25".
        foreach (var d in s.Delays) _delays.Add(
            new DelayRow { Name = d.Name, Ms = BlastUi.F(d.Ms, "0.##"), Note = d.Note });

        _seqGrid = BlastUi.MakeGrid(_seq, readOnly: true);
        BlastUi.Col(_seqGrid, "STT", nameof(SeqRow.No), 40, true);
        BlastUi.Col(_seqGrid, "LỖ", nameof(SeqRow.Name), 70, true);
        BlastUi.Col(_seqGrid, "HÀNG", nameof(SeqRow.RowNo), 45, true);
        BlastUi.Col(_seqGrid, "TÍN HIỆU TỚI (ms)", nameof(SeqRow.Surface), 80, true,
            "Thời điểm tín hiệu tới miệng lỗ theo dây nối");
        BlastUi.Col(_seqGrid, "KÍP TRONG LỖ", nameof(SeqRow.InHole), 85, true);
        BlastUi.Col(_seqGrid, "THỜI ĐIỂM NỔ (ms)", nameof(SeqRow.Fire), 85, true);
        BlastUi.Col(_seqGrid, "NỐI TỪ LỖ", nameof(SeqRow.From), 70, true);
        BlastUi.Col(_seqGrid, "QUA KÍP", nameof(SeqRow.Via), 0, true);

        _mode.Items.Add(new System.Windows.Controls.ComboBoxItem
        { Content = "Theo hàng", Tag = AutoLinkMode.ByRow });
        _mode.Items.Add(new System.Windows.Controls.ComboBoxItem
        { Content = "Theo đường chéo", Tag = AutoLinkMode.Diagonal });
        // Any mode other than Diagonal selects the first item, ByRow.
        _mode.SelectedIndex = s.AutoMode == AutoLinkMode.Diagonal ? 1 : 0;
        _mode.ToolTip = "Theo hàng: trong hàng nối nối tiếp từ cột khởi nổ ra hai phía, " +
            "giữa các hàng nối ở cột khởi nổ.\nTheo đường chéo: hàng 1 nối từ lỗ khởi nổ ra hai phía, " +
            "mỗi lỗ hàng sau nối từ lỗ chéo phía trước (về phía khởi nổ).";

        _inHole.Text = s.DefaultInHole;
        _inRow.Text = s.AutoInRow;
        _between.Text = s.AutoBetween;
        // The assign box starts with the default in-hole delay, so pressing Assign with no change
        // reapplies the default.
        _assign.Text = s.DefaultInHole;
        foreach (var h in s.Holes) _start.Items.Add(h.Name);
        // Fallback order: the first saved start hole, then the layout's default start, then empty;
        // an empty box makes Collect leave Starts unchanged.
        _start.Text = s.Starts.FirstOrDefault() ?? BlastLayout.DefaultStart(s)?.Name ?? "";
        _near.Text = BlastUi.F(s.NearDistance);
        _gap.Text = BlastUi.F(s.MinGapMs);
        _near.ToolTip = "Hai lỗ cách nhau ≤ khoảng này (m) … (nhập theo hộ chiếu; mặc định là đề xuất ZALDELIA)";
        _gap.ToolTip = "… nổ cách nhau dưới ngưỡng này (ms) thì cảnh báo " +
            "(mặc định 8 ms — đề xuất ZALDELIA, theo hộ chiếu / nhà sản xuất kíp)";
        // Runs after the combo texts are set, because FillCombos keeps whatever text each box
        // already holds.
        FillCombos();

        // ----- Cột trái: catalog kíp -----
        var left = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        var lTop = new StackPanel();
        lTop.Children.Add(BlastUi.Section("DANH MỤC KÍP"));
        lTop.Children.Add(BlastUi.Hint("Độ trễ theo thông số nhà sản xuất — sửa / thêm theo loại kíp đang dùng."));
        // A new row is blank in name and ms, so Collect ignores it until something is typed.
        lTop.Children.Add(BlastUi.Row(
            BlastUi.Btn("Thêm", () => _delays.Add(new DelayRow { Name = "", Ms = "" })),
            BlastUi.Btn("Xóa dòng chọn", DeleteDelay),
            BlastUi.Btn("Mặc định", () =>
            {
                // Replaces only the grid rows; the site catalogue changes at the next Collect.
                _delays.Clear();
                foreach (var dd in BlastSite.DefaultDelays())
                    _delays.Add(new DelayRow { Name = dd.Name, Ms = BlastUi.F(dd.Ms), Note = dd.Note });
            }, "Danh mục đề xuất: 0 / 17 / 25 / 42 / 65 / 100 / 400 ms")));
        DockPanel.SetDock(lTop, System.Windows.Controls.Dock.Top);
        left.Children.Add(lTop);
        left.Children.Add(_delayGrid);

        // ----- Cột phải: đấu nối + cảnh báo + thứ tự nổ -----
        var right = new DockPanel();

        var rTop = new StackPanel();
        rTop.Children.Add(BlastUi.Section("ĐẤU NỐI · THỜI ĐIỂM NỔ"));
        rTop.Children.Add(BlastUi.Row(
            BlastUi.Lbl("Kíp trong lỗ mặc định "), _inHole,
            BlastUi.Lbl("   lỗ khởi nổ "), _start,
            BlastUi.Btn("Bấm lỗ khởi nổ…", () => Done(DelayAction.PickStart), "Bấm lỗ trên bản vẽ (gõ Them để thêm lỗ khởi nổ thứ hai)")));
        rTop.Children.Add(BlastUi.Row(
            BlastUi.Lbl("Tự đấu nối "), _mode,
            BlastUi.Lbl(" kíp trong hàng "), _inRow,
            BlastUi.Lbl(" giữa hàng "), _between,
            BlastUi.Btn("Tự đấu nối", AutoLink, "Thay toàn bộ đấu nối cũ bằng đấu nối tự động từ lỗ khởi nổ")));
        rTop.Children.Add(BlastUi.Row(
            BlastUi.Btn("Bấm đấu nối trên bản vẽ…", () => Done(DelayAction.PickLinks),
                "Bấm lần lượt các lỗ để nối (đổi kíp nối, xóa đoạn nối bằng từ khóa)"),
            BlastUi.Btn("Xóa mọi đấu nối", () => { _s.Links.Clear(); Recompute(); })));
        rTop.Children.Add(BlastUi.Row(
            BlastUi.Lbl("Cảnh báo: hai lỗ cách ≤ "), _near, BlastUi.Lbl("m nổ cách nhau < "), _gap,
            BlastUi.Lbl("ms   "), BlastUi.Btn("Tính lại", () => Recompute())));
        rTop.Children.Add(BlastUi.Row(
            BlastUi.Lbl("Gán kíp trong lỗ cho các lỗ chọn ở bảng: "), _assign,
            BlastUi.Btn("Gán", AssignInHole)));
        rTop.Children.Add(_info);
        DockPanel.SetDock(rTop, System.Windows.Controls.Dock.Top);
        right.Children.Add(rTop);

        var rBottom = new StackPanel();
        rBottom.Children.Add(new ScrollViewer
        { Content = _warn, MaxHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        DockPanel.SetDock(rBottom, System.Windows.Controls.Dock.Bottom);
        right.Children.Add(rBottom);
        right.Children.Add(_seqGrid);

        // ----- Khung chính -----
        var split = new DockPanel();
        DockPanel.SetDock(left, System.Windows.Controls.Dock.Left);
        split.Children.Add(left);
        split.Children.Add(right);

        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(BlastUi.Bar(
            BlastUi.Btn("Mô phỏng…", Simulate, "Cửa sổ mô phỏng: kéo thanh thời gian / Chạy — lỗ đã nổ tô màu"),
            BlastUi.Btn("Vẽ lên bản vẽ", () => Done(DelayAction.Draw),
                "Vẽ đường đấu nối, ms, tô màu thời điểm nổ, lỗ khởi nổ, cảnh báo (layer TK-NO_MIN_KIP)"),
            BlastUi.Btn("Chèn bảng thứ tự nổ", () => Done(DelayAction.Insert)),
            BlastUi.Btn("Xuất Excel…", () =>
            {
                // Exports only after a successful recompute, so the file matches the timing shown;
                // the returned text goes to the status line.
                if (Recompute()) _status.Text = BlastUi.ExportExcel(this, _s, "Thứ tự nổ");
            }),
            BlastUi.Primary("Lưu và đóng", () => Done(DelayAction.Close)),
            BlastUi.Cancel()));
        var root = new DockPanel { Margin = new System.Windows.Thickness(14) };
        DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(split);
        Content = root;
        // The first fill of the sequence grid; if the catalogue is invalid, the errors appear in
        // the status line and the grid stays empty.
        Recompute();
    }

    public static (DelayAction action, BlastSite? site) Show(BlastSite s)
    {
        var dlg = Build(s);
        // ShowModalWindow returns a nullable bool, so a null or false result counts as cancelled.
        bool ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true;
        return (dlg._action, ok ? dlg.Result : null);
    }

    public static DelayDialog Build(BlastSite s) => new(s);

    /// <summary>Ứng viên kíp cho 4 ô nhập kíp (theo tên trong danh mục, giữ nội dung đang nhập).</summary>
    private void FillCombos()
    {
        // Names are trimmed and blanks dropped; duplicates are kept here because Collect reports
        // them.
        var names = _delays.Select(d => d.Name.Trim()).Where(n => n.Length > 0).ToList();
        foreach (var combo in new[] { _inHole, _inRow, _between, _assign })
        {
            // The typed text is saved and restored so clearing the items does not lose what the
            // user entered.
            string keep = combo.Text;
            combo.Items.Clear();
            foreach (var n in names) combo.Items.Add(n);
            combo.Text = keep;
        }
    }

    private void DeleteDelay()
    {
        // Snapshot with ToList, because removing rows changes SelectedItems while it is being
        // enumerated.
        foreach (var d in _delayGrid.SelectedItems.Cast<DelayRow>().ToList()) _delays.Remove(d);
    }

    /// <summary>Đọc danh mục + cấu hình từ hộp thoại; trả false kèm lỗi nếu có trường sai.</summary>
    private bool Collect()
    {
        var errors = new System.Collections.Generic.List<string>();
        // Commits a cell still being edited so the last typed value reaches the row objects before
        // they are read.
        _delayGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        var items = new System.Collections.Generic.List<DelayItem>();
        foreach (var r in _delays)
        {
            // A row with both name and ms blank is skipped silently; a row with only a name or
            // only ms is checked.
            if (r.Name.Trim().Length == 0 && r.Ms.Trim().Length == 0) continue;
            if (r.Name.Trim().Length == 0) { errors.Add("Kíp chưa có tên"); continue; }
            // A non-number or a negative value such as "-5" is reported, and that row is left out
            // of the catalogue.
            if (!BlastPaste.Num(r.Ms, out double ms) || ms < 0)
            { errors.Add($"Kíp {r.Name}: ms \"{r.Ms}\" không hợp lệ"); continue; }
            items.Add(new DelayItem { Name = r.Name.Trim(), Ms = ms, Note = r.Note.Trim() });
        }
        // Names are compared ignoring case, so "MS17" and "ms17" count as duplicates; the group
        // key reported is the first spelling.
        var dup = items.GroupBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (dup.Count > 0) errors.Add("Tên kíp trùng: " + string.Join(", ", dup));
        if (items.Count == 0) errors.Add("Danh mục kíp trống");
        // Assigned even when errors exist, so the later checks run against the new catalogue and
        // all problems are reported in one pass.
        _s.Delays = items;

        _s.DefaultInHole = _inHole.Text.Trim();
        _s.AutoInRow = _inRow.Text.Trim();
        _s.AutoBetween = _between.Text.Trim();
        // Falls back to ByRow if nothing is selected.
        _s.AutoMode = _mode.SelectedItem is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag is AutoLinkMode m
            ? m : AutoLinkMode.ByRow;
        _s.NearDistance = BlastUi.Num(_near, "Khoảng cách cảnh báo", _s.NearDistance, errors, keepOnError: true);
        _s.MinGapMs = BlastUi.Num(_gap, "Ngưỡng ms", _s.MinGapMs, errors, keepOnError: true);

        // Ô lỗ khởi nổ: bắt buộc tồn tại trong danh sách lỗ, không tạo lỗ rỗng —
        // đổi ô = đổi lỗ khởi nổ.
        string start = _start.Text.Trim();
        // An empty start box leaves the start list as it is.
        if (start.Length > 0)
        {
            var hole = _s.FindHole(start);
            if (hole != null)
            {
                // Moves the chosen hole to the front without duplicating it and keeps the other
                // starts after it; for example, [B7, A1] with A1 typed becomes [A1, B7]. The
                // hole's stored name is used, not the typed casing.
                if (_s.Starts.Count == 0 || !string.Equals(_s.Starts[0], hole.Name, System.StringComparison.OrdinalIgnoreCase))
                {
                    _s.Starts.RemoveAll(n => string.Equals(n, hole.Name, System.StringComparison.OrdinalIgnoreCase));
                    _s.Starts.Insert(0, hole.Name);
                }
            }
            else errors.Add($"Không có lỗ khởi nổ \"{start}\"");
        }
        // Checked after Delays is replaced, so the default must exist in the catalogue as edited
        // now.
        if (_s.FindDelay(_s.DefaultInHole) == null)
            errors.Add($"Kíp trong lỗ \"{_s.DefaultInHole}\" không có trong danh mục");

        // Shows at most four errors; with none, the empty join clears the previous message.
        _status.Text = string.Join("; ", errors.Take(4));
        // Refreshes the combo candidates so renamed or added delays can be picked.
        FillCombos();
        return errors.Count == 0;
    }

    private bool Recompute()
    {
        // On invalid input the timing is not recomputed and the grid keeps its previous rows.
        if (!Collect()) return false;
        _t = BlastTiming.Compute(_s);

        _seq.Clear();
        int no = 0;
        // Rows follow the order of Sequence(), and No is a running count that starts at 1.
        foreach (var h in _t.Sequence())
        {
            _seq.Add(new SeqRow
            {
                No = (++no).ToString(),
                Name = h.Hole.Name,
                RowNo = h.Hole.Row > 0 ? h.Hole.Row.ToString() : "",
                Surface = h.Surface is double sf ? BlastTiming.Ms(sf) : "",
                InHole = $"{h.InHoleName} ({BlastTiming.Ms(h.InHole)})",
                Fire = h.Fire is double f ? BlastTiming.Ms(f) : "chưa đấu nối",
                From = h.From ?? (_s.Starts.Contains(h.Hole.Name, System.StringComparer.OrdinalIgnoreCase) ? "(khởi nổ)" : ""),
                Via = h.Via ?? "",
            });
        }

        // The window is at least 1 ms, so a zero or negative gap setting still gives a valid
        // count; span is not shown.
        var (buses, span, start) = _t.MaxInWindow(System.Math.Max(1, _s.MinGapMs));
        _info.Text = $"{_s.Holes.Count} lỗ · {_s.Links.Count} đoạn nối · khởi nổ {string.Join(", ", _s.Starts)} · " +
                     $"nổ cả bãi {BlastTiming.Ms(_t.MaxTime)} ms · " +
                     $"nhiều nhất {buses} lỗ trong {BlastTiming.Ms(_s.MinGapMs)} ms (từ {BlastTiming.Ms(start)} ms)";

        // Warnings start with the timing notes; the near-pair list is capped at 12 pairs, with an
        // ellipsis when there are more.
        var warns = new System.Collections.Generic.List<string>(_t.Notes);
        if (_t.Near.Count > 0)
            warns.Add($"⚠ {_t.Near.Count} cặp lỗ cách ≤ {BlastUi.F(_s.NearDistance)} m nổ cách nhau < {BlastUi.F(_s.MinGapMs)} ms: " +
                      string.Join(", ", _t.Near.Take(12).Select(w => $"{w.A.Name}–{w.B.Name} ({BlastTiming.Ms(w.Gap)} ms)")) +
                      (_t.Near.Count > 12 ? "…" : ""));
        _warn.Text = string.Join("\n", warns);
        return true;
    }

    private void AutoLink()
    {
        if (!Collect()) return;
        // Both connector delays must exist in the catalogue before any links are generated.
        if (_s.FindDelay(_s.AutoInRow) == null || _s.FindDelay(_s.AutoBetween) == null)
        {
            _status.Text = "Kíp trong hàng / giữa hàng phải có trong danh mục kíp.";
            return;
        }
        // If no start is set, the layout default is added; when there is none, Starts stays empty
        // and AutoLink runs without one.
        if (_s.Starts.Count == 0)
        {
            var d = BlastLayout.DefaultStart(_s);
            if (d != null) _s.Starts.Add(d.Name);
        }
        // Replaces the whole link list, discarding any links drawn by hand.
        _s.Links = BlastLayout.AutoLink(_s, _s.AutoMode, _s.AutoInRow, _s.AutoBetween);
        // Updates the start box, since a start may have just been added.
        _start.Text = _s.Starts.FirstOrDefault() ?? "";
        Recompute();
        // Written after Recompute so this message replaces the status text that Collect sets.
        _status.Text = $"Đã tự đấu nối {_s.Links.Count} đoạn ({(_s.AutoMode == AutoLinkMode.ByRow ? "theo hàng" : "theo đường chéo")}).";
    }

    private void AssignInHole()
    {
        // Names are read before Recompute rebuilds the sequence rows and clears the grid
        // selection.
        var names = _seqGrid.SelectedItems.Cast<SeqRow>().Select(r => r.Name).ToList();
        if (names.Count == 0) { _status.Text = "Chọn các lỗ trong bảng thứ tự nổ trước."; return; }
        string kip = _assign.Text.Trim();
        if (!Collect()) return;
        // Checked after Collect so the delay is looked up in the catalogue as just edited.
        if (_s.FindDelay(kip) == null) { _status.Text = $"Kíp \"{kip}\" không có trong danh mục."; return; }
        foreach (var n in names)
        {
            var h = _s.FindHole(n);
            // A delay equal to the default is stored as an empty string rather than its name;
            // other delays are stored by name.
            if (h != null) h.InHole = string.Equals(kip, _s.DefaultInHole, System.StringComparison.OrdinalIgnoreCase) ? "" : kip;
        }
        Recompute();
        _status.Text = $"Đã gán kíp trong lỗ {kip} cho {names.Count} lỗ.";
    }

    private void Simulate()
    {
        // Recomputes first so the simulation uses the current settings.
        if (!Recompute() || _t == null) return;
        // At least one hole must have a firing time, meaning it is reached from a start hole.
        if (_t.Holes.All(h => h.Fire == null)) { _status.Text = "Chưa có lỗ nào được đấu nối tới lỗ khởi nổ."; return; }
        var w = SimulationWindow.Build(_s, _t);
        // Setting the owner ties the simulation window to this dialog while it is shown modally.
        w.Owner = this;
        w.ShowDialog();
    }

    private void Done(DelayAction a)
    {
        // On invalid input the dialog stays open with the errors shown, and no action is recorded.
        if (!Recompute()) return;
        _action = a;
        // Setting DialogResult closes the window and makes ShowModalWindow return true in Show.
        DialogResult = true;
    }
}
