/*
 * Shows one modeless AutoCAD help window that lists guide topics by tab, filters and ranks them
 * from a search box, and renders the chosen topic as headings, numbered steps, callouts and
 * command rows whose buttons send commands to the drawing. The static _open field holds the single
 * live instance; Open, OpenTab and OpenLearn create or reuse it and then drive tab and list
 * selection. A tab change moves the one shared content grid into the selected tab and refills the
 * list. A list selection renders a topic through ShowTopic, and typing refills the list and
 * highlights matching command blocks. The learning tab is built only while its command is
 * unlocked, and its lessons are loaded through EnsureLearn on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Core;
using Polyfills;

namespace DraneVik.Plugin.UI;

/// <summary>Cửa sổ hỏi đáp ngay trên AutoCAD: một thẻ cho mỗi hạng mục,
/// ô tìm quét mọi thẻ, nút bấm chạy lệnh và highlight lệnh khớp từ khóa.</summary>
public sealed class GuideWindow : Window
{
    /// <summary>
    /// The one live window; the Closed handler resets it to null so the next Open builds a fresh
    /// instance.
    /// </summary>
    private static GuideWindow? _open;
    private readonly ListBox _list = new();
    private readonly StackPanel _content = new();
    private readonly TextBox _search = new();
    private readonly ScrollViewer _scroll;
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Kept as a field so Res and ActionButton can look keys up directly; brush entries are cast to
    /// Brush on every lookup.
    /// </summary>
    private readonly ResourceDictionary _theme;

    private GuideWindow()
    {
        // The theme must be merged before any Res call below, starting with Background, reads from
        // it.
        _theme = new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) };
        Resources.MergedDictionaries.Add(_theme);
        Title = "ZALDELIA CAD - Hướng dẫn sử dụng";
        Width = 1320;
        Height = 680;
        MinWidth = 700;
        MinHeight = 480;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = Res("Zaldelia.Bg");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        _search.Margin = new Thickness(0, 0, 0, 8);
        _search.ToolTip = "Gõ để tìm trên mọi thẻ";
        // Every keystroke rebuilds the filtered, ranked list.
        _search.TextChanged += (_, _) => FillList();
        _list.Background = Brushes.Transparent;
        _list.BorderThickness = new Thickness(0);
        // A null selection, for example after the list empties, makes ShowTopic clear the detail
        // pane.
        _list.SelectionChanged += (_, _) => ShowTopic(_list.SelectedItem as GuideTopic);
        _list.ItemTemplate = TopicTemplate();
        _list.ItemContainerStyle = TopicItemStyle();
        // Danh sách chỉ cuộn dọc: tên dài phải xuống dòng trong khung thay vì tràn ngang.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

        var box = new DockPanel { Margin = new Thickness(14, 14, 8, 14) };
        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = "HƯỚNG DẪN", Foreground = Res("Zaldelia.Text"), FontSize = 16, FontWeight = FontWeights.SemiBold });
        head.Children.Add(new TextBlock { Text = "ZALDELIA CAD — bộ công cụ AutoCAD cho bản vẽ mỏ", Foreground = Res("Zaldelia.SubText"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        head.Children.Add(new TextBlock { Text = "© 2026 Trần Minh Khoa", Foreground = Res("Zaldelia.SubText"), FontSize = 11, Margin = new Thickness(0, 0, 0, 10) });
        head.Children.Add(_search);
        DockPanel.SetDock(head, Dock.Top);
        box.Children.Add(head);
        box.Children.Add(_list);

        _content.Margin = new Thickness(26, 20, 26, 26);
        _scroll = new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var detail = new Border
        {
            Background = Res("Zaldelia.Surface"),
            Child = _scroll,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 14, 14, 14),
        };
        var grid = new Grid();
        // The topic list gets a fixed 270-unit column and the detail pane takes the remaining
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(detail, 1);
        grid.Children.Add(box);
        grid.Children.Add(detail);

        // Một thẻ cho mỗi domain; lưới nội dung dùng chung, gắn vào thẻ đang chọn.
        _tabs.Margin = new Thickness(14, 10, 14, 0);
        foreach (var d in Domains())
        {
            // Counts every registered topic of the domain for the tooltip, regardless of the
            // current search.
            int n = GuideRegistry.All.Count(t => t.Domain == d);
            string sub = d == LearnTab ? "Học bằng bản vẽ demo: danh sách bài theo hạng mục, làm thật từng bước" : $"{n} chủ đề";
            // Tag giữ tên gốc của domain.
            _tabs.Items.Add(new TabItem { Header = new TextBlock { Text = d == LearnTab ? LearnHeader : d, ToolTip = sub }, Tag = d });
        }
        _tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a bubbling routed event, so selection changes in the inner
            // ListBox also reach this handler; without this guard every topic click would refill
            // the list.
            if (e.Source != _tabs) return;
            // The shared grid can have only one parent, so it is detached from every tab before it
            // is attached to the selected one.
            foreach (TabItem item in _tabs.Items) item.Content = null;
            if (_tabs.SelectedItem is TabItem t) t.Content = grid;
            FillList();
        };
        Content = _tabs;

        // Initial tab: the tab whose domain matches the ribbon's current title, otherwise the
        // "Chung" tab, which Domains always adds, otherwise the first tab.
        string current = RibbonBuilder.CurrentTitle;
        _tabs.SelectedItem = _tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag! == current)
            ?? _tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag! == "Chung") ?? _tabs.Items[0];
        // Covers the case where setting SelectedItem raised no selection change, so the handler
        // never attached the grid.
        if (_tabs.SelectedItem is TabItem selected && selected.Content == null) selected.Content = grid;

        // Fills the list directly because the tab handler may not have run during construction.
        FillList();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Closed += (_, _) => _open = null;
        // Cửa sổ hẹp hơn mức cho phép (tối đa 1320, vừa vùng làm việc) → nới rộng và dịch sang trái để giữ giữa.
        ContentRendered += (_, _) =>
        {
            // Example: a 1600-wide work area gives wide = 1320; if the window rendered at 1000
            // wide, Left moves 160 to the left (clamped to the work area's left edge) and Width
            // becomes 1320. A 1200-wide work area gives wide = 1160.
            var area = ThemeGuard.WorkAreaOf(this);
            double wide = Math.Min(1320, area.Width - 40);
            if (ActualWidth >= wide - 1) return;
            Left = Math.Max(area.Left, Left - (wide - ActualWidth) / 2);
            Width = wide;
        };
        ZaldeliaPalette.ReturnFocusOnLeave(this);
    }

    /// <summary>Mở (hoặc tái dùng) cửa sổ ở đúng thẻ của hạng mục đang mở.</summary>
    public static void OpenTab(string domain)
    {
        Open();
        // Open guarantees _open is set; an unknown domain leaves the current tab selected.
        var item = _open!._tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag! == domain);
        if (item != null) _open._tabs.SelectedItem = item;
    }

    /// <summary>topic (nếu không rỗng) để chọn một chủ đề theo tiêu đề, ở thẻ tương ứng hoặc thẻ đang mở.</summary>
    public static void Open(string? topic = null)
    {
        if (_open == null)
        {
            _open = new GuideWindow();
            // Modeless: AutoCAD vẫn nhận lệnh trong lúc tra hướng dẫn.
            AcadApp.ShowModelessWindow(_open);
        }
        else _open.Activate();
        if (topic == null) return;
        // Searches every visible topic, not only the current tab, and takes the first title
        // containing the text case-insensitively, so registry order decides between several
        // matches.
        var found = Visible.FirstOrDefault(t => t.Title.Contains(topic, StringComparison.OrdinalIgnoreCase));
        if (found == null) return;
        // A filtered list might not contain the topic, so selecting it would do nothing; clearing
        // the text refills the list through TextChanged.
        if (_open._search.Text.Length > 0) _open._search.Text = "";
        // Switching to the topic's own tab makes the domain-filtered list contain it; if no tab
        // has that domain the current tab stays.
        _open._tabs.SelectedItem = _open._tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag! == found.Domain) ?? _open._tabs.SelectedItem;
        // Setting the selection raises SelectionChanged, which renders the topic.
        _open._list.SelectedItem = found;
    }

    public static void CloseIfOpen() => _open?.Close();

    /// <summary>Mở tab Học thực hành. group (để trống = đầu tiên) là tên nhóm thu gọn, ví dụ "HSE".
    /// Tự mở thẻ + chọn + hiện bài, bỏ từ khóa tìm kiếm đang có (nếu không có thể đang bị lọc lại).</summary>
    public static void OpenLearn(string? group = null)
    {
        // Đã mở khóa mà tab Học chưa có bài → nạp bài trước khi mở.
        if (!FeatureGate.CommandLocked("ZALDELIA_HOC"))
            if (!GuideRegistry.All.Any(t => t.Domain == LearnTab)) EnsureLearn?.Invoke();
        // Lessons are loaded before Open so a newly built window already counts them in its tabs
        // and list.
        Open();
        var w = _open!;
        var item = w._tabs.Items.Cast<TabItem>().FirstOrDefault(t => (string)t.Tag! == LearnTab);
        // The learning tab exists only if it was unlocked when the window was built, so otherwise
        // this returns after merely opening the window.
        if (item == null) return;
        if (w._search.Text.Length > 0) w._search.Text = "";
        w._tabs.SelectedItem = item;
        // Chọn chủ đề có tiêu đề chứa tên nhóm, không có thì chủ đề đầu tiên.
        var tabTopics = GuideRegistry.All.Where(t => t.Domain == LearnTab).ToList();
        var hit = string.IsNullOrWhiteSpace(group) ? null : tabTopics.FirstOrDefault(t => t.Title.Contains(group!.Trim(), StringComparison.OrdinalIgnoreCase));
        // With no group given or no title containing it, the first lesson is chosen; an empty tab
        // selects nothing and FillList shows the no-lessons message.
        hit ??= tabTopics.FirstOrDefault();
        if (hit != null) w._list.SelectedItem = hit;
    }

    /// <summary>Nạp bài học khi tab Học chưa có chủ đề; được đăng ký từ bên ngoài.</summary>
    public static Action? EnsureLearn { get; set; }
    /// <summary>
    /// Read afresh on every access, but the tabs come from Domains only in the constructor, so an
    /// already open window keeps the tab set it was built with.
    /// </summary>
    private static bool LearnOpen => !FeatureGate.CommandLocked("ZALDELIA_HOC");
    public const string LearnTab = "Học thực hành";
    private const string LearnHeader = "▶ Học thực hành";
    /// <summary>
    /// Locked learning topics are excluded from both search results and the domain list.
    /// </summary>
    private static IEnumerable<GuideTopic> Visible => GuideRegistry.All.Where(t => LearnOpen || t.Domain != LearnTab);
    /// <summary>
    /// Tab order: the learning tab (when unlocked), then "Chung", then the ribbon's domains, then
    /// any other domain that visible topics use; each Contains check skips names already added.
    /// </summary>
    private static List<string> Domains()
    {
        List<string> ds = new();
        if (LearnOpen) ds.Add(LearnTab);
        ds.Add("Chung");
        ds.AddRange(RibbonBuilder.DomainTitles.Where(d => !ds.Contains(d)));
        ds.AddRange(Visible.Select(t => t.Domain).Distinct().Where(d => !ds.Contains(d)));
        return ds;
    }
    /// <summary>
    /// Falls back to "Chung" when no tab is selected yet.
    /// </summary>
    private string SelectedDomain => (_tabs.SelectedItem as TabItem)?.Tag as string ?? "Chung";
    private Brush Res(string key) => (Brush)_theme[key];

    private void FillList()
    {
        // Emptiness is judged on the words GuideSearch.Words returns rather than on the raw text.
        string[] words = GuideSearch.Words(_search.Text);
        string q = string.Join(" ", words);
        string domain = SelectedDomain;
        // Khớp ở tiêu đề > ở lệnh > ở nội dung; không gõ gì thì chỉ lọc theo domain của thẻ.
        var items = Visible.Select(t => (topic: t, rank: q.Length == 0
                ? (t.Domain == domain ? 0 : -1)
                : GuideSearch.Matches(t.Title, words) ? 0
                : t.Blocks.Any(b => b.Command != null && BlockMatches(b, words)) ? 1
                : GuideSearch.Matches(t.Summary, words) || t.Blocks.Any(b => BlockMatches(b, words)) ? 2 : -1))
            .Where(x => x.rank >= 0).OrderBy(x => x.rank).Select(x => x.topic).ToList();
        var keep = _list.SelectedItem;
        _list.ItemsSource = items;
        // The previous topic stays selected while it is still listed; otherwise the top result is
        // selected.
        _list.SelectedItem = items.Contains(keep) ? keep : items.FirstOrDefault();
        // The query changed while the topic did not, so the topic is rendered again to update the
        // highlights.
        if (keep != null && _list.SelectedItem == keep) ShowTopic(keep as GuideTopic); // cùng chủ đề → event không chạy lại
        if (q.Length > 0 && items.Count == 0)
        {
            _content.Children.Clear();
            // Replaces the detail pane with a not-found message that echoes the trimmed search
            // text.
            _content.Children.Add(new TextBlock { Text = $"Không tìm thấy \"{_search.Text.Trim()}\" trong Hướng dẫn.", Foreground = Res("Zaldelia.SubText"), TextWrapping = TextWrapping.Wrap });
        }
        else if (q.Length == 0 && items.Count == 0 && domain == LearnTab)
        {
            // Tab Học chưa có bài → báo rõ thay vì để trắng.
            _content.Children.Clear();
            _content.Children.Add(new TextBlock { Text = "Chưa có bài học.", Foreground = Res("Zaldelia.SubText"), TextWrapping = TextWrapping.Wrap });
        }
    }

    /// <summary>
    /// The text searched depends on the block: a block without a command searches its text only; a
    /// Command block also searches the ribbon places of its button, so typing a panel name finds
    /// it; other blocks with a command search the command plus text.
    /// </summary>
    private static bool BlockMatches(GuideBlock b, string[] words) => GuideSearch.Matches(b.Command == null ? b.Text
        : b.Kind == GuideKind.Command ? b.Command + " " + b.Text + " " + string.Join(" ", RibbonBuilder.PlacesOf(b.Command)) : b.Command + " " + b.Text, words);

    private void ShowTopic(GuideTopic? topic)
    {
        _content.Children.Clear();
        // Each topic starts at the top of the pane rather than at the previous scroll offset.
        _scroll.ScrollToTop();
        if (topic == null) return;
        _content.Children.Add(new TextBlock { Text = topic.Domain.ToUpperInvariant(), Foreground = Res("Zaldelia.Accent"), FontSize = 11, FontWeight = FontWeights.SemiBold });
        _content.Children.Add(new TextBlock { Text = topic.Title, Foreground = Res("Zaldelia.Text"), FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
        _content.Children.Add(new TextBlock { Text = topic.Summary, Foreground = Res("Zaldelia.SubText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

        // Uses the same word split as FillList, so highlights agree with the ranking.
        string[] hits = GuideSearch.Words(_search.Text);
        FrameworkElement? firstMatch = null;
        int step = 0;
        foreach (var b in topic.Blocks)
        {
            // Numbering restarts under each heading: heading, step, step, heading, step is
            // numbered 1, 2, 1.
            if (b.Kind == GuideKind.Heading) step = 0;
            UIElement view = b.Kind switch
            {
                GuideKind.Heading => new TextBlock { Text = b.Text, Foreground = Res("Zaldelia.Text"), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) },
                GuideKind.Step => StepRow(++step, b),
                GuideKind.Tip => Callout("💡", b.Text, Color.FromRgb(0x1F, 0x3B, 0x63), Color.FromRgb(0x2F, 0x81, 0xF7)),
                GuideKind.Warning => Callout("⚠", b.Text, Color.FromRgb(0x4A, 0x3A, 0x18), Color.FromRgb(0xF0, 0xB4, 0x4C)),
                GuideKind.Command => CommandRow(b),
                _ => Paragraph(b.Text),
            };
            // Only blocks that carry a command are highlighted; plain text matches affect ranking
            // but are never marked.
            if (hits.Length > 0 && b.Command != null && BlockMatches(b, hits))
            {
                // The negative horizontal margin cancels the padding, so highlighted content stays
                // aligned with the rows around it.
                var lit = new Border { Child = view, Background = Res("Zaldelia.AccentSoft"), CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 2, 4, 0), Margin = new Thickness(-4, 0, -4, 2) };
                firstMatch ??= lit;
                view = lit;
            }
            _content.Children.Add(view);
        }
        if (firstMatch != null)
        {
            var target = firstMatch;
            // The new elements have no layout yet, so scrolling is deferred to Loaded priority,
            // after layout has run.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => target.BringIntoView()));
        }
    }

    /// <summary>
    /// Each call returns a new TextBlock, so callers can change its margin without affecting other
    /// blocks.
    /// </summary>
    private TextBlock Paragraph(string text) => new()
    {
        Text = text,
        Foreground = Res("Zaldelia.Text"),
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 20,
        Margin = new Thickness(0, 0, 0, 8),
    };

    private UIElement StepRow(int n, GuideBlock b)
    {
        var badge = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = Res("Zaldelia.Accent"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = n.ToString(), Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        // Badge is docked left and the button right before the text is added; as the last child
        // the text fills the remaining middle.
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        if (b.Command != null)
        {
            // Blocks without their own action label get a default button label.
            var btn = ActionButton(b.Action ?? "Làm ngay", b.Command);
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
        }
        var text = Paragraph(b.Text);
        text.Margin = new Thickness(12, 3, 12, 0);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Dòng lệnh (Kind=Command): chạy ngay + ghi rõ nút đó nằm ở đâu trên ribbon,
    /// để người học không lục từng tab.</summary>
    private UIElement CommandRow(GuideBlock b)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Command blocks are expected to carry a command; its name is shown as the highlighted
        // code run.
        var btn = ActionButton(b.Action ?? "Chạy", b.Command!);
        DockPanel.SetDock(btn, Dock.Right);
        row.Children.Add(btn);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Res("Zaldelia.Text") };
        text.Inlines.Add(new Run(b.Command) { FontFamily = new FontFamily("Consolas"), Foreground = Res("Zaldelia.Accent"), FontWeight = FontWeights.SemiBold });
        text.Inlines.Add(new Run("   " + b.Text));
        var places = RibbonBuilder.PlacesOf(b.Command);
        // The line listing ribbon places appears only when the command has a button somewhere;
        // several places are joined into one line.
        if (places.Count > 0)
        {
            text.Inlines.Add(new LineBreak());
            text.Inlines.Add(new Run("Nút: " + string.Join("  hoặc  ", places)) { Foreground = Res("Zaldelia.SubText"), FontSize = 11 });
        }
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// The caller's edge colour draws both the icon and the 3-unit left border; bg fills the box.
    /// </summary>
    private Border Callout(string icon, string text, Color bg, Color edge)
    {
        var msg = Paragraph(text);
        msg.Margin = new Thickness(0);
        var panel = new DockPanel();
        var glyph = new TextBlock { Text = icon, FontSize = 15, Margin = new Thickness(0, 0, 10, 0), Foreground = new SolidColorBrush(edge) };
        DockPanel.SetDock(glyph, Dock.Left);
        panel.Children.Add(glyph);
        panel.Children.Add(msg);
        return new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(edge),
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 4, 0, 10),
            Child = panel,
        };
    }

    private Button ActionButton(string label, string command)
    {
        var b = new Button
        {
            Content = $"▶  {label}",
            Style = (Style)_theme["Zaldelia.Primary"],
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = $"Chạy lệnh {command} trên bản vẽ đang mở",
        };
        // Each button captures its own command string and sends it through AcadCommand.Send on
        // every click.
        b.Click += (_, _) => AcadCommand.Send(command);
        return b;
    }

    /// <summary>
    /// Built in code with FrameworkElementFactory; the Domain line tells which tab a search result
    /// from another tab belongs to.
    /// </summary>
    private DataTemplate TopicTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 4, 2, 4));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
        title.SetValue(TextBlock.ForegroundProperty, Res("Zaldelia.Text"));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var sub = new FrameworkElementFactory(typeof(TextBlock));
        sub.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Domain"));
        sub.SetValue(TextBlock.ForegroundProperty, Res("Zaldelia.SubText"));
        sub.SetValue(TextBlock.FontSizeProperty, 11d);
        panel.AppendChild(title);
        panel.AppendChild(sub);
        return new DataTemplate { VisualTree = panel };
    }

    private Style TopicItemStyle()
    {
        var style = new Style(typeof(ListBoxItem));
        // The border is named so the triggers below can target it through TargetName "Bd".
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 2));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Res("Zaldelia.Hover"), "Bd"));
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, Res("Zaldelia.AccentSoft"), "Bd"));
        template.Triggers.Add(hover);
        // Added after the hover trigger, so when an item is both hovered and selected the selected
        // background wins.
        template.Triggers.Add(selected);
        style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, template));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        return style;
    }
}
