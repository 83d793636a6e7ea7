/*
 * Runs a modal WPF form that edits a caller-supplied BenchPlanOptions plus a separate TaluyOptions
 * for one bench line. The constructor builds the layout, fills the controls from the options, and
 * wires the mode, kind, reverse and elevation inputs to Refresh. Refresh enables only the inputs
 * the current choices use and shows a one-line summary. The primary button runs Ok, which parses
 * every box, builds a fresh options object, runs its Validate, then copies the result into the
 * caller's instance and sets _ok. Show returns null unless the window closed through Ok, so a
 * cancelled dialog leaves the caller's objects unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using ACAD = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    /// <summary>
    /// Bảng “Thiết kế tầng”: cos mặt tầng B + đào/đắp + taluy + ghi nhãn. Cos mặt tầng có 4 cách —
    /// theo các đỉnh của chính đường, cos cố định (mặt tầng bằng), cos đầu + cos cuối, hoặc cos đầu + độ dốc dọc.
    /// </summary>
    public sealed class BenchPlanDialog : Window
    {
        private readonly TextBlock _status;
        /// <summary>
        /// The caller's own options instance. Ok writes into it property by property, so Show hands
        /// back the same reference it received.
        /// </summary>
        private readonly BenchPlanOptions _o;
        private readonly double _length;
        /// <summary>
        /// Elevations of the first and last vertex of the line. They are used only in Own mode, and
        /// Refresh swaps them when the reverse box is ticked.
        /// </summary>
        private readonly double _ownZ0, _ownZ1;
        /// <summary>
        /// When false, Own mode cannot stay selected: both the constructor and Refresh fall back to
        /// Fixed.
        /// </summary>
        private readonly bool _hasOwn;
        /// <summary>
        /// Not readonly because the taluy settings button may replace it with the nested dialog's
        /// result.
        /// </summary>
        private TaluyOptions _taluyOpt;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Set only at the end of Ok, after every check has passed. Show requires it as well as a
        /// true DialogResult.
        /// </summary>
        private bool _ok;

        /// <summary>
        /// Shared factory for the narrow, left-aligned numeric boxes.
        /// </summary>
        private static TextBox Box() => new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };

        private readonly ComboBox _terrain = new();
        /// <summary>
        /// The item order must follow the BenchLineRole values, because Ok casts SelectedIndex
        /// straight to that enum.
        /// </summary>
        private readonly ComboBox _role = new()
        {
            ItemsSource = new[] { "Mép mặt tầng — B lùi về phía núi", "Tim mặt tầng — B/2 mỗi bên" }
        };
        /// <summary>
        /// The item order must follow the BenchCosMode values, because the Mode property and the
        /// constructor cast between SelectedIndex and the enum.
        /// </summary>
        private readonly ComboBox _mode = new()
        {
            ItemsSource = new[] { "Theo cos sẵn của đường (3DPOLY / Đỉnh & cos)", "Cos cố định (mặt tầng bằng)", "Cos đầu + cos cuối (dốc đều)", "Cos đầu + độ dốc dọc i" }
        };
        private readonly TextBox _z0 = Box(), _z1 = Box(), _grade = Box(), _width = Box(), _period = Box();
        private readonly CheckBox _reverse = new() { Content = "Đảo đầu / cuối tuyến", Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _info = new() { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// The item order must follow the BenchPlanKind values. Refresh treats Cut and Fill as the
        /// one-sided choices.
        /// </summary>
        private readonly ComboBox _kind = new()
        {
            ItemsSource = new[] { "Đào + đắp (theo địa hình)", "Chỉ đào", "Chỉ đắp" }
        };
        private readonly TextBox _cutH = Box(), _cutA = Box(), _cutB = Box();
        private readonly TextBox _fillH = Box(), _fillA = Box(), _fillB = Box();
        private readonly CheckBox _taluy = new() { Content = "Vẽ ký hiệu taluy", Margin = new Thickness(0, 4, 0, 0) };
        private readonly CheckBox _labels = new()
        {
            Content = "Ghi nhãn cos đầu / cuối và độ dốc, cao chữ",
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Text height box; it is not built by Box() because it sits beside the labels check box.
        /// </summary>
        private readonly TextBox _textH = new() { Width = 60, Margin = new Thickness(8, 0, 0, 0) };

        /// <summary>
        /// others is the number of benches already in the chosen period; it only changes the result
        /// hint text.
        /// </summary>
        private BenchPlanDialog(BenchPlanOptions o, TaluyOptions taluy, IReadOnlyList<string> surfaces, double length,
            bool hasOwnCos, double ownZ0, double ownZ1, int others)
        {
            _o = o;
            _taluyOpt = taluy;
            _length = length;
            _hasOwn = hasOwnCos;
            _ownZ0 = ownZ0;
            _ownZ1 = ownZ1;
            DialogKit.ApplyTheme(this, "Thiết kế tầng", 620);

            var stack = new StackPanel { Margin = new Thickness(14) };
            stack.Children.Add(DialogKit.Hint(
                "Đường đã chọn là mép (hoặc tim) mặt tầng. ZALDELIA dựng mặt tầng rộng B theo cos dọc tuyến; " +
                "chỗ núi cao hơn thì đào — sườn taluy đi LÊN tới địa hình (biên trên), chỗ trũng thì đắp — " +
                "sườn đi XUỐNG tới địa hình (biên dưới)."));

            stack.Children.Add(DialogKit.Section("Mặt tầng"));
            _terrain.ItemsSource = surfaces;
            stack.Children.Add(DialogKit.Form(210,
                ("Bề mặt địa hình đầu kỳ", _terrain),
                ("Đường đã chọn là", _role),
                ("Bề rộng mặt tầng B (m)", _width),
                ("Cos mặt tầng", _mode),
                ("Cos đầu tuyến (m)", _z0),
                ("Cos cuối tuyến (m)", _z1),
                ("Độ dốc dọc i (‰, + = đi lên)", _grade)));
            stack.Children.Add(_reverse);
            stack.Children.Add(_info);

            stack.Children.Add(DialogKit.Section("Đào / đắp"));
            stack.Children.Add(DialogKit.Form(210, ("Kiểu", _kind)));
            stack.Children.Add(SlopeGrid());
            stack.Children.Add(DialogKit.Hint(
                "H, α, đai theo thiết kế / hộ chiếu được duyệt — ZALDELIA không tự đặt. Đai = 0: một mặt taluy liền tới địa hình."));

            stack.Children.Add(DialogKit.Section("Kết quả"));
            stack.Children.Add(DialogKit.Form(210, ("Kỳ (layer KH-…-<kỳ>)", _period)));
            stack.Children.Add(DialogKit.Hint(
                "Bề mặt kế hoạch \"KH tầng <kỳ>\"; mép / chân KH-MEP_TANG / KH-CHAN_TANG, taluy KH-TALUY, " +
                "biên trên KH-BIEN_KHAI_THAC, biên dưới KH-BIEN_DAP-<kỳ>. " +
                (others > 0 ? $"Kỳ này đã có {others} tầng khác — dựng lại chung cả kỳ." :
                    "Chạy lại trên cùng đường thì thay bộ cũ; một kỳ thiết kế được nhiều tầng.")));

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_taluy);
            var tb = new Button
            {
                Content = "Thiết lập taluy…",
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(12, 2, 0, 0)
            };
            // A null result from the taluy dialog keeps the previous taluy settings.
            tb.Click += (_, _) =>
            {
                var t = TaluyDialog.Show(_taluyOpt);
                if (t != null) { _taluyOpt = t; }
            };
            row.Children.Add(tb);
            stack.Children.Add(row);
            var lab = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            lab.Children.Add(_labels);
            lab.Children.Add(_textH);
            stack.Children.Add(lab);

            // The footer supplies a panel for the buttons and the status TextBlock that Ok writes
            // every rejection message into. Ok is passed as the primary button's action.
            var (foot, extra, status) = SurveyDialogKit.Foot(this, "lt.thietke");
            _status = status;
            extra.Children.Add(SurveyDialogKit.Primary("Dựng tầng", Ok));
            extra.Children.Add(new Button
            {
                Content = "Hủy",
                IsCancel = true,
                Padding = new Thickness(16, 6, 16, 6)
            });
            stack.Children.Add(foot);
            Content = stack;

            // nạp theo tùy chọn hiện có
            _terrain.SelectedItem = surfaces.Contains(o.Terrain) ? o.Terrain : surfaces.FirstOrDefault();
            _role.SelectedIndex = (int)o.Role;
            // A stored Own mode on a line without its own elevations is shown as Fixed instead.
            _mode.SelectedIndex = (int)(o.CosMode == BenchCosMode.Own && !hasOwnCos
                ? BenchCosMode.Fixed : o.CosMode);
            // Elevations and width show up to three decimals and the slope values up to two; for
            // example 105.2 appears as "105.2".
            _z0.Text = o.StartZ.ToString("0.###", Inv);
            _z1.Text = o.EndZ.ToString("0.###", Inv);
            _grade.Text = o.Grade.ToString("0.##", Inv);
            _width.Text = o.Width.ToString("0.###", Inv);
            _reverse.IsChecked = o.Reverse;
            _kind.SelectedIndex = (int)o.Kind;
            _cutH.Text = o.CutHeight.ToString("0.##", Inv);
            _cutA.Text = o.CutAngle.ToString("0.##", Inv);
            _cutB.Text = o.CutBerm.ToString("0.##", Inv);
            _fillH.Text = o.FillHeight.ToString("0.##", Inv);
            _fillA.Text = o.FillAngle.ToString("0.##", Inv);
            _fillB.Text = o.FillBerm.ToString("0.##", Inv);
            _period.Text = o.Period;
            _taluy.IsChecked = o.Taluy;
            _labels.IsChecked = o.Labels;
            _textH.Text = o.TextHeight.ToString("0.##", Inv);

            // Handlers are attached only after the initial values are loaded, so loading does not
            // fire Refresh part-way; Refresh then runs once explicitly.
            _mode.SelectionChanged += (_, _) => Refresh();
            _kind.SelectionChanged += (_, _) => Refresh();
            _reverse.Checked += (_, _) => Refresh();
            _reverse.Unchecked += (_, _) => Refresh();
            foreach (var c in new[] { _z0, _z1, _grade })
            {
                c.TextChanged += (_, _) => Refresh();
            }
            Refresh();
        }

        /// <summary>Bảng đào/đắp: hai cột giá trị, hàng tiêu đề ở trên.</summary>
        private Grid SlopeGrid()
        {
            // The first column width matches the 210 passed to DialogKit.Form, so the grid lines
            // up with the forms above it.
            var g = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            // The header row has an empty first-column label. The cut column always comes before
            // the fill column.
            var rows = new (string, UIElement, UIElement)[]
            {
                ("", DialogKit.Label("Phía đào (lên)"), DialogKit.Label("Phía đắp (xuống)")),
                ("Chiều cao tầng H (m)", _cutH, _fillH),
                ("Góc taluy α (độ)", _cutA, _fillA),
                ("Đai bảo vệ (m)", _cutB, _fillB),
            };
            for (var r = 0; r < rows.Length; r++)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lab = DialogKit.Label(rows[r].Item1);
                lab.VerticalAlignment = VerticalAlignment.Center;
                Place(g, lab, r, 0);
                Place(g, rows[r].Item2, r, 1);
                Place(g, rows[r].Item3, r, 2);
            }
            return g;

            // Only FrameworkElements get the spacing margin. Every element is placed by grid row
            // and column.
            static void Place(Grid gr, UIElement e, int row, int col)
            {
                if (e is FrameworkElement f)
                {
                    f.Margin = new Thickness(0, 2, 8, 2);
                }
                Grid.SetRow(e, row);
                Grid.SetColumn(e, col);
                gr.Children.Add(e);
            }
        }

        /// <summary>
        /// Math.Max maps "no selection" (-1) to the first enum value instead of an undefined one.
        /// </summary>
        private BenchCosMode Mode => (BenchCosMode)Math.Max(0, _mode.SelectedIndex);
        private BenchPlanKind Kind => (BenchPlanKind)Math.Max(0, _kind.SelectedIndex);

        private void Refresh()
        {
            // Changing SelectedIndex here fires SelectionChanged, which re-enters Refresh with
            // Fixed. Mode reads the combo live, so the rest of this call also sees Fixed.
            if (Mode == BenchCosMode.Own && !_hasOwn) { _mode.SelectedIndex = (int)BenchCosMode.Fixed; }
            // The start elevation is used by every mode except Own, the end elevation only by
            // EndPoints, and the grade only by Grade.
            _z0.IsEnabled = Mode != BenchCosMode.Own;
            _z1.IsEnabled = Mode == BenchCosMode.EndPoints;
            _grade.IsEnabled = Mode == BenchCosMode.Grade;
            // Cut inputs are disabled only for fill-only work and fill inputs only for cut-only
            // work; combined work keeps all six enabled.
            foreach (var c in new[] { _cutH, _cutA, _cutB })
            {
                c.IsEnabled = Kind != BenchPlanKind.Fill;
            }
            foreach (var c in new[] { _fillH, _fillA, _fillB })
            {
                c.IsEnabled = Kind != BenchPlanKind.Cut;
            }

            // For example, a length of 120.46 gives "Tuyến dài 120.5 m".
            var prefix = FormattableString.Invariant($"Tuyến dài {_length:0.#} m");
            var rev = _reverse.IsChecked == true;
            // With own elevations of 10 and 12 and reverse ticked, the summary shows a start of 12
            // and an end of 10.
            if (Mode == BenchCosMode.Own)
            {
                var z0 = rev ? _ownZ1 : _ownZ0;
                var z1 = rev ? _ownZ0 : _ownZ1;
                _info.Text = prefix + FormattableString.Invariant($" — cos theo các đỉnh của đường: đầu {z0:0.##} → cuối {z1:0.##} m, dốc i = {TrenchDesign.GradeOf(z0, z1, _length):0.#} ‰.");
            }
            else if (Mode == BenchCosMode.Fixed && DialogKit.Num(_z0, out var cz))
            {
                _info.Text = prefix + FormattableString.Invariant($" · mặt tầng bằng, cos {cz:0.##} m");
            }
            else if (Mode == BenchCosMode.EndPoints && DialogKit.Num(_z0, out var a) && DialogKit.Num(_z1, out var b))
            {
                // The sign format shows a rise with "+", a drop with "-", and equal ends as "0";
                // for example a=100 and b=98.5 shows "-1.5".
                _info.Text = prefix + FormattableString.Invariant($" · chênh {b - a:+0.##;-0.##;0} m · dốc i = {TrenchDesign.GradeOf(a, b, _length):0.#} ‰");
            }
            else if (Mode == BenchCosMode.Grade && DialogKit.Num(_z0, out var a2) && DialogKit.Num(_grade, out var i))
            {
                _info.Text = prefix + FormattableString.Invariant($" · cos cuối = {TrenchDesign.EndZ(a2, i, _length):0.##} m");
            }
            else
            {
                // Reached when the needed boxes do not parse, so a half-typed number only drops
                // the detail from the summary.
                _info.Text = prefix;
            }

            // Both elevation boxes get the same tooltip, telling which vertex counts as the start.
            _z0.ToolTip = _z1.ToolTip = rev
                ? "Đã đảo: đầu tuyến là đỉnh CUỐI của đường."
                : "Đầu tuyến là đỉnh ĐẦU của đường (đỉnh vẽ đầu tiên).";
        }

        /// <summary>Xem trước (test).</summary>
        internal static Window Build(BenchPlanOptions o)
        {
            return new BenchPlanDialog(o, new TaluyOptions(), new[] { "Địa hình" }, 120, true, 10, 12, 0);
        }

        public static (BenchPlanOptions Options, TaluyOptions Taluy)? Show(
            BenchPlanOptions o, TaluyOptions taluy, IReadOnlyList<string> surfaces, double length,
            bool hasOwnCos, double ownZ0, double ownZ1, int others)
        {
            var dlg = new BenchPlanDialog(o, taluy, surfaces, length, hasOwnCos, ownZ0, ownZ1, others);
            // Returns null both on cancel and when the window closed without Ok completing.
            if (ACAD.ShowModalWindow(dlg) != true || !dlg._ok)
            {
                return null;
            }
            // The options element is the caller's original object, already updated by Ok.
            return (dlg._o, dlg._taluyOpt);
        }

        private void Ok()
        {
            // SelectedItem is null when the surface list is empty or nothing is selected.
            if (_terrain.SelectedItem is not string terrain)
            {
                _status.Text = "Chọn bề mặt địa hình đầu kỳ.";
                return;
            }
            // Start from the stored values, so elevations the current mode does not read keep
            // their previous values. In Own mode none of the three boxes is parsed.
            var z0 = _o.StartZ;
            var z1 = _o.EndZ;
            var grade = _o.Grade;
            if (Mode != BenchCosMode.Own)
            {
                if (!DialogKit.Num(_z0, out z0)) { _status.Text = "Cos đầu tuyến phải là số."; return; }
                if (Mode == BenchCosMode.EndPoints && !DialogKit.Num(_z1, out z1))
                {
                    _status.Text = "Cos cuối tuyến phải là số.";
                    return;
                }
                if (Mode == BenchCosMode.Grade && !DialogKit.Num(_grade, out grade))
                {
                    _status.Text = "Độ dốc phải là số (‰).";
                    return;
                }
                // A start elevation within 1e-9 of zero counts as missing. Only EndPoints accepts
                // it when the end elevation is nonzero: for example, EndPoints with 0 and 5
                // passes, while Fixed with 0 fails.
                if (Math.Abs(z0) < 1e-9 && (Mode != BenchCosMode.EndPoints || Math.Abs(z1) < 1e-9)) { _status.Text = "Nhập cos mặt tầng."; return; }
            }
            // Width and text height must parse even when labels are off.
            if (!DialogKit.Num(_width, out var width) || !DialogKit.Num(_textH, out var textH))
            {
                _status.Text = "B, cao chữ phải là số.";
                return;
            }
            // All six slope values must parse, even those disabled by the chosen kind.
            if (!DialogKit.Num(_cutH, out var ch) || !DialogKit.Num(_cutA, out var ca) || !DialogKit.Num(_cutB, out var cb)
                || !DialogKit.Num(_fillH, out var fh) || !DialogKit.Num(_fillA, out var fa) || !DialogKit.Num(_fillB, out var fb))
            {
                _status.Text = "H, α, đai phải là số.";
                return;
            }
            // Trimming and upper-casing come before the format check, so " 2026q4" is tested as
            // "2026Q4".
            var period = _period.Text.Trim().ToUpperInvariant();
            if (!LayerStandard.IsPeriod(period))
            {
                _status.Text = "Kỳ không hợp lệ (vd 2027, 2026Q4, 2027T03).";
                return;
            }
            // Results go into a new object first, so a rejection by Validate leaves the caller's
            // instance untouched.
            var o = new BenchPlanOptions
            {
                Terrain = terrain,
                Period = period,
                Role = (BenchLineRole)Math.Max(0, _role.SelectedIndex),
                CosMode = Mode,
                StartZ = z0,
                EndZ = z1,
                Grade = grade,
                Reverse = _reverse.IsChecked == true,
                Width = width,
                Kind = Kind,
                CutHeight = ch,
                CutAngle = ca,
                CutBerm = cb,
                FillHeight = fh,
                FillAngle = fa,
                FillBerm = fb,
                Taluy = _taluy.IsChecked == true,
                Labels = _labels.IsChecked == true,
                TextHeight = textH
            };
            // Validate returns a message to show, or null when the options are acceptable.
            var fault = o.Validate();
            if (fault != null)
            {
                _status.Text = fault;
                return;
            }

            // Copying every public writable property keeps the caller's reference while replacing
            // its contents.
            foreach (var p in typeof(BenchPlanOptions).GetProperties())
            {
                if (p.CanWrite) { p.SetValue(_o, p.GetValue(o)); }
            }
            // _ok is set before DialogResult because setting DialogResult closes the window, after
            // which Show reads _ok.
            _ok = true;
            DialogResult = true;
        }
    }
}
