/*
 * Builds a modal, read-only dialog from a section set and its trial result. The header shows the
 * cut and fill totals, the calculation method and any warnings, with a close button below. The
 * grid shows the rows from SectionVolumeTable.Common, or per-section areas when it returns none.
 * Show opens the dialog over an owner, and Build makes an unshown sample window from fixed data.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using Brushes = System.Windows.Media.Brushes;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Tính thử khối lượng đào / đắp — chỉ tính toán, không vẽ bàn giao thầu.</summary>
public sealed class SectionTrialWindow : Window
{
    SectionTrialWindow(SectionSet set, SectionTrial t)
    {
        // A null set or trial becomes an empty default, so the window still opens with zero totals
        // and an empty grid.
        set ??= new SectionSet();
        t ??= new SectionTrial([], [], 0, []);
        DialogKit.ApplyTheme(this, "Tính thử khối lượng — " + set.Name, 820);
        SizeToContent = SizeToContent.Manual;
        // Height is the smaller of 700 and the work area minus 60; for example, a 720 work area
        // gives 660.
        Height = Math.Min(700, SystemParameters.WorkArea.Height - 60);
        ResizeMode = ResizeMode.CanResize;

        var root = new DockPanel { Margin = new Thickness(14) };
        var head = new StackPanel();
        // Totals are summed over the volume rows, but the section count only includes sections
        // whose Cut is not null.
        double cut = t.Volumes.Sum(v => v.Cut), fill = t.Volumes.Sum(v => v.Fill),
               computed = t.Sections.Count(s => s.Cut is not null);
        head.Children.Add(DialogKit.Styled(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Text = $"Đào {SectionVolumeTable.D2(cut)} m³ · Đắp {SectionVolumeTable.D2(fill)} m³ — {computed} mặt cắt có diện tích " +
                   $"({set.Before} → {(set.After.Length > 0 ? set.After : "kế hoạch vẽ trên MC")})."
        }, "Zaldelia.Label"));
        head.Children.Add(DialogKit.Hint("Cách tính: " + SectionVolumeMethods.FormulaLine(
                SectionVolumeMethods.CalcMethod(set), SectionVolumeMethods.CalcEdgeBlocks(set))
            + (set.Only.Trim().Length > 0 ? " Chỉ tính tuyến: " + set.Only + "." : "")));
        if (t.Outside > 0)
            head.Children.Add(Warn($"{t.Outside} tuyến nằm ngoài các bề mặt đã chọn — không có mặt cắt."));
        var missed = t.Sections.Where(s => s.Cut is null).Select(s => s.Name).ToList();
        // The missed list holds every section with a null Cut, and the extra warning appears only
        // when that count exceeds Outside; for example, Outside 1 with 3 missed names lists all 3.
        if (missed.Count > t.Outside)
            head.Children.Add(Warn("Không tính được đào / đắp ở tuyến " + string.Join(", ", missed)
                                   + " (ngoài bề mặt trước hoặc sau)."));
        foreach (string w in t.Warnings) head.Children.Add(Warn("⚠ " + w));
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // IsCancel and IsDefault together let both Esc and Enter close the dialog.
        bar.Children.Add(new System.Windows.Controls.Button { Content = "Đóng", IsCancel = true, IsDefault = true, Padding = new Thickness(18, 6, 18, 6) });
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        (string[] header, System.Collections.Generic.List<string[]> rows) = SectionVolumeTable.Common(t.Volumes, set.Sheet.FillSwell);
        // When the volume table yields no rows, this falls back to one row per section, with "-"
        // where an area is null.
        if (rows.Count == 0)
        {
            header = ["Tên MC", "Lý trình (m)", "Diện tích đào (m²)", "Diện tích đắp (m²)"];
            rows = t.Sections.Select(s => new[]
            {
                s.Name, VolumeText.F(s.Station), s.Cut is double c1 ? VolumeText.F(c1) : "-", s.Fill is double c2 ? VolumeText.F(c2) : "-"
            }).ToList();
        }
        var grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 10, 0, 0),
        };
        for (int i = 0; i < header.Length; i++)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header[i], Binding = new System.Windows.Data.Binding($"[{i}]"),
                Width = i == 0 ? new DataGridLength(80) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        root.Children.Add(grid);
        Content = root;
    }

    static TextBlock Warn(string text)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        // A resource reference keeps the warning colour tied to the themed brush, including later
        // changes to that resource.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
        return tb;
    }

    public static void Show(Window owner, SectionSet set, SectionTrial t)
        => new SectionTrialWindow(set, t) { Owner = owner }.ShowDialog();

    /// <summary>
    /// Returns the sample window without an owner and without showing it.
    /// </summary>
    internal static Window Build()
    {
        var set = new SectionSet();
        var sections = new List<SectionTrialRow> { new("1", 0, 10, 1), new("2", 20, 20, 0) };
        var volumes = new List<SectionVolumeRow> { new("1", "2", 20, 10, 20, 1, 0, 300, 10, false) };
        return new SectionTrialWindow(set, new SectionTrial(sections, volumes, 0, []));
    }
}
