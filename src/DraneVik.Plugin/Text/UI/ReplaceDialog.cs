/*
 * A modal WPF window that collects find-and-replace options, runs the search through
 * ReplaceService.Find and lists the hits in a grid for ticking. It never edits the drawing itself:
 * Apply, Zoom and Select all close the window and record in Action what was asked. The code that
 * showed it then reads Action, ZoomId, Hits, Options() and UseSelection. Options are read from the
 * controls again on every search, so a changed checkbox has no effect until the next search.
 * Passing an earlier hit list restores the grid when the window loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.UI;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Text.Logic;

namespace DraneVik.Plugin.Features.Text.UI;

/// <summary>What the dialog was closed for.</summary>
public enum ReplaceDialogAction { None, Zoom, Select, Apply }

public sealed class ReplaceDialog : Window
{
    private readonly Database _db;
    /// <summary>
    /// Null means nothing was selected. In that case the selection radio is disabled and this is
    /// never passed to the search.
    /// </summary>
    private readonly IReadOnlyCollection<ObjectId>? _selection;
    private readonly TextBox _find, _replace;
    private readonly CheckBox _case, _word, _marks, _blocks;
    private readonly RadioButton _all, _sel;
    private readonly DataGrid _grid;
    private readonly TextBlock _summary;
    private readonly Button _apply;

    /// <summary>
    /// Stays None when the window is closed with Đóng, Escape or the title bar. Only Apply sets
    /// DialogResult to true.
    /// </summary>
    public ReplaceDialogAction Action { get; private set; }
    public ObjectId ZoomId { get; private set; }
    /// <summary>
    /// Holds the same list the grid is bound to, so ticks made in the grid land in these FindHit
    /// objects and reach the caller.
    /// </summary>
    public List<FindHit> Hits { get; private set; } = new();
    public bool UseSelection => _sel.IsChecked == true;

    public ReplaceDialog(Database db, IReadOnlyCollection<ObjectId>? selection,
        FindOptions o, bool startWithSelection, List<FindHit>? previous)
    {
        _db = db;
        _selection = selection;

        Title = "ZALDELIA CAD - Tìm & thay chữ";
        Width = 880; Height = 640;
        MinWidth = 700; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        FontSize = 12.5;
        FontFamily = new FontFamily("Segoe UI");
        // The theme supplies the Zaldelia.* keys. Every lookup below uses SetResourceReference,
        // which resolves dynamically from this dictionary.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative)
        });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        SetResourceReference(ForegroundProperty, "Zaldelia.Text");

        // ---- top: what to find / what to put there -------------------------
        var box = new StackPanel();
        var find = new Grid();
        find.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        find.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        find.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        find.RowDefinitions.Add(new RowDefinition());
        find.RowDefinitions.Add(new RowDefinition());
        _find = new TextBox { Text = o.Find, Margin = new Thickness(0, 2, 8, 4) };
        _replace = new TextBox { Text = o.Replace, Margin = new Thickness(0, 2, 8, 4) };
        AddCell(find, Styled(new TextBlock { Text = "Tìm", VerticalAlignment = VerticalAlignment.Center }, "Zaldelia.Label"), 0, 0);
        AddCell(find, _find, 0, 1);
        AddCell(find, Styled(new TextBlock { Text = "Thay bằng", VerticalAlignment = VerticalAlignment.Center }, "Zaldelia.Label"), 1, 0);
        AddCell(find, _replace, 1, 1);
        var go = new Button { Content = "Tìm", Padding = new Thickness(18, 4, 18, 4), VerticalAlignment = VerticalAlignment.Center };
        go.Click += (_, _) => Search();
        // Spanning both rows places the button in the Auto column beside both text boxes.
        Grid.SetRowSpan(go, 2);
        AddCell(find, go, 0, 2);
        box.Children.Add(find);

        // options
        var opts = new WrapPanel { Margin = new Thickness(80, 2, 0, 2) };
        _marks = Check("Không phân biệt dấu (\"nga ba\" thấy \"Ngã ba\")", o.IgnoreMarks);
        _case = Check("Phân biệt chữ hoa / thường", o.MatchCase);
        _word = Check("Khớp cả từ", o.WholeWord);
        _blocks = Check("Cả chữ trong block", o.IncludeBlocks);
        foreach (var c in new[] { _marks, _case, _word, _blocks })
        {
            c.Margin = new Thickness(0, 2, 18, 2);
            opts.Children.Add(c);
        }
        box.Children.Add(opts);

        var scope = new WrapPanel { Margin = new Thickness(80, 2, 0, 6) };
        // With no selection, "whole drawing" is always checked whatever startWithSelection says.
        // With a selection of 12 ids and startWithSelection true, the selection radio is checked
        // and labelled "(12)".
        _all = Radio("Cả bản vẽ", selection == null || !startWithSelection);
        _sel = Radio(selection == null ? "Đối tượng chọn (chưa chọn)" : $"Đối tượng chọn ({selection.Count})", selection != null && startWithSelection);
        _sel.IsEnabled = selection != null;
        var pick = new Button { Content = "Chọn đối tượng...", Padding = new Thickness(10, 3, 10, 3) };
        pick.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        // Closing with DialogResult false returns control to the caller, which sees Action =
        // Select.
        pick.Click += (_, _) => { Action = ReplaceDialogAction.Select; DialogResult = false; };
        scope.Children.Add(_all);
        scope.Children.Add(_sel);
        scope.Children.Add(pick);
        box.Children.Add(scope);

        // ---- results -------------------------------------------------------
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserAddRows = false
        };
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "THAY",
            Binding = new System.Windows.Data.Binding(nameof(FindHit.Apply)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 50
        });
        // Each tuple is header text, bound FindHit property and column width. These columns are
        // display-only.
        foreach (var (h, p, w) in new[] { ("LOẠI", nameof(FindHit.Kind), 120d), ("LAYER", nameof(FindHit.Layer), 120d), ("TRƯỚC", nameof(FindHit.Before), 250d), ("SAU", nameof(FindHit.After), 250d) })
            _grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(p), Width = w, IsReadOnly = true });
        _grid.MouseDoubleClick += (_, e) =>
        {
            // zoom only when the double-click landed on a row's content
            if (_grid.SelectedItem is not FindHit h || e.OriginalSource is FrameworkElement { DataContext: not FindHit }) return;
            // The caller zooms to this id after the window closes.
            ZoomId = h.Id;
            Action = ReplaceDialogAction.Zoom;
            DialogResult = false;
        };

        // Sits above the grid and reports prompts, search results and errors.
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Text = "Gõ chữ cần tìm rồi bấm Tìm (Enter)." };
        _summary.SetResourceReference(ForegroundProperty, "Zaldelia.Text");

        // ---- bottom --------------------------------------------------------
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        var close = new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(18, 6, 18, 6) };
        _apply = new Button { Content = "Thay các dòng đã tick", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 0, 8, 0), IsEnabled = false };
        _apply.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        _apply.Click += (_, _) => { Action = ReplaceDialogAction.Apply; DialogResult = true; };
        var all = new Button { Content = "Tick hết", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        all.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        all.Click += (_, _) => SetAll(true);
        var none = new Button { Content = "Bỏ tick hết", Padding = new Thickness(10, 4, 10, 4) };
        none.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        none.Click += (_, _) => SetAll(false);
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(_apply, Dock.Right);
        DockPanel.SetDock(all, Dock.Left);
        DockPanel.SetDock(none, Dock.Left);
        bottom.Children.Add(close);
        bottom.Children.Add(_apply);
        bottom.Children.Add(all);
        bottom.Children.Add(none);

        // Dock order matters here. The box goes to the top, the button bar to the bottom and the
        // summary just above the bar. The grid is added last, so it fills the remaining space.
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(box, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(_summary, Dock.Bottom);
        root.Children.Add(box);
        root.Children.Add(bottom);
        root.Children.Add(_summary);
        root.Children.Add(_grid);
        Content = root;

        // Enter in either box runs a search. Marking the key handled stops it from travelling any
        // further.
        _find.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { Search(); e.Handled = true; } };
        _replace.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { Search(); e.Handled = true; } };
        // Restores earlier results without a scanned count. If that list is empty, the summary
        // leaves out the "objects checked" part.
        Loaded += (_, _) =>
        {
            _find.Focus();
            _find.SelectAll();
            if (previous != null) Show(previous);
        };
        ZaldeliaPalette.ReturnFocusOnLeave(this);
    }

    /// <summary>The search options as currently set.</summary>
    public FindOptions Options() => new()
    {
        Find = _find.Text,
        Replace = _replace.Text,
        MatchCase = _case.IsChecked == true,
        WholeWord = _word.IsChecked == true,
        IgnoreMarks = _marks.IsChecked == true,
        IncludeBlocks = _blocks.IsChecked == true
    };

    private void Search()
    {
        // Empty find text runs no search, and the grid keeps whatever it showed before.
        if (_find.Text.Length == 0) { _summary.Text = "Gõ chữ cần tìm."; return; }
        try
        {
            // The stored selection is passed only while its radio is checked; otherwise null is
            // passed for the whole drawing. The number of objects scanned comes back through the
            // out parameter.
            var hits = ReplaceService.Find(_db,
                _sel.IsChecked == true ? _selection : null, Options(), out var scanned);
            Show(hits, scanned);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown in the summary. Hits and the grid keep the previous
            // results.
            Log.Error("Tìm chữ", ex);
            _summary.Text = "Không tìm được: " + ex.Message;
        }
    }

    /// <summary>
    /// Replaces both Hits and the grid source with the given list. The apply button is enabled only
    /// when there is at least one hit.
    /// </summary>
    private void Show(List<FindHit> hits, int? scanned = null)
    {
        Hits = hits;
        _grid.ItemsSource = hits;
        _apply.IsEnabled = hits.Count > 0;
        // Counts individual matches, not texts. For example, two texts with Count 3 and 1 give "4
        // chỗ trong 2 chữ".
        var n = hits.Sum(h => h.Count);
        _summary.Text = hits.Count == 0
            ? $"Không thấy \"{_find.Text}\"" + (scanned is { } s ? $" (đã xem {s:N0} đối tượng)" : "") + "."
            : $"Thấy {n:N0} chỗ trong {hits.Count:N0} chữ. Bỏ tick dòng không muốn thay; bấm đúp một dòng để phóng tới chữ đó trên bản vẽ.";
    }

    /// <summary>
    /// Sets the tick on every hit in the current list. Before any search this is the initially
    /// empty list, so nothing happens.
    /// </summary>
    private void SetAll(bool on)
    {
        foreach (var h in Hits) h.Apply = on;
        // Rebuilds the row views so the check boxes show values that were set in code rather than
        // clicked.
        _grid.Items.Refresh();
    }

    // ---- XAML-free widget helpers ----------------------------------------------
    private static void AddCell(Grid g, UIElement e, int row, int col)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    /// <summary>
    /// The shared GroupName "scope" makes the two scope radios mutually exclusive.
    /// </summary>
    private static RadioButton Radio(string text, bool on)
    {
        var r = new RadioButton
        {
            Content = text,
            GroupName = "scope",
            IsChecked = on,
            Margin = new Thickness(0, 3, 16, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        r.SetResourceReference(ForegroundProperty, "Zaldelia.Text");
        return r;
    }

    private static CheckBox Check(string text, bool on) => new()
    {
        Content = text,
        IsChecked = on
    };

    /// <summary>
    /// Returns the same element, so it can be styled inline where it is created.
    /// </summary>
    private static T Styled<T>(T e, string key) where T : FrameworkElement
    {
        e.SetResourceReference(StyleProperty, key);
        return e;
    }
}
