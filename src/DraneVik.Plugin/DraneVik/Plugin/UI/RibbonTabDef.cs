/*
 * Lazily builds ribbon content for tabs made of work areas, where each area shows either a fixed
 * panel set or a chooser panel followed by the panels of one selected section. Panel factories run
 * only the first time their panels are asked for, and the results are cached. A sectioned domain
 * rebuilds its returned panel array on every read of Panels, so changing CurrentSection and
 * reading Panels again swaps the visible section.
 */
using System;
using System.Collections.Generic;
using Autodesk.Windows;
using Polyfills;
using static DraneVik.Plugin.Core.UiGuard;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.UI;

/// <summary>
/// Mục trong 1 miền ribbon: panel của Mục chỉ dựng ở lần đầu cần tới (Panels).
/// </summary>
public sealed class RibbonSection
{
    private readonly Func<IReadOnlyList<RibbonPanel>> _buildPanels;
    private IReadOnlyList<RibbonPanel>? _panels;

    public RibbonSection(string title, string icon, string tooltip,
        Func<IReadOnlyList<RibbonPanel>> buildPanels)
    {
        _buildPanels = buildPanels;
        Title = title;
        Icon = icon;
        Tooltip = tooltip;
    }

    public string Title { get; }
    public string Icon { get; }
    public string Tooltip { get; }
    /// <summary>
    /// The factory runs at most once; later reads return the same panel instances.
    /// </summary>
    public IReadOnlyList<RibbonPanel> Panels => _panels ??= _buildPanels();
}

/// <summary>
/// Miền làm việc trong 1 tab: hoặc bộ panel cố định (dựng ở lần đầu cần tới),
/// hoặc nhiều Mục chuyển qua lại -> Sections, với panel chọn Mục đứng đầu.
/// </summary>
public sealed class RibbonDomain
{
    private readonly Func<IReadOnlyList<RibbonPanel>>? _build;
    private IReadOnlyList<RibbonPanel>? _panels;
    private RibbonPanel? _chooser; // có Mục: panel chọn Mục, dựng một lần
    /// <summary>
    /// Filled once by Chooser in section order, so index i matches Sections[i].
    /// </summary>
    private readonly List<RibbonToggleButton> _sectionButtons = [];

    public RibbonDomain(string key, string title, string icon,
        Func<IReadOnlyList<RibbonPanel>> buildPanels, Action? onActivate = null)
    {
        Key = key;
        Title = title;
        Icon = icon;
        OnActivate = onActivate;
        _build = buildPanels;
        // An empty section list is what marks this domain as fixed-panel in the Panels getter.
        Sections = [];
    }

    public RibbonDomain(string key, string title, string icon,
        IReadOnlyList<RibbonSection> sections, Action? onActivate = null)
    {
        Key = key;
        Title = title;
        Icon = icon;
        OnActivate = onActivate;
        Sections = sections;
    }

    public string Key { get; }
    public string Title { get; }
    public string Icon { get; }
    public Action? OnActivate { get; }

    /// <summary>Các Mục chuyển qua lại trong miền (rỗng = panel cố định).</summary>
    public IReadOnlyList<RibbonSection> Sections { get; }
    /// <summary>
    /// Not range-checked on set; the Panels getter clamps it before use.
    /// </summary>
    public int CurrentSection { get; set; }

    public IReadOnlyList<RibbonPanel> Panels
    {
        get
        {
            // Fixed domain: the factory runs on first read only and later reads return the cached
            // list.
            if (Sections.Count == 0) return _panels ??= _build!();
            // Panel chọn Mục đứng đầu (đánh dấu Mục hiện tại), sau đó là
            // panel của Mục đang chọn.
            var cur = Polyfill.Clamp(CurrentSection, 0, Sections.Count - 1);
            var chooser = Chooser();
            // Re-syncs the toggle states on every read, so only the chosen section's button shows
            // as checked.
            for (var i = 0; i < _sectionButtons.Count; i++)
                _sectionButtons[i].IsChecked = i == cur;
            chooser.Source.Title = "Mục: " + Sections[cur].Title;
            var rest = Sections[cur].Panels;
            // Chooser first, then the section's panels: one section with 2 panels yields an array
            // of 3.
            var panels = new RibbonPanel[1 + rest.Count];
            var n = 0;
            panels[n++] = chooser;
            foreach (var p in rest) panels[n++] = p;
            return panels;
        }
    }

    /// <summary>
    /// Panel chọn Mục cho miền có Mục: mỗi Mục một nút bật-tắt lớn; dựng một
    /// lần rồi qua RibbonBuilder.Chooser.
    /// </summary>
    private RibbonPanel Chooser()
    {
        if (_chooser != null) return _chooser;
        var src = new RibbonPanelSource { Title = "Mục" };
        for (var i = 0; i < Sections.Count; i++)
        {
            var s = Sections[i];
            var b = new RibbonToggleButton
            {
                Text = RibbonBuilder.TwoLines(s.Title),
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Get(s.Icon, 16),
                LargeImage = IconFactory.Get(s.Icon, 32),
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = s.Tooltip
            };
            // Each button carries "domainKey|index" as its parameter to the shared SectionHandler.
            b.CommandParameter = $"{Key}|{i}";
            b.CommandHandler = RibbonBuilder.SectionHandler.Instance;
            b.IsChecked = i == CurrentSection;
            _sectionButtons.Add(b);
            src.Items.Add(b);
        }
        // The raw panel is passed through RibbonBuilder.Chooser and cached, so the buttons are
        // created only once.
        return _chooser = RibbonBuilder.Chooser(new RibbonPanel { Source = src });
    }
}

/// <summary>
/// Tab ribbon gồm nhiều miền làm việc; Id = "ZALDELIA_TAB_" + khoá viết hoa.
/// </summary>
public sealed class RibbonTabDef
{
    /// <summary>
    /// Not set in this class.
    /// </summary>
    internal RibbonTab? Tab;
    internal RibbonPanel? Switcher;
    internal RibbonPanel? Layers;

    public RibbonTabDef(string key, string title, string defaultDomain,
        IReadOnlyList<RibbonDomain> domains)
    {
        Key = key;
        Title = title;
        DefaultDomain = defaultDomain;
        Domains = domains;
        // Starts empty; no domain counts as current until code elsewhere assigns it.
        Current = "";
        Buttons = [];
    }

    public string Key { get; }
    public string Title { get; }
    /// <summary>
    /// Key "road" gives an Id ending in "_ROAD"; the upper-casing makes the Id the same whatever
    /// the key's case.
    /// </summary>
    public string Id => "ZALDELIA_TAB_" + Key.ToUpperInvariant();
    public string DefaultDomain { get; }
    public IReadOnlyList<RibbonDomain> Domains { get; }
    public string Current { get; set; }

    public string? LayerDomain { get; init; }

    /// <summary>
    /// Starts empty; nothing in this class adds to it.
    /// </summary>
    internal readonly Dictionary<string, RibbonToggleButton> Buttons;
}
