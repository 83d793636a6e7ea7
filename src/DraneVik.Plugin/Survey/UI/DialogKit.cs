/*
 * Builds the common look and layout of the survey dialogs. It gives a window setup that merges the
 * theme dictionary, styled text helpers, a two-column grid of labels and controls, and a
 * point-entry row that can fill its coordinates from a control-point catalog. Styles and the
 * window background are attached as resource references, so they resolve once the theme dictionary
 * can be reached from the element. Numbers are parsed through CoordSystemDialog.Num and printed
 * with a fixed number of decimals in invariant culture.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI
{
    /// <summary>Hỗ trợ chung cho các hộp thoại: theme (Zaldelia.*), dựng form nhãn-ô,
    /// parse số, và dòng toạ độ có chọn điểm gốc từ danh mục.</summary>
    internal static class DialogKit
    {
        public static void ApplyTheme(Window w, string title, double width)
        {
            w.Title = "ZALDELIA CAD - " + title;
            w.Width = width;
            w.SizeToContent = SizeToContent.Height;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.ShowInTaskbar = false;
            w.ResizeMode = ResizeMode.NoResize;
            w.FontSize = 12.5;
            w.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            w.Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new System.Uri("/DraneVik.Plugin;component/UI/Theme.xaml", System.UriKind.Relative) });
            // This is a resource reference, not a one-time lookup, so the brush comes from the
            // dictionary merged just above.
            w.SetResourceReference(Window.BackgroundProperty, "Zaldelia.Bg");
        }

        public static TextBlock Section(string text) => Styled(new TextBlock { Text = text }, "Zaldelia.Section");
        public static TextBlock Label(string text, string tip = null) => Styled(new TextBlock { Text = text, ToolTip = tip }, "Zaldelia.Label");
        public static TextBlock Hint(string text) => Styled(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, "Zaldelia.Hint");

        /// <summary>
        /// Returns the same element so calls can be nested inline, as Section, Label and Hint do.
        /// </summary>
        public static T Styled<T>(this T e, string key) where T : FrameworkElement
        { e.SetResourceReference(FrameworkElement.StyleProperty, key); return e; }

        /// <summary>Form 2 cột: nhãn cố định | ô. Trả Grid; từng hàng cao bằng ô.</summary>
        public static Grid Form(double labelWidth, params (string Label, UIElement Box)[] rows)
        {
            // Row i of the grid holds rows[i]: the label stays in column 0 by default and the
            // control goes to column 1. A control that already has a parent cannot be added here,
            // because a WPF element can have only one logical parent.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < rows.Length; i++)
            {
                g.RowDefinitions.Add(new RowDefinition());
                // Labels wrap, so long text grows the row instead of running into the control
                // column.
                var l = Label(rows[i].Label); l.TextWrapping = TextWrapping.Wrap;
                Grid.SetRow(l, i); g.Children.Add(l);
                Grid.SetRow(rows[i].Box, i); Grid.SetColumn(rows[i].Box, 1);
                g.Children.Add(rows[i].Box);
            }
            return g;
        }

        public static bool Num(TextBox t, out double v) => CoordSystemDialog.Num(t.Text, out v);
        /// <summary>
        /// Always prints exactly dec decimals, e.g. F(1234.5) → "1234.500". This differs from
        /// CoordSystemDialog's format, which drops trailing zeros.
        /// </summary>
        public static string F(this double v, int dec = 3) => v.ToString("0." + new string('0', dec), CultureInfo.InvariantCulture);
    }

    /// <summary>Dòng nhập 1 điểm: ComboBox tên điểm (gõ được, chọn = tự điền toạ độ
    /// từ danh mục điểm khống chế) + 2 ô Bắc/Đông.</summary>
    internal sealed class KnownPointRow
    {
        public StackPanel Panel { get; }
        public ComboBox Name { get; } = new ComboBox { IsEditable = true, Width = 110 };
        public TextBox N { get; } = new TextBox { Width = 120, Margin = new Thickness(6, 0, 0, 0) };
        public TextBox E { get; } = new TextBox { Width = 120, Margin = new Thickness(6, 0, 0, 0) };

        public KnownPointRow(System.Collections.Generic.IReadOnlyList<ControlPoint> catalog)
        {
            Name.ItemsSource = catalog.Select(p => p.Name).ToList();
            // Picking a name from the list fills the coordinates at once; a typed name is looked
            // up only when the box loses focus.
            Name.SelectionChanged += (_, _) => Fill(catalog, Name.SelectedItem as string);
            Name.LostFocus += (_, _) => Fill(catalog, Name.Text);
            N.ToolTip = "X (Bắc)";
            E.ToolTip = "Y (Đông)";
            Panel = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            Panel.Children.Add(Name);
            Panel.Children.Add(N);
            Panel.Children.Add(E);
        }

        private void Fill(System.Collections.Generic.IReadOnlyList<ControlPoint> catalog, string name)
        {
            // The match ignores case and surrounding spaces, and the first catalog entry with that
            // name wins.
            var hit = catalog.FirstOrDefault(c =>
                string.Equals(c.Name, name?.Trim(), System.StringComparison.OrdinalIgnoreCase));
            // An unknown name leaves N and E as they are, so hand-typed coordinates are kept.
            if (hit == null) return;
            N.Text = DialogKit.F(hit.N);
            E.Text = DialogKit.F(hit.E);
        }

        public bool TryGet(out NE p, out string label)
        {
            // The label is set even when parsing fails, and a blank name becomes "?".
            label = Name.Text.Trim().Length > 0 ? Name.Text.Trim() : "?";
            p = default;
            // Fails if either coordinate does not parse, leaving p at its default value.
            if (!DialogKit.Num(N, out var n) || !DialogKit.Num(E, out var e)) return false;
            p = new NE(n, e);
            return true;
        }
    }
}
