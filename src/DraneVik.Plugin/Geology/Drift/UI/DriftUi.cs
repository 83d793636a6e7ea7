/*
 * Builds the WPF pieces the dialogs share: data grids bound to observable collections, tabs,
 * buttons and a two-panel layout, plus number formatting and parsing with the invariant culture.
 * Grid turns each column description into a checkbox column or a text column. Text bindings
 * convert with the invariant culture, so a value such as 1.5 shows and parses the same on every
 * machine. Fill replaces a collection's contents in place, so a grid already bound to it updates
 * without rebinding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Geology.Drift.UI;

/// <summary>Shared WPF bits for the Geotechnics dialogs.
/// <see cref="DriftUi"/> carries the grid/control/number helpers the Drift +
/// Mohr–Coulomb rows all need.</summary>
internal static class DriftUi
{
    /// <summary>Invariant culture every numeric cell + parse uses, so `.`/`,`
    /// mean the same on every machine.</summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Auto-sizing DataGrid over an ObservableCollection. A `Width`
    /// gives that column a fixed width; a column without one stars to fill.</summary>
    public static DataGrid Grid<T>(ObservableCollection<T> items, double height, params Col[] cols)
    {
        // With add and delete enabled, rows the user adds or removes change the bound collection
        // itself.
        var g = new DataGrid
        {
            ItemsSource = items,
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            CanUserDeleteRows = true,
            Height = height,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        foreach (var c in cols)
        {
            // A width of zero or less falls back to one star, so columns with widths 80, 0 and 0
            // give the first 80 pixels and split the rest equally between the other two.
            var width = c.Width > 0
                ? new DataGridLength(c.Width)
                : new DataGridLength(1, DataGridLengthUnitType.Star);
            // Checkbox columns bind a boolean, so they skip the culture and null settings below.
            if (c.Check)
            {
                g.Columns.Add(new DataGridCheckBoxColumn
                {
                    Header = c.Header,
                    Binding = new Binding(c.Prop),
                    Width = width
                });
                continue;
            }
            var b = new Binding(c.Prop) { ConverterCulture = Inv };
            // WPF also maps an emptied cell back to null on edit, so clearing a cell stores null
            // rather than failing to parse.
            if (c.Nullable) b.TargetNullValue = ""; // null double shows blank
            g.Columns.Add(new DataGridTextColumn
            {
                Header = c.Header,
                Binding = b,
                Width = width
            });
        }
        return g;
    }

    public static TabItem Tab(string header, UIElement content) =>
        new() { Header = header, Content = content };

    public static Button Btn(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        if (primary) DialogKit.Styled(b, "Zaldelia.Primary");
        // The handler ignores the sender and event arguments and just runs the supplied action.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Two panels side by side (e.g. the geometry grid then its
    /// quick-entry form) — both top-aligned with a gap, without the
    /// layout-split you'd get dropping two controls straight into a Grid.</summary>
    public static Grid Two(UIElement left, UIElement right)
    {
        // Three columns: left in column 0 by default, a fixed 16-pixel gap, then right in column
        // 2, each side taking half of the remaining width.
        var g = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition() }
        };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        System.Windows.Controls.Grid.SetColumn(right, 2);
        // Top alignment keeps the shorter panel from stretching to the taller one's height.
        if (left is FrameworkElement lf) lf.VerticalAlignment = VerticalAlignment.Top;
        if (right is FrameworkElement rf) rf.VerticalAlignment = VerticalAlignment.Top;
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }

    /// <summary>Double → invariant text with up to three decimals, trailing
    /// zeros trimmed by the formatter.</summary>
    public static string F(double v) => v.ToString("0.###", Inv);

    /// <summary>Read a TextBox as a double; false if blank/unparseable.</summary>
    public static bool N(TextBox t, out double v) => Numbers.TryParse(t.Text, out v);

    /// <summary>Read-only, wrapping, scrolling box for messages.</summary>
    public static TextBox Messages(double height) => new()
    {
        IsReadOnly = true, Height = height, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// <summary>Runs one button's work; a user error or a file error is shown in <paramref name="status"/> instead of thrown.</summary>
    public static void Run(TextBlock status, Action work)
    {
        try { work(); }
        catch (Exception ex) when (ex is UserException or System.IO.IOException or UnauthorizedAccessException) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Clears then re-adds every item, so an empty source leaves the collection empty.
    /// </summary>
    public static void Fill<T>(ObservableCollection<T> c, IEnumerable<T> src)
    {
        c.Clear();
        foreach (var s in src) c.Add(s);
    }
}
