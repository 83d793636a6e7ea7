/*
 * Builds and rebuilds the ZALDELIA ribbon tabs from registered tab definitions plus one fixed ZALDELIA CAD
 * tab, and restores each tab's chosen domain, section and visibility from the "ribbon" settings
 * entry. Initialize waits until the ribbon exists and hooks workspace changes, because a workspace
 * switch drops every ZALDELIA tab. Build then recreates the tabs, calls ShowDomain with activation off
 * for each, and re-applies the update and guide marks. ShowDomain is the one path that refills a
 * tab's panels and writes the choice back to settings, and the domain and section handlers also go
 * through it. The rest are public helpers that create buttons, panels, menus and combos, and
 * lookups that walk every domain's panels to find a command's icon, tooltip, domain and ribbon
 * location.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using Polyfills;
namespace DraneVik.Plugin.UI;

/// <summary>Dựng mọi tab Ribbon "ZALDELIA ..." khi AutoCAD sẵn sàng.</summary>
public static class RibbonBuilder
{
    /// <summary>
    /// Title and id of the fixed tab that holds the help, licence, feedback and update panels. The
    /// title gets " ●" appended while a new version is marked.
    /// </summary>
    public const string CadTabTitle = "ZALDELIA CAD";
    public const string CadTabId = "ZALDELIA_TAB_THGCAD";

    /// <summary>
    /// Tab definitions in registration order. Build returns at once while this is empty, so tabs
    /// registered after Build has run appear only on the next rebuild.
    /// </summary>
    private static readonly List<RibbonTabDef> Tabs = new();

    /// <summary>Một lĩnh vực vừa kích hoạt — lần sau mở lại là lĩnh vực ấy.</summary>
    private static string _lastDomain = "";

    /// <summary>
    /// The fixed tab instance. It is replaced on each Build and stays null until the first Build.
    /// </summary>
    private static RibbonTab? _cadTab;
    /// <summary>
    /// Makes sure ApplyGuideBarState is subscribed to ReferenceGuide.OnChanged only once, even
    /// though Build runs again after every workspace switch.
    /// </summary>
    private static bool _guideBarHooked;
    /// <summary>
    /// Newest version reported through MarkUpdate. It is kept so a rebuilt ribbon shows the mark
    /// again.
    /// </summary>
    private static Version? _newVersion;
    /// <summary>
    /// Lazy map from command name, compared ignoring case, to its ribbon locations. Build sets it
    /// to null because the panels it was computed from are replaced.
    /// </summary>
    private static Dictionary<string, List<string>>? _places;
    /// <summary>
    /// Panels of the fixed tab, kept so the icon, tooltip and place lookups also search them after
    /// the domain panels.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> _cadPanels = Array.Empty<RibbonPanel>();
    /// <summary>
    /// Buttons whose text and tooltip follow the update mark and the guide state. BuildCadPanels
    /// fills them, and each Build empties them first so only the live buttons get updated.
    /// </summary>
    private static readonly List<RibbonButton> UpdateButtons = new();
    private static readonly List<RibbonButton> GuideBarButtons = new();
    /// <summary>
    /// Icon per command, compared ignoring case. A null entry records that no button with an icon
    /// was found, so the search is not repeated.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> ImageCache = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterTab(RibbonTabDef tab) => Tabs.Add(tab);

    public static IReadOnlyList<RibbonTabDef> TabDefs => Tabs;

    /// <summary>
    /// Command names compared ignoring case, exposed for other code.
    /// </summary>
    public static readonly ISet<string> SharedCommands =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ZALDELIA_LT_TALUY", "ZALDELIA_LT_XEM3D" };

    /// <summary>Mọi lĩnh vực đã đăng ký, qua mọi tab.</summary>
    private static IEnumerable<RibbonDomain> Domains => Tabs.SelectMany(t => t.Domains);

    /// <summary>
    /// Titles of all domains across all tabs, in registration order, copied into a new list on
    /// every read.
    /// </summary>
    public static IReadOnlyList<string> DomainTitles => Domains.Select(d => d.Title).ToList();

    /// <summary>Tên lĩnh vực của tab đang mở (hoặc lĩnh vực vừa dùng gần nhất).</summary>
    public static string CurrentTitle
    {
        get
        {
            // The active tab is matched by reference against the built tabs. When a non-ZALDELIA tab is
            // active, no definition matches and the last activated domain is used instead.
            var active = ComponentManager.Ribbon?.ActiveTab;
            string key = Tabs.FirstOrDefault(t => t.Tab != null && t.Tab == active)?.Current ?? _lastDomain;
            // Gives an empty string when no domain was ever chosen or the key matches no
            // registered domain.
            return Domains.FirstOrDefault(d => d.Key == key)?.Title ?? "";
        }
    }

    /// <summary>Đánh dấu có bản mới trên tab ZALDELIA CAD và nút kiểm tra cập nhật.</summary>
    public static void MarkUpdate(Version v)
    {
        // The version is stored before the mark is applied, because Build calls ApplyUpdateMark
        // again and needs it to keep the mark after a rebuild.
        _newVersion = v;
        ApplyUpdateMark();
    }

    private static void ApplyUpdateMark()
    {
        // Nothing is shown until MarkUpdate has been called at least once.
        if (_newVersion == null) return;
        if (_cadTab != null) _cadTab.Title = CadTabTitle + " ●";
        foreach (var button in UpdateButtons)
        {
            button.Text = $"● Có bản {_newVersion}";
            button.ToolTip = $"Đã có ZALDELIA CAD {_newVersion} (đang dùng 2.19.1). Bấm để xem thay đổi, tải và cài.";
        }
    }

    /// <summary>
    /// Sets the caption and tooltip of every guide button to match the on/off state. It runs after
    /// each Build and whenever ReferenceGuide reports a change.
    /// </summary>
    private static void ApplyGuideBarState(bool on)
    {
        foreach (var button in GuideBarButtons)
        {
            button.Text = on ? "Chỉ dẫn\nđang bật" : "Chỉ dẫn\nđang tắt";
            button.ToolTip = Tip("Chỉ dẫn · Căn cứ kỹ thuật",
                (on ? "ĐANG BẬT: " : "ĐANG TẮT: ")
                + "mở hộp thoại Bản đồ / Khối lượng nào thì bảng chỉ dẫn của tính năng đó nổi sát bên phải hộp thoại — các bước làm, công thức, viện dẫn TCVN 10673:2015 / thông lệ, số liệu bài đang tính. Mở AutoCAD không hiện gì.\nBấm để "
                + (on ? "tắt" : "bật lại")
                + ". F1 trong hộp thoại chỉ ẩn / hiện tạm cho lần đó.",
                "ZALDELIA_CHIDAN");
        }
    }

    /// <summary>Ribbon có thể chưa sẵn sàng: khi đó chờ ItemInitialized rồi mới dựng.</summary>
    public static void Initialize()
    {
        // If the ribbon already exists the tabs are built at once; otherwise OnItemInitialized
        // waits for the ribbon to appear.
        if (ComponentManager.Ribbon != null) Build();
        else ComponentManager.ItemInitialized += OnItemInitialized;
        // Đổi workspace dựng lại ribbon — mọi tab ZALDELIA mất, phải dựng lại.
        Application.SystemVariableChanged += (_, e) =>
        {
            // Only a WSCURRENT change triggers a rebuild. Build returns early if the first ZALDELIA tab
            // is still on the ribbon, so a switch that kept the tabs does not add duplicates.
            if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase)) DraneVik.Plugin.Core.UiGuard.Run("dựng lại Ribbon ZALDELIA", Build);
        };
    }

    /// <summary>Hiện các panel của một lĩnh vực trên tab chứa nó và nhớ lựa chọn.</summary>
    public static void ShowDomain(string key, bool activate = true)
    {
        // Finds the tab that owns the domain key. An unknown key, or a tab that is not built yet,
        // leaves everything unchanged.
        var def = Tabs.FirstOrDefault(t => t.Domains.Any(d => d.Key == key));
        var domain = def?.Domains.First(d => d.Key == key);
        if (def?.Tab == null || domain == null) return;

        // Current is per tab and is always set. _lastDomain changes only on an activating call, so
        // Build's restore with activate false does not overwrite the user's last domain.
        def.Current = key;
        if (activate) _lastDomain = key;
        // Exactly one switcher toggle ends up checked, the one whose key matches. Tabs without a
        // switcher have an empty Buttons map, so this loop does nothing for them.
        foreach (var (buttonKey, button) in def.Buttons) button.IsChecked = buttonKey == key;
        if (def.Switcher != null) def.Switcher.Source.Title = "Lĩnh vực: " + domain.Title;

        while (def.Tab.Panels.Count > 0) def.Tab.Panels.RemoveAt(0);
        // Panel order is fixed: the switcher first, then the domain's panels, then the layer
        // panel, but only for the tab's layer domain. TestBuildAll checks this order.
        if (def.Switcher != null) def.Tab.Panels.Add(def.Switcher);
        foreach (var panel in domain.Panels) def.Tab.Panels.Add(panel);
        if (def.Layers != null && key == def.LayerDomain) def.Tab.Panels.Add(def.Layers);
        // A hidden tab is never made active, so a tab the user hid stays out of the way even when
        // one of its domains is chosen.
        if (activate && def.Tab.IsVisible) def.Tab.IsActive = true;

        // Saves the tab's chosen domain under the tab key. For a domain with sections it also
        // saves both the section index and the section title.
        SettingsStore.Update<UiState>("ribbon", state =>
        {
            state.Domains[def.Key] = key;
            if (domain.Sections.Count > 0)
            {
                state.Sections[key] = domain.CurrentSection;
                // The title is read at a clamped index, so an out-of-range CurrentSection still
                // stores a valid title: index 5 with 3 sections stores the title of section 2.
                // Build restores by title first, so a saved choice survives a reordering of
                // sections.
                state.SectionTitles[key] = domain.Sections[Polyfill.Clamp(domain.CurrentSection, 0, domain.Sections.Count - 1)].Title;
            }
        });
    }

    /// <summary>Ẩn hoặc hiện một tab Ribbon ZALDELIA. Có hiệu lực ngay (RibbonTab.IsVisible) và nhớ cho lần mở sau.</summary>
    public static void SetTabVisible(string tabKey, bool visible)
    {
        // Removing before adding keeps each key at most once in HiddenTabs, whether the call hides
        // or shows the tab.
        SettingsStore.Update<UiState>("ribbon", state =>
        {
            state.HiddenTabs.Remove(tabKey);
            if (!visible) state.HiddenTabs.Add(tabKey);
        });
        // The setting is written even when the tab is not built yet. Build reads it to set
        // IsVisible when it creates the tab.
        if (Tabs.FirstOrDefault(t => t.Key == tabKey)?.Tab is { } raw) raw.IsVisible = visible;
    }

    /// <summary>Tab này còn hiển thị hay không (theo cấu hình đã lưu).</summary>
    public static bool TabVisible(string tabKey) => !SettingsStore.Load<UiState>("ribbon").HiddenTabs.Contains(tabKey);

    /// <summary>
    /// Acts on the first item event that finds the ribbon present, then unsubscribes so this path
    /// runs Build only once.
    /// </summary>
    private static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
    {
        if (ComponentManager.Ribbon == null) return;
        ComponentManager.ItemInitialized -= OnItemInitialized;
        Build();
    }

    private static void Build()
    {
        var ribbon = ComponentManager.Ribbon;
        // Returns when there is no ribbon, no registered tab, or the first registered tab's Id is
        // already on the ribbon. Only that first Id is checked.
        if (ribbon == null || Tabs.Count == 0 || ribbon.Tabs.Any(t => t.Id == Tabs[0].Id)) return;
        try
        {
            // The button lists, the places cache and the layer panel state are reset because every
            // panel below is created again.
            UpdateButtons.Clear();
            GuideBarButtons.Clear();
            _places = null;
            DraneVik.Plugin.Features.Layers.UI.LayerQuickPanel.Reset();
            var state = LoadState();

            // Restores each sectioned domain's CurrentSection. The saved title is looked up first,
            // and the saved index, clamped, is used only when there is no title or it matches no
            // section: saved index 7 with 4 sections gives 3. If neither is saved, CurrentSection
            // is left as it is.
            foreach (var domain in Domains.Where(d => d.Sections.Count > 0))
            {
                int found = state.SectionTitles.TryGetValue(domain.Key, out var title)
                    ? domain.Sections.ToList().FindIndex(s => s.Title == title)
                    : -1;
                if (found >= 0) domain.CurrentSection = found;
                else if (state.Sections.TryGetValue(domain.Key, out int index))
                    domain.CurrentSection = Polyfill.Clamp(index, 0, domain.Sections.Count - 1);
            }

            foreach (var def in Tabs)
            {
                // The previous tab instance gives up its panels before being replaced, so the
                // domain panels added again below are no longer held by it.
                if (def.Tab != null)
                {
                    while (def.Tab.Panels.Count > 0) def.Tab.Panels.RemoveAt(0);
                }
                // A new tab starts hidden when its key is in the saved HiddenTabs.
                def.Tab = new RibbonTab { Title = def.Title, Id = def.Id, IsVisible = !state.HiddenTabs.Contains(def.Key) };
                def.Tab.Activated += (_, _) => OnTabActivated(def);
                // A switcher panel exists only for tabs with two or more domains. With a single
                // domain, Buttons is cleared so ShowDomain has no stale toggles to check.
                def.Switcher = def.Domains.Count > 1 ? BuildSwitcher(def) : null;
                if (def.Switcher == null) def.Buttons.Clear();
                // The layer panel is built only for tabs that name a LayerDomain, and it may still
                // be null if building it failed.
                def.Layers = def.LayerDomain != null ? BuildLayers() : null;
                ribbon.Tabs.Add(def.Tab);

                // The domain is chosen in this order: the in-memory Current, which survives a
                // workspace rebuild; then the choice saved for this tab; then DefaultDomain; then
                // the first domain. It is shown with activate false so Build neither switches the
                // active tab nor changes _lastDomain.
                string saved = state.Domains.TryGetValue(def.Key, out var stored) ? stored : "";
                ShowDomain(
                    def.Current.Length > 0 && def.Domains.Any(d => d.Key == def.Current) ? def.Current
                    : def.Domains.Any(d => d.Key == saved) ? saved
                    : def.Domains.Any(d => d.Key == def.DefaultDomain) ? def.DefaultDomain
                    : def.Domains[0].Key,
                    false);
            }

            // The fixed tab is handled the same way, but its panels are always built fresh by
            // BuildCadPanels.
            if (_cadTab != null)
            {
                while (_cadTab.Panels.Count > 0) _cadTab.Panels.RemoveAt(0);
            }
            _cadTab = new RibbonTab { Title = CadTabTitle, Id = CadTabId };
            _cadPanels = BuildCadPanels();
            foreach (var panel in _cadPanels) _cadTab.Panels.Add(panel);
            ribbon.Tabs.Add(_cadTab);

            // ContextualPanelGuard receives every built ZALDELIA tab plus the fixed tab.
            ContextualPanelGuard.Attach(ribbon, Tabs.Where(d => d.Tab != null).Select(d => d.Tab!).Append(_cadTab));
            // The update mark and guide state are applied again because the button lists now hold
            // only the newly created buttons.
            ApplyUpdateMark();
            ApplyGuideBarState(ReferenceGuide.On);
            if (!_guideBarHooked)
            {
                _guideBarHooked = true;
                ReferenceGuide.OnChanged += ApplyGuideBarState;
            }
        }
        catch (System.Exception ex)
        {
            // Any failure is logged, and tabs already added before it stay on the ribbon.
            Log.Error("Không tạo được tab Ribbon ZALDELIA", ex);
        }
    }

    /// <summary>Đọc trạng thái Ribbon đã lưu, chuyển các khoá của bố cục tab cũ sang bố cục hiện tại.</summary>
    private static UiState LoadState()
    {
        // When nothing is saved, whatever TryLoad returns is used without migration or saving.
        if (!SettingsStore.TryLoad<UiState>("ribbon", out var ui)) return ui;

        bool changed = false;
        // The single legacy Domain value moves to its owning tab's entry unless that tab already
        // has one, and is then cleared in every case.
        if (ui.Domain.Length > 0)
        {
            var owner = Tabs.FirstOrDefault(t => t.Domains.Any(d => d.Key == ui.Domain));
            if (owner != null && !ui.Domains.ContainsKey(owner.Key)) ui.Domains[owner.Key] = ui.Domain;
            ui.Domain = "";
            changed = true;
        }

        // Each old tab key is paired with the domain keys it used to hold. A pair is applied only
        // when no current tab still uses that old key.
        var oldTabs = new (string OldTab, string[] Domains)[]
        {
            ("kcm", new[] { "hamlo", "lothien", "thonggio" }),
            ("td", new[] { "tracdia", "diachat" })
        };
        foreach (var (oldTab, domains) in oldTabs)
        {
            if (Tabs.Any(t => t.Key == oldTab)) continue;

            // Current tabs that now hold any of the old tab's domains, each listed once.
            var newTabs = Tabs.Where(t => t.Domains.Any(d => domains.Contains(d.Key)))
                .Select(t => t.Key)
                .Distinct()
                .ToList();
            // If the old tab was hidden, every tab that took over its domains is hidden too,
            // without adding duplicates.
            if (ui.HiddenTabs.Remove(oldTab))
            {
                foreach (var tabKey in newTabs)
                {
                    if (!ui.HiddenTabs.Contains(tabKey)) ui.HiddenTabs.Add(tabKey);
                }
                changed = true;
            }
            // The old tab's saved domain moves to whichever tab now owns that domain, unless that
            // tab already has an entry. The old entry is removed even when no tab owns the domain.
            if (ui.Domains.TryGetValue(oldTab, out var dom))
            {
                ui.Domains.Remove(oldTab);
                var target = Tabs.FirstOrDefault(t => t.Domains.Any(d => d.Key == dom));
                if (target != null && !ui.Domains.ContainsKey(target.Key)) ui.Domains[target.Key] = dom;
                changed = true;
            }
        }

        // One-time step guarded by Layout56. It drops any saved domain, section index and section
        // title under "tracdia" and "lothien", then sets the flag so later loads skip it.
        if (!ui.Layout56)
        {
            foreach (var key in new[] { "tracdia", "lothien" })
            {
                ui.Domains.Remove(key);
                ui.Sections.Remove(key);
                ui.SectionTitles.Remove(key);
            }
            ui.Layout56 = true;
            changed = true;
        }

        // The migrated state is written back only when at least one step changed something.
        if (changed) SettingsStore.Save<UiState>("ribbon", ui);
        return ui;
    }

    /// <summary>
    /// Runs on every ZALDELIA tab activation. It records the tab's domain as last used unless it is
    /// empty, and asks ZaldeliaPalette to follow it. A failure is only logged so switching tabs keeps
    /// working.
    /// </summary>
    private static void OnTabActivated(RibbonTabDef def)
    {
        try
        {
            if (def.Current.Length > 0) _lastDomain = def.Current;
            ZaldeliaPalette.Follow(def.Current);
        }
        catch (System.Exception ex)
        {
            Log.Info("Không đổi được bảng ZALDELIA theo tab " + def.Title + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The guide and update buttons are created first so they can be kept in lists and updated
    /// later. The guide's empty tooltip is replaced by ApplyGuideBarState later in Build.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> BuildCadPanels()
    {
        var guide = Large("Chỉ dẫn\nđang bật", "ZALDELIA_CHIDAN", "", "guidebar");
        var update = Small("Kiểm tra cập nhật", "ZALDELIA_CAPNHAT",
            "Kiểm tra bản mới trên máy chủ cập nhật, tải và cài (chỉ khi bấm). Có bản mới thì tên tab đổi \"ZALDELIA CAD ●\".", "import");
        GuideBarButtons.Add(guide);
        UpdateButtons.Add(update);

        // Four panels in display order. The same order is the search order of the fixed tab in the
        // icon and tooltip lookups.
        return
        [
            Panel("Hướng dẫn",
                Large("Hướng dẫn\nsử dụng", "ZALDELIA_HUONGDAN",
                    "Hướng dẫn sử dụng từng bước, mở đúng lĩnh vực vừa làm (tab ZALDELIA gần nhất), có nút \"▶ Làm ngay\" chạy lệnh tương ứng.", "help"),
                Large("Học\nthực hành", "ZALDELIA_HOC",
                    "Học bằng bản vẽ demo: danh sách bài theo hạng mục (Khối lượng, Trắc địa, Địa chất…), làm thật từng bước trên tệp demo — không đụng bản vẽ đang mở.", "learn"),
                guide,
                Stack(
                    Small("Danh sách lệnh", "ZALDELIA_HELP", "Mọi lệnh ZALDELIA chia nhóm theo Ribbon (đồng thời in ra dòng lệnh).", "list"),
                    Small("Tính năng mới", "ZALDELIA_NOIBAT", "Xem lại bảng giới thiệu tính năng mới nổi bật (kể cả mục đã tick \"Không hiện lại\").", "spotlight"),
                    Small("Trang web ZALDELIA CAD", "ZALDELIA_TRANGWEB",
                        "Mở www.thgcad.example: giới thiệu, tải bộ cài, bản quyền, điều khoản, liên hệ; tài khoản xem mã kích hoạt.", "globe"))),
            Panel("Phiên bản & bản quyền",
                Large("Thông tin\nphiên bản", "ZALDELIA_INFO",
                    "Phiên bản đang dùng, bản AutoCAD, trạng thái bản quyền, nơi lưu cấu hình và nhật ký lỗi.", "info"),
                Large("Kích\nhoạt", "ZALDELIA_KICHHOAT",
                    "Nhập mã kích hoạt, xem trạng thái bản quyền máy này, hủy kích hoạt khi đổi máy.", "check"),
                Stack(
                    update,
                    Small("Có gì mới", "ZALDELIA_COGIMOI", "Những thay đổi của bản đang dùng và các bản trước.", "refresh"),
                    Small("Điều khoản sử dụng", "ZALDELIA_DIEUKHOAN",
                        "Điều khoản sử dụng ZALDELIA CAD: quyền tác giả, phạm vi sử dụng, giá trị pháp lý của số liệu, giới hạn trách nhiệm, dữ liệu người dùng.", "paper"))),
            Panel("Góp ý & liên hệ",
                FeedbackMenu(),
                Large("Liên\nhệ", "ZALDELIA_LIENHE", "Liên hệ tác giả: quét mã QR bằng Telegram để nhắn tin.", "contact")),
            Panel("Giao diện",
                Large("Ẩn / hiện\ntab Ribbon", "ZALDELIA_RIBBON",
                    "Tắt tab ZALDELIA không dùng cho gọn (vd chỉ làm bản đồ thì tắt ZALDELIA Hầm lò, ZALDELIA Khối lượng) — có hiệu lực ngay, lần sau vẫn nhớ; lệnh gõ vẫn chạy. Tab ZALDELIA CAD luôn hiện.", "unhide"))
        ];
    }

    /// <summary>
    /// Split button whose main part sends the first item's command; the arrow lists both items.
    /// </summary>
    private static RibbonSplitButton FeedbackMenu()
    {
        var send = Large("Góp ý / báo lỗi", "ZALDELIA_GOPY",
            "Báo lỗi, góp ý hoặc đề xuất ý tưởng — người phát triển nhận được ngay (tự chụp màn hình AutoCAD, có thể dán thêm ảnh, gửi kèm bản vẽ).", "feedback");
        var mine = Large("Góp ý của tôi", "ZALDELIA_GOPY_CUATOI",
            "Các góp ý đã gửi từ máy này: trạng thái xử lý, phản hồi của người phát triển, trả lời lại.", "feedback");
        return Split("Góp ý\nbáo lỗi",
            "Bấm: gửi góp ý / báo lỗi. Mũi tên ▾: Góp ý của tôi — xem phản hồi của người phát triển.",
            "feedback", true, send, mine);
    }

    /// <summary>
    /// A failure returns null so the tab is still built without a layer panel. ShowDomain and
    /// BuildPlaces skip a null layer panel.
    /// </summary>
    private static RibbonPanel? BuildLayers()
    {
        try
        {
            return DraneVik.Plugin.Features.Layers.UI.LayerQuickPanel.Build();
        }
        catch (System.Exception ex)
        {
            Log.Error("Không dựng được panel Layer", ex);
            return null;
        }
    }

    /// <summary>Panel "Lĩnh vực": mỗi lĩnh vực của tab một nút bật/tắt.</summary>
    private static RibbonPanel BuildSwitcher(RibbonTabDef def)
    {
        // The toggle map is refilled from scratch, keyed by domain key, for ShowDomain to check.
        def.Buttons.Clear();
        var source = new RibbonPanelSource { Title = "Lĩnh vực" };
        foreach (var domain in def.Domains)
        {
            // Each toggle carries its domain key as CommandParameter, which DomainHandler reads
            // back.
            var button = new RibbonToggleButton
            {
                Text = domain.Title,
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Get(domain.Icon, 16),
                LargeImage = IconFactory.Get(domain.Icon, 32),
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                ToolTip = "Chuyển sang lĩnh vực " + domain.Title,
                CommandParameter = domain.Key,
                CommandHandler = DomainHandler.Instance
            };
            def.Buttons[domain.Key] = button;
            source.Items.Add(button);
        }
        return Chooser(new RibbonPanel { Source = source });
    }

    /// <summary>Tô nền panel chọn lựa theo giao diện sáng/tối và giãn khoảng giữa các nút.</summary>
    internal static RibbonPanel Chooser(RibbonPanel p)
    {
        // Starts as dark, and any failure while reading COLORTHEME keeps the dark colours.
        bool light = false;
        try
        {
            // Only a value of exactly 1 counts as the light theme.
            light = Convert.ToInt32(Application.GetSystemVariable("COLORTHEME"), CultureInfo.InvariantCulture) == 1;
        }
        catch (System.Exception)
        {
        }
        // Both brushes use the same blue with less alpha on the light theme: 16 and 56 instead of
        // 22 and 96.
        p.CustomPanelBackground = Frozen(Color.FromArgb(light ? (byte)16 : (byte)22, 30, 120, 210));
        p.CustomPanelTitleBarBackground = Frozen(Color.FromArgb(light ? (byte)56 : (byte)96, 30, 110, 190));
        // Walks backwards so an insertion does not shift items still to be visited. Three buttons
        // A, B, C become A, gap, B, gap, C, then the 18-wide gap below is added at the end. No gap
        // goes before the first item.
        for (int i = p.Source.Items.Count - 1; i > 0; i--)
        {
            p.Source.Items.Insert(i, new RibbonSeparator { SeparatorStyle = RibbonSeparatorStyle.Invisible, Width = 10, MinWidth = 10 });
        }
        p.Source.Items.Add(new RibbonSeparator { SeparatorStyle = RibbonSeparatorStyle.Invisible, Width = 18, MinWidth = 18 });
        return p;
    }

    /// <summary>
    /// Returns a frozen brush, which under WPF's Freezable rules cannot change and can be shared
    /// across threads.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>Ngắt tiêu đề dài thành hai dòng tại khoảng trắng gần giữa nhất.</summary>
    public static string TwoLines(string title)
    {
        // A title that already has a line break, or has 9 characters or fewer, is returned
        // unchanged.
        if (title.IndexOf('\n') >= 0 || title.Length <= 9) return title;
        int best = -1;
        for (int i = 0; i < title.Length; i++)
        {
            if (title[i] != ' ') continue;
            // Keeps the space closest to the middle, and on a tie the earlier one. For "Open map
            // view" (13 characters, middle 6.5) the spaces at 4 and 8 are 2.5 and 1.5 away, so the
            // result is "Open map" over "view".
            if (best < 0 || Math.Abs(i - title.Length / 2d) < Math.Abs(best - title.Length / 2d)) best = i;
        }
        // A title with no space comes back unchanged.
        return best >= 0 ? title.Substring(0, best) + "\n" + title.Substring(best + 1) : title;
    }

    public static RibbonPanel Panel(string title, params RibbonItem[] items)
    {
        var source = new RibbonPanelSource { Title = title };
        foreach (var item in items) source.Items.Add(item);
        return new RibbonPanel { Source = source };
    }

    public static RibbonPanel PanelMore(string title, params RibbonItem[] main) => PanelMore(title, main, Array.Empty<RibbonItem>());

    /// <summary>Panel có phần mở rộng (▾) chứa các mục phụ.</summary>
    public static RibbonPanel PanelMore(string title, RibbonItem[] main, params RibbonItem[] more)
    {
        var source = new RibbonPanelSource { Title = title };
        foreach (var item in main) source.Items.Add(item);
        // A panel break is added only when there are extra items. Items after the RibbonPanelBreak
        // go into the expandable part, which BuildPlaces labels with "▾".
        if (more.Length != 0)
        {
            source.Items.Add(new RibbonPanelBreak());
            foreach (var item in more) source.Items.Add(item);
        }
        return new RibbonPanel { Source = source };
    }

    /// <summary>
    /// Builds a drop-down whose button only opens the list (IsSplit false) and does not follow the
    /// picked item. The tooltip title uses spaces instead of line breaks.
    /// </summary>
    public static RibbonSplitButton Menu(string text, string tooltip, string icon, bool large, params RibbonButton[] items)
    {
        var menu = new RibbonSplitButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Image = IconFactory.Get(icon, 16),
            LargeImage = IconFactory.Get(icon, 32),
            Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard,
            Orientation = large ? Orientation.Vertical : Orientation.Horizontal,
            IsSplit = false,
            IsSynchronizedWithCurrentItem = false,
            ListStyle = RibbonSplitButtonListStyle.Icon,
            ToolTip = new RibbonToolTip { Title = text.Replace("\n", " "), Content = tooltip }
        };
        foreach (var item in items)
        {
            // Every listed item is forced to standard size, horizontal layout and visible text,
            // whatever it was built with.
            item.Size = RibbonItemSize.Standard;
            item.Orientation = Orientation.Horizontal;
            item.ShowText = true;
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// With IsSplit true, the main part runs the first item's command through CommandHandler. With
    /// no items, it keeps the drop-down behaviour and carries no command.
    /// </summary>
    public static RibbonSplitButton Split(string text, string tooltip, string icon, params RibbonButton[] items) =>
        Split(text, tooltip, icon, false, items);

    public static RibbonSplitButton Split(string text, string tooltip, string icon, bool large, params RibbonButton[] items)
    {
        var split = Menu(text, tooltip, icon, large, items);
        split.IsSplit = true;
        if (items.Length != 0)
        {
            split.Current = items[0];
            split.CommandParameter = items[0].CommandParameter;
            split.CommandHandler = CommandHandler.Instance;
        }
        return split;
    }

    /// <summary>
    /// Puts a RibbonRowBreak between items so each sits on its own row: three items become item,
    /// break, item, break, item.
    /// </summary>
    public static RibbonRowPanel Stack(params RibbonItem[] items)
    {
        var row = new RibbonRowPanel();
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0) row.Items.Add(new RibbonRowBreak());
            row.Items.Add(items[i]);
        }
        return row;
    }

    public static RibbonButton Large(string text, string command, string tooltip, string icon)
    {
        var button = new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = Orientation.Vertical,
            LargeImage = IconFactory.Get(icon, 32),
            Image = IconFactory.Get(icon, 16),
            ToolTip = Tip(text, tooltip, command),
            CommandParameter = command,
            CommandHandler = CommandHandler.Instance
        };
        // Gate may disable the button and replace its tooltip when the command is locked.
        return Gate(button, text, command, tooltip);
    }

    public static RibbonButton Small(string text, string command, string tooltip, string icon)
    {
        var button = new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = Orientation.Horizontal,
            Image = IconFactory.Get(icon, 16),
            LargeImage = IconFactory.Get(icon, 32),
            ToolTip = Tip(text, tooltip, command),
            CommandParameter = command,
            CommandHandler = CommandHandler.Instance
        };
        return Gate(button, text, command, tooltip);
    }

    /// <summary>Lệnh chưa phát hành: nút hiện nhưng bị khoá.</summary>
    private static RibbonButton Gate(RibbonButton b, string text, string command, string tooltip)
    {
        // An empty command is never checked against FeatureGate, and an unlocked button is
        // returned as built.
        if (command.Length == 0 || !FeatureGate.CommandLocked(command)) return b;
        b.IsEnabled = false;
        // A locked button is disabled and gets a tooltip marked as not released. Unlike Tip, this
        // tooltip sets no Command.
        b.ToolTip = new RibbonToolTip { Title = text.Replace("\n", " "), Content = tooltip + "\n(Đang phát triển — chưa phát hành)" };
        return b;
    }

    public static RibbonButton Upcoming(string text, string tooltip, string icon)
    {
        // The empty command makes Gate leave the button alone, so it is disabled here explicitly
        // with its own note.
        var button = Large(text, "", tooltip, icon);
        button.IsEnabled = false;
        button.ToolTip = new RibbonToolTip { Title = text.Replace("\n", " "), Content = tooltip + "\n(Sắp có)" };
        return button;
    }

    /// <summary>
    /// The tooltip title is flattened to one line and shows the command name.
    /// </summary>
    private static RibbonToolTip Tip(string title, string content, string command) =>
        new RibbonToolTip { Title = title.Replace("\n", " "), Content = content, Command = command };

    public static RibbonCombo Combo(string label, double width, string tooltip) =>
        new RibbonCombo { Text = label, ShowText = true, Width = width, ToolTip = tooltip, IsEditable = false };

    /// <summary>
    /// Clears the old entries first, then stores each entry's value in Tag for SelectComboValue to
    /// match.
    /// </summary>
    public static void FillCombo(RibbonCombo combo, IEnumerable<(object Value, string Text)> items)
    {
        combo.Items.Clear();
        foreach (var (value, text) in items)
        {
            combo.Items.Add(new RibbonButton { Text = text, ShowText = true, Tag = value });
        }
    }

    public static void SelectComboValue(RibbonCombo combo, object value)
    {
        foreach (RibbonItem item in combo.Items)
        {
            // object.Equals compares boxed values by value, so an int 3 matches a Tag of 3. If
            // nothing matches, Current is left unchanged.
            if (object.Equals(item.Tag, value))
            {
                combo.Current = item;
                return;
            }
        }
    }

    /// <summary>Tự kiểm: tab nào đã dựng, panel nào có/thiếu, mỗi mục của lĩnh vực có bao nhiêu panel.</summary>
    internal static string TestBuildAll()
    {
        var report = new List<string>();
        var ribbon = ComponentManager.Ribbon;
        foreach (var def in Tabs)
        {
            bool added = ribbon != null && def.Tab != null && ribbon.Tabs.Contains(def.Tab);
            int count = def.Tab?.Panels.Count ?? 0;
            // True when the tab exists, has at least one panel, puts the switcher first if it has
            // one, and has a switcher exactly when it holds more than one domain.
            bool switcherOk = def.Tab != null && count >= 1
                && (def.Switcher == null || def.Tab.Panels[0] == def.Switcher)
                && (def.Switcher != null) == (def.Domains.Count > 1);
            bool wantLayers = def.Current == def.LayerDomain;
            // The layer panel is expected as the last panel, and only while Current equals
            // LayerDomain.
            bool hasLayers = def.Tab != null && count >= 2 && def.Layers != null && def.Tab.Panels[count - 1] == def.Layers;
            report.Add("[TAB " + def.Title + ": " + (added ? "có" : "THIẾU") + ", "
                + ((def.Tab?.IsVisible ?? false) ? "hiện" : "tắt") + ", đang chọn " + def.Current + ", "
                + $"{count} panel{(switcherOk ? "" : ", THIẾU panel Lĩnh vực")}"
                + (wantLayers && !hasLayers ? ", THIẾU panel Layer" : "")
                + (!wantLayers && hasLayers ? ", THỪA panel Layer" : "")
                + "]");

            foreach (var domain in def.Domains)
            {
                if (domain.Sections.Count == 0)
                {
                    report.Add($"{domain.Title}: {domain.Panels.Count} panel");
                    continue;
                }
                // CurrentSection is switched to each section in turn so domain.Panels shows that
                // section's panels, then restored so the user's selection is unchanged.
                int keep = domain.CurrentSection;
                var parts = new List<string>();
                for (int i = 0; i < domain.Sections.Count; i++)
                {
                    domain.CurrentSection = i;
                    var panels = domain.Panels;
                    int items = panels.Sum(p => p.Source.Items.Count);
                    parts.Add($"{domain.Sections[i].Title} ({panels.Count - 1} panel, {items} mục)");
                }
                domain.CurrentSection = keep;
                report.Add(domain.Title + ": " + string.Join(" · ", parts));
            }
        }
        // The fixed tab is reported with its panel titles from _cadPanels.
        bool cadAdded = ribbon != null && _cadTab != null && ribbon.Tabs.Contains(_cadTab);
        report.Add($"[TAB {_cadTab?.Title ?? CadTabTitle}: {(cadAdded ? "có" : "THIẾU")}, {_cadPanels.Count} panel: {string.Join(" · ", _cadPanels.Select(p => p.Source.Title))}]");
        return string.Join(" | ", report);
    }

    /// <summary>Icon của nút Ribbon mang lệnh này (nhớ đệm theo lệnh).</summary>
    public static ImageSource? ImageFor(string command)
    {
        // Cached results, including null, are returned without searching again.
        if (ImageCache.TryGetValue(command, out var cached)) return cached;
        ImageSource? image = null;
        try
        {
            // The search covers every section's panels, not only the visible one, then the fixed
            // tab. It takes the first button whose command matches ignoring case and has any
            // image, preferring LargeImage.
            var button = Domains
                .SelectMany(d => d.Sections.Count != 0 ? d.Sections.SelectMany(s => s.Panels) : d.Panels)
                .Concat(_cadPanels)
                .SelectMany(p => Walk(p.Source.Items))
                .OfType<RibbonButton>()
                .FirstOrDefault(b => string.Equals(b.CommandParameter as string, command, StringComparison.OrdinalIgnoreCase)
                                     && (b.LargeImage ?? b.Image) != null);
            image = button?.LargeImage ?? button?.Image;
        }
        catch (System.Exception ex)
        {
            // A failure is logged, and the null result is cached like a miss.
            Log.Info("Không tìm được icon Ribbon cho " + command + ": " + ex.Message);
        }
        ImageCache[command] = image;
        return image;
    }

    /// <summary>Duyệt mọi mục, kể cả mục lồng trong hàng và nút chia.</summary>
    private static IEnumerable<RibbonItem> Walk(IEnumerable<RibbonItem> items)
    {
        // Depth-first walk where a parent comes before its children. Rows and split buttons are
        // expanded recursively, and every other item yields an empty collection.
        foreach (var item in items)
        {
            yield return item;
            IEnumerable<RibbonItem> children = item switch
            {
                RibbonRowPanel row => row.Items,
                RibbonSplitButton split => split.Items,
                _ => new RibbonItemCollection()
            };
            foreach (var child in Walk(children)) yield return child;
        }
    }

    /// <summary>Lệnh ZALDELIA theo nhóm: lĩnh vực (— mục) → panel → lệnh.</summary>
    internal static IEnumerable<(string Title, List<(string Panel, List<string> Commands)> Panels)> CommandGroups()
    {
        foreach (var d in Domains)
        {
            // A domain with sections gives one group per section, titled "domain — section"; a
            // domain without sections gives one group.
            var groups = d.Sections.Count != 0
                ? d.Sections.Select(s => (Title: d.Title + " — " + s.Title, s.Panels))
                : new[] { (Title: d.Title, d.Panels) };
            foreach (var (title, panels) in groups)
            {
                // Each panel's list keeps only ZALDELIA_ commands, each named once.
                yield return (title, panels.Select(p => (p.Source.Title, PanelCommands(p).Distinct().ToList())).ToList());
            }
        }
    }

    /// <summary>Mọi chỗ trên Ribbon có nút mang lệnh này ("Tab › Lĩnh vực › Panel").</summary>
    public static IReadOnlyList<string> PlacesOf(string command)
    {
        // A null or empty command gives an empty array, and an unknown command gives a new empty
        // list.
        if (string.IsNullOrEmpty(command)) return Array.Empty<string>();
        try
        {
            // The map is built on the first call after each Build. If building fails it becomes
            // empty, so later calls do not retry until the next Build resets it.
            _places ??= BuildPlaces();
        }
        catch (System.Exception ex)
        {
            Log.Error("Không tính được chỗ nút Ribbon của các lệnh", ex);
            _places = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }
        return _places.TryGetValue(command, out var places) ? places : new List<string>();
    }

    private static Dictionary<string, List<string>> BuildPlaces()
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in Tabs)
        {
            foreach (var domain in def.Domains)
            {
                // The head is the tab title, plus the domain title when the tab has more than one
                // domain.
                string head = def.Domains.Count > 1 ? Join(def.Title, domain.Title) : def.Title;
                if (domain.Sections.Count == 0)
                {
                    foreach (var panel in domain.Panels) AddPanel(head, panel);
                }
                else
                {
                    foreach (var section in domain.Sections)
                    {
                        foreach (var panel in section.Panels) AddPanel(Join(head, section.Title), panel);
                    }
                }
                // The layer panel is listed under the domain head, not under any section.
                if (domain.Key == def.LayerDomain && def.Layers != null) AddPanel(head, def.Layers);
            }
        }
        foreach (var panel in _cadPanels) AddPanel(CadTabTitle, panel);
        return map;

        // Turns line breaks into spaces and trims, so multi-line button captions become one-line
        // path parts.
        static string Clean(string? s) => (s ?? "").Replace('\n', ' ').Trim();

        static string Join(string head, string? part)
        {
            string tail = Clean(part);
            int cut = head.LastIndexOf(" › ", StringComparison.Ordinal);
            // A part that is empty, or equal ignoring case to the last part of head, is not added
            // again. Join("T › Survey", "survey") returns "T › Survey", and Join("", "X") returns
            // "X".
            if (tail.Length == 0 || string.Equals(cut < 0 ? head : head.Substring(cut + 3), tail, StringComparison.OrdinalIgnoreCase))
                return head;
            return head.Length != 0 ? head + " › " + tail : tail;
        }

        void AddPanel(string head, RibbonPanel panel)
        {
            // A panel without a Source adds nothing.
            if (panel.Source == null) return;
            string at = Join(head, panel.Source.Title);
            bool more = false;
            foreach (var item in panel.Source.Items)
            {
                // Once a RibbonPanelBreak is seen, the items after it are labelled as being in the
                // expanded part.
                if (item is RibbonPanelBreak) more = true;
                else AddItem(item, more ? at + " › ▾ mở rộng" : at);
            }
        }

        void AddItem(RibbonItem item, string at)
        {
            switch (item)
            {
                // Row contents keep the label of the panel that holds the row.
                case RibbonRowPanel row:
                    foreach (var child in row.Items) AddItem(child, at);
                    break;
                // Items of a split button get the split's caption plus " ▾". This case comes
                // before the command case, so the split itself, whose CommandParameter copies its
                // first item's, is not recorded twice.
                case RibbonSplitButton split:
                    foreach (var child in split.Items) AddItem(child, Join(at, split.Text) + " ▾");
                    break;
                // Only string parameters that start exactly with "ZALDELIA_", case-sensitive, are
                // recorded, and a location is kept once per command.
                case RibbonCommandItem { CommandParameter: string cmd } when cmd.StartsWith("ZALDELIA_", StringComparison.Ordinal):
                    if (!map.TryGetValue(cmd, out var list)) map[cmd] = list = new List<string>();
                    if (!list.Contains(at)) list.Add(at);
                    break;
            }
        }
    }

    /// <summary>Tên lĩnh vực có nút mang lệnh này, hoặc null.</summary>
    internal static string? DomainTitleOf(string command)
    {
        // Returns the first matching domain in registration order, or null. Fixed-tab panels are
        // not searched.
        if (string.IsNullOrEmpty(command)) return null;
        foreach (var domain in Domains)
        {
            var panels = domain.Sections.Count != 0 ? domain.Sections.SelectMany(s => s.Panels) : domain.Panels;
            if (panels.SelectMany(PanelCommands).Any(c => string.Equals(c, command, StringComparison.OrdinalIgnoreCase)))
                return domain.Title;
        }
        return null;
    }

    /// <summary>Nội dung tooltip đầu tiên (không rỗng) của nút mang lệnh này.</summary>
    internal static string TooltipOf(string command) =>
        Domains
            .SelectMany(d => d.Sections.Count != 0 ? d.Sections.SelectMany(s => s.Panels) : d.Panels)
            .Concat(_cadPanels)
            .SelectMany(p => Walk(p.Source.Items))
            .OfType<RibbonButton>()
            .Where(b => string.Equals(b.CommandParameter as string, command, StringComparison.OrdinalIgnoreCase))
            .Select(b => (b.ToolTip as RibbonToolTip)?.Content as string ?? "")
            .FirstOrDefault(t => t.Length > 0) ?? "";

    /// <summary>
    /// Split buttons are skipped because their CommandParameter repeats their first item's, which
    /// Walk yields anyway. The "ZALDELIA_" prefix check is case-sensitive.
    /// </summary>
    private static IEnumerable<string> PanelCommands(RibbonPanel p) =>
        Walk(p.Source.Items)
            .OfType<RibbonCommandItem>()
            .Where(b => b is not RibbonSplitButton)
            .Select(b => b.CommandParameter as string)
            .OfType<string>()
            .Where(c => c.StartsWith("ZALDELIA_", StringComparison.Ordinal));

    /// <summary>Trạng thái Ribbon lưu trong cấu hình "ribbon".</summary>
    public sealed class UiState
    {
        /// <summary>
        /// Set once LoadState has run its one-time cleanup.
        /// </summary>
        public bool Layout56 { get; set; }

        /// <summary>
        /// Single saved domain in the legacy layout. LoadState moves it into Domains and clears it.
        /// </summary>
        public string Domain { get; set; } = "";

        /// <summary>
        /// Tab key mapped to the chosen domain key.
        /// </summary>
        public Dictionary<string, string> Domains { get; set; } = new();

        /// <summary>
        /// Domain key mapped to the section index, used only when the title lookup finds nothing.
        /// </summary>
        public Dictionary<string, int> Sections { get; set; } = new();

        /// <summary>
        /// Domain key mapped to the section title, tried first when restoring.
        /// </summary>
        public Dictionary<string, string> SectionTitles { get; set; } = new();

        /// <summary>
        /// Keys of hidden tabs. SetTabVisible keeps each key here at most once.
        /// </summary>
        public List<string> HiddenTabs { get; set; } = new();
    }

    /// <summary>
    /// One shared instance serves every button. CanExecute is always true, and the event accessors
    /// do nothing because that answer never changes.
    /// </summary>
    private sealed class CommandHandler : ICommand
    {
        public static readonly CommandHandler Instance = new();

        /// <summary>Nhận nút Ribbon (lấy CommandParameter) hoặc chuỗi lệnh, rồi gửi lệnh cho AutoCAD.</summary>
        public void Execute(object? parameter)
        {
            // The parameter may be the ribbon item itself, whose CommandParameter is read, or a
            // plain command string.
            string? cmd = parameter switch
            {
                RibbonCommandItem c => c.CommandParameter as string,
                string s => s,
                _ => null
            };
            // A missing or empty command is logged with the parameter's type, and nothing is sent.
            if (string.IsNullOrEmpty(cmd))
            {
                Log.Info($"Ribbon: nút không mang lệnh ({parameter?.GetType().Name ?? "null"})");
                return;
            }
            try
            {
                // A failure to send is logged instead of being thrown back into the ribbon.
                AcadCommand.Send(cmd);
            }
            catch (System.Exception ex)
            {
                Log.Error("Ribbon: không gửi được lệnh " + cmd, ex);
            }
        }

        public bool CanExecute(object? parameter) => true;

        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }

    internal sealed class SectionHandler : ICommand
    {
        public static readonly SectionHandler Instance = new();

        /// <summary>Tham số "lĩnh vực|số mục" — một tab nhiều lĩnh vực, mỗi lĩnh vực nhớ mục đang dùng.</summary>
        public void Execute(object? parameter)
        {
            if (parameter is not RibbonToggleButton { CommandParameter: string spec }) return;
            // A spec such as "abc|2" gives key "abc" and index 2. Any other shape or a non-numeric
            // index is ignored.
            var parts = spec.Split('|');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int index)) return;
            var key = parts[0];
            try
            {
                var domain = Domains.FirstOrDefault(d => d.Key == key);
                if (domain == null) return;
                // The index is stored as given. ShowDomain clamps it only when reading the section
                // title to save.
                domain.CurrentSection = index;
                ShowDomain(key);
            }
            catch (System.Exception ex)
            {
                Log.Error("Không chuyển được mục " + spec, ex);
            }
        }

        public bool CanExecute(object? parameter) => true;

        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }

    /// <summary>Nút trong panel "Lĩnh vực": hiện lĩnh vực được chọn và chạy phần kích hoạt của nó.</summary>
    private sealed class DomainHandler : ICommand
    {
        public static readonly DomainHandler Instance = new();

        public void Execute(object? parameter)
        {
            if (parameter is not RibbonToggleButton { CommandParameter: string key }) return;
            try
            {
                ShowDomain(key);
                // OnActivate runs after the panels are shown, and only through this handler, not
                // on Build or on tab activation.
                Domains.FirstOrDefault(d => d.Key == key)?.OnActivate?.Invoke();
            }
            catch (System.Exception ex)
            {
                Log.Error("Không chuyển được lĩnh vực " + key, ex);
            }
        }

        public bool CanExecute(object? parameter) => true;

        public event EventHandler? CanExecuteChanged { add { } remove { } }

    }
}
