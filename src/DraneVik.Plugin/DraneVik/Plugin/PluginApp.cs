/*
 * Starts the add-in when the CAD host loads it, and stops its snap overrules when the host unloads
 * it. Initialize runs a fixed sequence of start-up steps. Each step is wrapped in Safe, so a step
 * that throws is logged and the remaining steps still run. Tabs, palettes, guide topics and
 * reference catalogs are registered first; after that the ribbon is built, watchers start, and the
 * update, activation and feedback steps run last. The update check runs on a background task and
 * passes its result to Idle handlers through two static version fields.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Feedback;
using DraneVik.Plugin.Core.Licensing;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.Passport;
using DraneVik.Plugin.Features.Passport.UI;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.UI;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.MineRoad;
using DraneVik.Plugin.Features.Scene3D;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.UI;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.Geology.Exploration;
using DraneVik.Plugin.Features.Geology.Drift;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.UI;
using DraneVik.Plugin.Features.Learning;
using DraneVik.Plugin.Features.Cartography;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Layers.UI;
using DraneVik.Plugin.Features.Text;
using DraneVik.Plugin.Features.Utilities;
using DraneVik.Plugin.Features.Tables;
using DraneVik.Plugin.Features.Blasting;
using DraneVik.Plugin.UI;
using DraneVik.Plugin.UI.FloatBar;

namespace DraneVik.Plugin
{
    /// <summary>
    /// The assembly names no command class, so the host registers the commands of every class; as
    /// an extension application, the host calls Initialize on load and Terminate on unload.
    /// </summary>
    public class PluginApp : IExtensionApplication
    {
        /// <summary>
        /// Newer version found by the background check and not yet shown. It is set on a worker
        /// task and cleared by ShowUpdateNotice once a document is available to write to.
        /// </summary>
        private static Version _pendingNotice;
        /// <summary>
        /// Written only in StartUpdateNotice, before ShowWhatsNew is attached to Idle.
        /// </summary>
        private static Version _whatsNewAfter;   // bản vừa nâng cấp từ (null nếu không phải lần đầu sau nâng cấp)

        /// <summary>
        /// AssemblyResolver and UiThread run outside Safe and come first, so an exception there
        /// stops all later steps. The ribbon build depends on the result of the tab-registration
        /// step.
        /// </summary>
        public void Initialize()
        {
            AssemblyResolver.Register();
            UiThread.Capture();                     // ghi nhận luồng UI
            // Luôn phải có: khóa kích hoạt
            Safe("Khóa kích hoạt", LicenseGuard.Register);
            // Safe returns false on an exception; only the ribbon-registration result is kept and
            // checked later.
            Safe("Canh giao diện", ThemeGuard.Register);

            // Đăng ký các tab Ribbon ZALDELIA và các bảng dùng chung.
            bool ribbonOk = Safe("Đăng ký tab Ribbon / bảng ZALDELIA", () =>
            {
                // A domain takes its panels either as a builder delegate, such as
                // PassportRibbon.BuildPanels, or as a list already built by a Sections call. The
                // ventilation domain gets only placeholder buttons from Upcoming.
                RibbonBuilder.RegisterTab(new RibbonTabDef("hamlo", "ZALDELIA Hầm lò", "hamlo", new[]
                {
                    new RibbonDomain("hamlo", "Hầm lò", "tunnel", PassportRibbon.BuildPanels),
                    new RibbonDomain("thonggio", "Thông gió", "fan", () => Upcoming(
                        ("Thông gió (đang phát triển)", new[] { ("Sơ đồ\nthông gió", "Vẽ sơ đồ mạng gió, chiều gió, công trình thông gió."),
                                                                 ("Tính toán\nlưu lượng", "Tính lưu lượng, hạ áp, phân phối gió.") })))
                }));
                // The map and survey domains each pass a lambda that opens the palette under their
                // own key. The bando key has no Register call of its own and is aliased to lothien
                // below.
                RibbonBuilder.RegisterTab(new RibbonTabDef("tracdia", "ZALDELIA Bản đồ", "bando", new[]
                {
                    new RibbonDomain("bando", "Bản đồ", "mapsheet", SurveyRibbon.MapSections(),
                        () => ZaldeliaPalette.Show("bando")),
                    new RibbonDomain("tracdia", "Trắc địa", "theodolite", SurveyRibbon.Sections(),
                        () => ZaldeliaPalette.Show("tracdia"))
                }));
                // Both domains here reach the lothien surface palette: khoiluong through the alias
                // below, and lothien directly.
                RibbonBuilder.RegisterTab(new RibbonTabDef("lothien", "ZALDELIA Khối lượng", "khoiluong", new[]
                {
                    new RibbonDomain("khoiluong", "Khối lượng", "volume", OpenPitRibbon.VolumeSections(),
                        () => ZaldeliaPalette.Show("khoiluong")),
                    new RibbonDomain("lothien", "Thiết kế mỏ", "pit", OpenPitRibbon.Sections(),
                        () => ZaldeliaPalette.Show("lothien"))
                }));
                // The geology domain passes no palette delegate, unlike the map, volume and print
                // domains.
                RibbonBuilder.RegisterTab(new RibbonTabDef("diachat", "ZALDELIA Địa chất", "diachat", new[]
                {
                    new RibbonDomain("diachat", "Địa chất", "strata", GeologyRibbon.Sections())
                }));
                // LayerDomain is set to the tools domain, whose panels come from
                // LayerRibbon.BuildPanels.
                RibbonBuilder.RegisterTab(new RibbonTabDef("tienich", "ZALDELIA Tiện ích", "print", new[]
                {
                    new RibbonDomain("print", "In ấn", "pdf", PrintRibbonTab.BuildPanels,
                        () => ZaldeliaPalette.Show("print")),
                    new RibbonDomain("tienich", "Công cụ", "layer", LayerRibbon.BuildPanels)
                }) { LayerDomain = "tienich" });
                // Each palette is registered with a factory delegate rather than an instance, so
                // no panel is constructed during this step.
                ZaldeliaPalette.Register("print", "In ấn", () => new PrintPanel());
                ZaldeliaPalette.Register("lothien", "Bề mặt", () => new OpenPitPanel());
                ZaldeliaPalette.Register("tracdia", "Trắc địa", () => new SurveyPanel());
                // Points the bando and khoiluong keys at the lothien registration, since neither
                // of them has its own Register call.
                ZaldeliaPalette.Alias("bando", "lothien");
                ZaldeliaPalette.Alias("khoiluong", "lothien");
            });

            // Hướng dẫn — đăng ký trước khi dựng Ribbon để nút Hướng dẫn luôn mở được
            Safe("Đăng ký bài Hướng dẫn", () =>
            {
                GuideRegistry.Register(GeneralGuide.Intro());
                GuideRegistry.Register(LicenseGuide.Topics());
                GuideRegistry.Register(GeneralGuide.More());
                GuideRegistry.Register(PrintGuide.Topics());
                GuideRegistry.Register(OpenPitGuide.Topics());
                GuideRegistry.Register(OpenPitExtraGuide.Topics());
                GuideRegistry.Register(Scene3DGuide.Topics());
                GuideRegistry.Register(SlopeTaluyGuide.Topics());
                GuideRegistry.Register(VolumeDesignGuide.Topics());
                GuideRegistry.Register(BenchEdgeGuide.Topics());
                GuideRegistry.Register(Plan3DGuide.Topics());
                GuideRegistry.Register(TrenchGuide.Topics());
                GuideRegistry.Register(BenchPlanGuide.Topics());
                GuideRegistry.Register(BenchChooseGuide.Topics());
                GuideRegistry.Register(MineRoadGuide.Topics());
                GuideRegistry.Register(SurfaceStyleGuide.Topics());
                GuideRegistry.Register(ChartGuide.Topics());
                GuideRegistry.Register(SurveyGuide.Topics());
                GuideRegistry.Register(SurveyExtraGuide.Topics());
                GuideRegistry.Register(CartographyGuide.Topics());
                GuideRegistry.Register(GeologyGuide.Topics());
                GuideRegistry.Register(ReserveGuide.Topics());
                GuideRegistry.Register(ExplorationGuide.Topics());
                GuideRegistry.Register(DriftGeologyGuide.Topics());
                GuideRegistry.Register(PassportGuide.Topics());
                GuideRegistry.Register(LayerGuide.Topics());
                GuideRegistry.Register(TextGuide.Topics());
                GuideRegistry.Register(UtilitiesGuide.Topics());
                GuideRegistry.Register(TablesGuide.Topics());
                GuideRegistry.Register(CommandGuide.Topics());
                GuideRegistry.Register(BlastingGuide.Topics());

                // Runs after every Register call above because it works on topics already in the
                // registry. It receives two group titles, RibbonBuilder.DomainTitleOf as a lookup,
                // and a function that returns Khối lượng for Lộ thiên and null for any other
                // title.
                GuideRegistry.MoveByCommand(new[] { "Lộ thiên", "Trắc địa" }, RibbonBuilder.DomainTitleOf, d => d == "Lộ thiên" ? "Khối lượng" : null);
            });

            // Căn cứ kỹ thuật
            Safe("Đăng ký căn cứ kỹ thuật", () =>
            {
                // Each source adds its clauses before its topics. The reserve, exploration and
                // drift guide classes supply both the guide topics above and the reference entries
                // here.
                RefCatalog.Register(SurveyReferences.Clauses());
                RefCatalog.Register(SurveyReferences.Topics());
                RefCatalog.Register(OpenPitReferences.Clauses());
                RefCatalog.Register(OpenPitReferences.Topics());
                RefCatalog.Register(GeologyReferences.Clauses());
                RefCatalog.Register(GeologyReferences.Topics());
                RefCatalog.Register(ReserveGuide.Clauses());
                RefCatalog.Register(ReserveGuide.RefTopics());
                RefCatalog.Register(ExplorationGuide.Clauses());
                RefCatalog.Register(ExplorationGuide.RefTopics());
                RefCatalog.Register(DriftGeologyGuide.Clauses());
                RefCatalog.Register(DriftGeologyGuide.RefTopics());
                RefCatalog.Register(MineRoadReferences.Clauses());
                RefCatalog.Register(MineRoadReferences.Topics());
                // Validate runs once every source is in. Each message it returns is logged at info
                // level and does not fail this step, so Safe still reports success.
                foreach (var loi in RefCatalog.Validate())
                    Log.Info("Căn cứ kỹ thuật: " + loi);
            });

            // Chỉ dựng Ribbon khi đã đăng ký được các tab.
            if (ribbonOk) Safe("Dựng Ribbon", RibbonBuilder.Initialize);
            // Each watcher and overrule starts in its own Safe call, so one that fails to start
            // does not stop the ones after it.
            Safe("Theo dõi layer", LayerWatch.Start);
            Safe("Theo dõi bề mặt", SurfaceService.Start);
            // A locked ZALDELIA_HOC command makes the lambda return without starting anything and
            // without logging. The elevation tip below is gated the same way on ZALDELIA_GOIYZ.
            Safe("Học thực hành", () => { if (!FeatureGate.CommandLocked("ZALDELIA_HOC")) LearningCommands.Initialize(); });
            Safe("Thanh nổi", FloatBarWindow.StartupRestore);                  // khôi phục thanh nổi đã để khi mở lại
            Safe("Điểm cos tự cập nhật", CosAutoUpdater.Start);
            Safe("Taluy tự vẽ lại", TaluyAutoUpdater.Start);
            // Of everything started here, only this overrule and the tag-snap overrule are stopped
            // again in Terminate.
            Safe("Bắt điểm cos", CosOsnapOverrule.Start);
            Safe("Bắt điểm nhãn", TagSnapOverrule.Start);
            Safe("Gợi ý cao độ", () => { if (!FeatureGate.CommandLocked("ZALDELIA_GOIYZ")) ElevationTip.Start(); });
            Safe("Khung diện tích tự cập nhật", AreaFrameUpdater.Start);
            Safe("Nguồn đo điểm cos", SourceWatch.Start);
            {
                // With no active document the null-conditional skips the load message silently;
                // that message is never retried later.
                var accdoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                accdoc?.Editor.WriteMessage("\n[ZALDELIA CAD] Plugin 2.19.1 đã nạp — " +
                    "5 tab Ribbon ZALDELIA (Hầm lò, Bản đồ, Khối lượng, Địa chất, Tiện ích). Hướng dẫn: ZALDELIA_HUONGDAN\n");
            }

            // Kiểm tra cập nhật nền: nếu có bản mới thì hiện thông báo khi AutoCAD rảnh
            Safe("Kiểm tra cập nhật", StartUpdateNotice);
            // Nhắc kích hoạt
            Safe("Kiểm tra kích hoạt", LicenseGuard.StartupCheck);
            // Góp ý: gửi lại các góp ý còn tồn
            Safe("Gửi góp ý tồn", FeedbackCommands.StartupFlush);
        }

        // Một tính năng hỏng không làm sập cả plugin.
        private static bool Safe(string what, Action step)
        {
            // The step name reaches only the log, not the command line, so a failed feature is
            // visible only there.
            try { step(); return true; }
            catch (Exception ex) { Log.Error("Lỗi khởi tạo plugin: " + what, ex); return false; }
        }

        // Kiểm tra cập nhật ở luồng nền; có bản mới thì "cắm cờ đợi" đến lúc Idle để báo.
        private static void StartUpdateNotice()
        {
            // "Có gì mới": nếu bản đang chạy khác lần cuối đã dùng → vì vừa nâng cấp
            try
            {
                // UpdatedFrom is given the last run version, whether LastCheck was ever set, the
                // running version and the versions that have embedded notes. It returns the
                // version upgraded from, or null.
                var stg = Updater.LoadSettings();
                _whatsNewAfter = UpdateNotice.UpdatedFrom(
                    stg.LastRunVersion, stg.LastCheck != default,
                    Updater.Current, UpdateNotice.EmbeddedNotes().Select(n => n.Version));
                if (_whatsNewAfter != null)
                    Application.Idle += ShowWhatsNew;
                // The running version is stored after UpdatedFrom has read the old value, so the
                // next start compares against this version and the notice is not repeated. If
                // reading or saving fails, the error is logged and the background check below
                // still starts.
                if (stg.LastRunVersion != "2.19.1")
                    Updater.Change(s => s.LastRunVersion = "2.19.1");
            }
            catch (Exception ex) { Log.Error("Không đọc được bản chạy lần trước", ex); }

            // The network check runs on a thread-pool task, so Initialize returns without waiting
            // for it.
            System.Threading.Tasks.Task.Run(async () =>
            {
                var moi = await Updater.CheckInBackgroundAsync();
                if (moi == null) return;                       // đang có bản mới nhất, lỗi mạng, hoặc bỏ qua
                // The version is stored before the post, so the Idle handler attached on the UI
                // thread finds it already set.
                _pendingNotice = moi;
                // luôn trên luồng UI: cờ + gắn handler Idle (đăng ký Idle ngoài luồng UI là vô nghĩa)
                UiThread.Post(() => Application.Idle += ShowUpdateNotice);
            });
        }

        // Thông báo ngắn một lần khi mở CAD lần đầu sau nâng cấp — chỉ ra ZALDELIA_COGIMOI
        private static void ShowWhatsNew(object sender, EventArgs e)
        {
            // Until a document is active the handler returns and stays attached, so it is retried
            // on every Idle event. It detaches before writing, so it writes at most once.
            if (Application.DocumentManager.MdiActiveDocument == null) return;
            Application.Idle -= ShowWhatsNew;
            try
            {
                if (_whatsNewAfter == null) return;
                Log.Info($"Có gì mới: vừa cập nhật {_whatsNewAfter} → 2.19.1");
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    "\n[ZALDELIA CAD] Đã cập nhật lên bản 2.19.1 — xem thay đổi: tab ZALDELIA CAD → \"Có gì mới\" (hoặc gõ ZALDELIA_COGIMOI).\n");
            }
            catch (Exception ex) { Log.Error("Không hiện được cửa sổ Có gì mới", ex); }
        }

        // Có bản mới nhưng CAD chưa mở bản vẽ (document null) → chưa hiện, đợi lên bản vẽ rồi thử lại
        private static void ShowUpdateNotice(object sender, EventArgs e)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Returning while either value is null keeps the handler attached. Once both are set,
            // it detaches and clears the field before doing anything else, so a pending version is
            // handled only once.
            if (_pendingNotice == null || doc == null) return;
            Application.Idle -= ShowUpdateNotice;
            var v = _pendingNotice; _pendingNotice = null;
            try
            {
                // The ribbon mark and this command-line message always happen once a notice is
                // taken. The skip, snooze and notify settings limit only the tray and the dialog
                // below.
                RibbonBuilder.MarkUpdate(v);
                doc.Editor.WriteMessage(
                    $"\n[ZALDELIA CAD] Đã có bản mới {v} (đang dùng 2.19.1) — " +
                    $"bấm tab ZALDELIA CAD ● → \"Có bản {v}\", Hướng dẫn → thẻ Thông tin, hoặc gõ ZALDELIA_CAPNHAT để xem và cài.\n");

                // Chống spam: người dùng từng bỏ qua phiên bản này, hoặc đã hoãn → không làm phiền
                Updater.Settings s = Updater.LoadSettings();
                // Combines the current and new versions, the notify setting, the skipped version,
                // the snooze time and the local clock into a NoticeKind. The result is logged
                // before it is acted on.
                NoticeKind kind = UpdateNotice.Decide(Updater.Current, v, s.Notify, s.SkippedVersion, s.SnoozeUntil, DateTime.Now);
                Log.Info($"Nhắc bản mới {v}: {kind}");
                if (kind == NoticeKind.None) return;

                // Any kind other than None shows the tray entry; the flag is true only for Tray.
                // Dialog also opens the update window.
                UpdateTray.Show(v, kind == NoticeKind.Tray);
                if (kind == NoticeKind.Dialog) UpdateWindow.Run(true);
            }
            catch (Exception ex) { Log.Error("Không hiện được thông báo cập nhật", ex); }
        }

        /// <summary>
        /// Only the two snap overrules are stopped here; none of the other watchers started in
        /// Initialize are stopped.
        /// </summary>
        public void Terminate()
        {
            CosOsnapOverrule.Stop();
            TagSnapOverrule.Stop();
        }

        /// <summary>Các mục sắp có, bày ra để người dùng thấy và chờ.</summary>
        private static IReadOnlyList<RibbonPanel> Upcoming(params (string Title, (string Label, string Tip)[] Items)[] panels) =>
            panels.Select(p => RibbonBuilder.Panel(p.Title, p.Items.Select(f => RibbonBuilder.Upcoming(f.Label, f.Tip, "soon")).ToArray()))
                  .ToList();
    }
}
