/*
 * Lets the user compute a new point from known catalog or typed points by one of three methods:
 * angle intersection, distance intersection, or resection from three direction readings. The
 * static Show opens the window modally, and each tab collects inputs through KnownPointRow panels
 * and text boxes. Compute reads the selected tab, hands the parsed values to SurveyMath, and
 * stores the point in _p, a text summary in _how and a readout in _result. Accept reuses that
 * result, or computes it first if none exists, then builds the ControlPoint that Show returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Làm việc giao hội: tạo điểm mới từ cặp góc, cặp cạnh hoặc giao hội nghịch.</summary>
public sealed class IntersectionDialog : Window
{
    /// <summary>
    /// Row prefixes follow the tabs: a for angle intersection, d for distance intersection, r for
    /// resection; each tab reads only its own rows.
    /// </summary>
    private readonly KnownPointRow _aA;
    private readonly KnownPointRow _aB;
    private readonly KnownPointRow _dA;
    private readonly KnownPointRow _dB;
    private readonly KnownPointRow _rA;
    private readonly KnownPointRow _rB;
    private readonly KnownPointRow _rC;
    private readonly TabControl _tabs = new();
    private readonly TextBox _alpha = new(), _beta = new(), _da = new(), _db = new();
    private readonly TextBox _dirA = new(), _dirB = new(), _dirC = new();
    private readonly ComboBox _sideA = new(), _sideD = new();
    private readonly TextBox _name = new() { Width = 120 };
    private readonly ComboBox _kind = new() { Width = 130, Margin = new Thickness(6, 0, 0, 0) };
    private readonly TextBlock _result = DialogKit.Styled(new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
        FontWeight = FontWeights.SemiBold,
    }, "Zaldelia.Label");
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Last successfully computed point; null until Compute succeeds and reset at the start of
    /// every Compute, so a failed attempt leaves nothing for Accept to store.
    /// </summary>
    private NE? _p;
    private ControlPoint? _accepted;
    /// <summary>
    /// Text describing how the point was obtained, written by Compute and saved as the new point's
    /// Note.
    /// </summary>
    private string _how = "";

    private IntersectionDialog(IReadOnlyList<ControlPoint> catalog)
    {
        DialogKit.ApplyTheme(this, "Giao hội", 640);
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
        // All seven rows are built from the same catalog, so any known point can be picked on any
        // tab.
        _aA = new KnownPointRow(catalog);
        _aB = new KnownPointRow(catalog);
        _dA = new KnownPointRow(catalog);
        _dB = new KnownPointRow(catalog);
        _rA = new KnownPointRow(catalog);
        _rB = new KnownPointRow(catalog);
        _rC = new KnownPointRow(catalog);
        // Both side selectors start at index 0, which Compute maps to Side.Right; index 1 maps to
        // Side.Left.
        foreach (var s in new[] { _sideA, _sideD })
        {
            s.ItemsSource = new[] { "Bên phải hướng A → B", "Bên trái hướng A → B" };
            s.SelectedIndex = 0;
        }

        _kind.ItemsSource = PointKinds.All;
        // Accept falls back to this same kind when the selection is not a string.
        _kind.SelectedItem = "Đường chuyền";

        // Tab order matters: Compute's switch treats index 0 as angles, 1 as distances and
        // anything else as resection.
        _tabs.Items.Add(new TabItem
        {
            Header = "Giao hội góc",
            Content = Page(
                DialogKit.Form(150, ("Điểm gốc A", _aA.Panel), ("Điểm gốc B", _aB.Panel),
                    ("Góc α tại A (BAP)", _alpha), ("Góc β tại B (ABP)", _beta),
                    ("Điểm P nằm", _sideA)),
                DialogKit.Hint("Đặt máy tại A đo góc giữa hướng B và P; đặt máy tại B đo góc giữa hướng A và P. " +
                               "Góc ghi 45.30.15 hoặc 45°30'15\".")),
        });
        _tabs.Items.Add(new TabItem
        {
            Header = "Giao hội cạnh",
            Content = Page(
                DialogKit.Form(150, ("Điểm gốc A", _dA.Panel), ("Điểm gốc B", _dB.Panel),
                    ("Cạnh AP (m)", _da), ("Cạnh BP (m)", _db), ("Điểm P nằm", _sideD)),
                DialogKit.Hint("Cạnh bằng (đã quy về mặt chiếu). Hai vòng tròn cắt nhau ở 2 điểm — chọn bên của P " +
                               "so với hướng A → B.")),
        });
        _tabs.Items.Add(new TabItem
        {
            Header = "Giao hội nghịch",
            Content = Page(
                DialogKit.Form(150, ("Điểm gốc A", _rA.Panel), ("Điểm gốc B", _rB.Panel), ("Điểm gốc C", _rC.Panel),
                    ("Số đọc hướng tới A", _dirA), ("Số đọc hướng tới B", _dirB), ("Số đọc hướng tới C", _dirC)),
                DialogKit.Hint("Đặt máy tại điểm cần tìm P, đọc số bàn độ ngang tới 3 điểm gốc (một vòng đo). " +
                               "Nếu P gần vòng tròn đi qua A, B, C (vòng tròn nguy hiểm) kết quả sẽ không tin cậy — " +
                               "chọn điểm gốc khác.")),
        });
        // IsDefault lets Enter run Compute; IsCancel on the close button lets Esc dismiss the
        // window without setting _accepted.
        var calc = new Button { Content = "Tính", Padding = new Thickness(18, 6, 18, 6), IsDefault = true };
        calc.Click += (_, _) => Compute();
        var accept = DialogKit.Styled(new Button
        {
            Content = "Thêm vào danh mục + vẽ",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(8, 0, 8, 0),
        }, "Zaldelia.Primary");
        accept.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(18, 6, 18, 6) };
        var naming = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        naming.Children.Add(DialogKit.Label("Tên điểm mới  "));
        naming.Children.Add(_name);
        naming.Children.Add(_kind);
        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Right-docked children stack from the right in the order they are added, so cancel ends
        // up rightmost, then accept, then calc, and _error, added last and undocked, fills the
        // remaining width on the left.
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(accept, Dock.Right);
        DockPanel.SetDock(calc, Dock.Right);
        actions.Children.Add(cancel);
        actions.Children.Add(accept);
        actions.Children.Add(calc);
        actions.Children.Add(_error);
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(_tabs);
        stack.Children.Add(_result);
        stack.Children.Add(naming);
        stack.Children.Add(actions);
        Content = stack;
    }

    private static StackPanel Page(params UIElement[] items)
    {
        var p = new StackPanel { Margin = new Thickness(8) };
        foreach (var i in items)
        {
            p.Children.Add(i);
        }

        return p;
    }

    /// <summary>
    /// Returns null unless Accept ran, because _accepted is assigned nowhere else.
    /// </summary>
    public static ControlPoint? Show(IReadOnlyList<ControlPoint> catalog)
    {
        var dlg = new IntersectionDialog(catalog);
        AcadApp.ShowModalWindow(dlg);
        return dlg._accepted;
    }

    /// <summary>
    /// Only ArgumentException is caught, which is the type Known, AngleOf and the distance check
    /// throw; the message goes to _error and the result text is cleared.
    /// </summary>
    private void Compute()
    {
        _error.Text = "";
        _p = null;
        try
        {
            switch (_tabs.SelectedIndex)
            {
                case 0:
                    var a = Known(_aA, out var na);
                    var b = Known(_aB, out var nb);
                    // Angles are parsed into degrees and validated before SurveyMath is called, so
                    // a bad entry stops the computation with a message naming the field.
                    double alpha = AngleOf(_alpha, "α"), beta = AngleOf(_beta, "β");
                    _p = SurveyMath.IntersectAngles(a, b, alpha, beta,
                        _sideA.SelectedIndex == 1 ? Side.Left : Side.Right);
                    _how = $"Giao hội góc từ {na}, {nb}: α = {Angle.ToDms(alpha)}, β = {Angle.ToDms(beta)}";
                    // The angle at P is γ = 180 − α − β; for example α = 20 and β = 140 give γ =
                    // 20, below 30, so the weak-geometry note is appended, while α = β = 60 gives
                    // γ = 60 and no note.
                    _result.Text = Describe(_p.Value) +
                                   $"\nGóc tại P: γ = {Angle.ToDms(180 - alpha - beta)}" +
                                   (180 - alpha - beta < 30 || 180 - alpha - beta > 150 ? " — góc giao hội xấu (nên 30°–150°)" : "");
                    break;
                case 1:
                    var c = Known(_dA, out var nc);
                    var dn = Known(_dB, out var nd);
                    // Both distances must parse; if either fails, nothing is computed and the
                    // message asks for AP and BP.
                    if (!DialogKit.Num(_da, out double da) || !DialogKit.Num(_db, out double db))
                    {
                        throw new ArgumentException("Nhập cạnh AP và BP (m).");
                    }

                    _p = SurveyMath.IntersectDistances(c, dn, da, db, _sideD.SelectedIndex == 1 ? Side.Left : Side.Right);
                    _how = $"Giao hội cạnh từ {nc}, {nd}: {DialogKit.F(da, 3)} m, {DialogKit.F(db, 3)} m";
                    _result.Text = Describe(_p.Value);
                    break;
                default:
                    var ra = Known(_rA, out var n1);
                    var rb = Known(_rB, out var n2);
                    var rc = Known(_rC, out var n3);
                    double ha = AngleOf(_dirA, "hướng A"), hb = AngleOf(_dirB, "hướng B"), hc = AngleOf(_dirC, "hướng C");
                    // A stability below 0.1 switches the readout to a warning with three decimals;
                    // for example 0.05 triggers the warning, while 0.25 is shown as a plain figure
                    // with two decimals.
                    var (pn, stability) = SurveyMath.Resection(ra, rb, rc, ha, hb, hc);
                    _p = pn;
                    _how = $"Giao hội nghịch tới {n1}, {n2}, {n3}";
                    _result.Text = Describe(pn) +
                                   (stability < 0.1
                                       ? $"\nCẢNH BÁO: điểm gần vòng tròn nguy hiểm (độ ổn định {stability:0.000}) — kết quả không tin cậy."
                                       : $"\nĐộ ổn định hình: {stability:0.00} (tốt khi > 0,1)");
                    break;
            }
        }
        catch (ArgumentException ex)
        {
            _result.Text = "";
            _error.Text = ex.Message;
        }
    }

    /// <summary>
    /// X is printed from N and Y from E, so X is the northing in this readout.
    /// </summary>
    private static string Describe(NE p) => $"Điểm P:  X = {DialogKit.F(p.N, 3)}   Y = {DialogKit.F(p.E, 3)}";

    /// <summary>
    /// TryGet fills label even when it fails, so the error message can name the row that is
    /// incomplete.
    /// </summary>
    private static NE Known(KnownPointRow r, out string label)
    {
        if (!r.TryGet(out var ne, out label))
        {
            throw new ArgumentException($"Điểm gốc {label}: nhập X, Y (hoặc chọn tên từ danh mục).");
        }

        return ne;
    }

    /// <summary>
    /// The what argument only names the field in the error message.
    /// </summary>
    private static double AngleOf(TextBox t, string what)
    {
        if (!Angle.TryParse(t.Text, out double d))
        {
            throw new ArgumentException($"Không đọc được {what} (vd 45.30.15).");
        }

        return d;
    }

    /// <summary>
    /// If a result already exists it is reused together with _how as they are, and Compute runs
    /// only when no point is stored.
    /// </summary>
    private void Accept()
    {
        if (_p is null)
        {
            Compute();
        }

        // Reached with no point only when the implicit Compute failed, and its error message is
        // already on screen.
        if (_p is not { } pt)
        {
            return;
        }

        // The name is trimmed, so a name of only spaces is rejected the same way as an empty one.
        string name = _name.Text.Trim();
        if (name.Length == 0)
        {
            _error.Text = "Nhập tên điểm mới.";
            return;
        }

        _accepted = new ControlPoint
        {
            Name = name,
            N = pt.N,
            E = pt.E,
            Kind = _kind.SelectedItem as string ?? "Đường chuyền",
            Note = _how,
        };
        // Setting DialogResult ends the modal session, and Show then returns the point built
        // above.
        DialogResult = true;
    }
}
