/*
 * Registers the AutoCAD commands for control points, drifts, profiles, open-pit work, maps,
 * network adjustment and measurement sources, and hands each one to a controller, a service or a
 * dialog. Every command body goes through Run, which supplies the active document. Most bodies
 * call Refresh on the shared controller first, so C.All and C.Status reflect the current drawing
 * before any dialog or service reads them. The adjustment commands share one project per drawing
 * through Latest and OpenAdjust. Imported projects are renamed to an unused name before they open.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.UI;
using DraneVik.Plugin.Core;
using AppDoc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Toàn bộ khai báo lệnh AutoCAD của tính năng, gồm:
///   ZALDELIA_TD_MOC (bảng điều khiển) · HETOADO · THEMMOC · SUAMOC · XOAMOC · ZOOMMOC · VEMOC · NHAPMOC · XUATMOC
///   ZALDELIA_TD_VELO · XOALO · ZOOMLO · LO · METLO · CHOHUONG · DINHHUONG (đấu tren/dưới) · CHUYENCAO
/// </summary>
public class SurveyCommands
{
    /// <summary>
    /// Shorthand for the single controller instance. Its state, including the point list read
    /// through C.All and the Status text, is shared by every command in this class and across
    /// documents, which is why bodies refresh it for the document at hand first.
    /// </summary>
    private static SurveyController C => SurveyController.Instance;

    /// <summary>
    /// The argument CommandGuard passes is discarded. The body instead receives MdiActiveDocument,
    /// read when the guarded lambda executes. The name given here is the same string as the
    /// CommandMethod attribute.
    /// </summary>
    private static void Run(string name, System.Action<AppDoc> body) =>
        CommandGuard.Run(name, _ => body(Application.DocumentManager.MdiActiveDocument));

    [CommandMethod("ZALDELIA_TD_MOC")]
    public void Panel() => Run("ZALDELIA_TD_MOC", d =>
    {
        // Refresh comes before the palette is shown, the same order most commands below follow.
        C.Refresh(d);
        // Bấm lệnh là lên bảng.
        ZaldeliaPalette.Show("tracdia");
    });

    // ---------------------------------------------------------- chỉnh tay trên bảng

    [CommandMethod("ZALDELIA_TD_HETOADO")] public void EditSystem() => Run("ZALDELIA_TD_HETOADO", C.EditSystem);
    [CommandMethod("ZALDELIA_TD_THEMMOC")] public void Add() => Run("ZALDELIA_TD_THEMMOC", d =>
    {
        // Ưu tiên bấm trên bản vẽ; Enter để trống = rơi về bảng nhập tay.
        var op = new PromptPointOptions("\nBấm vị trí mốc trên bản vẽ (Enter = nhập toạ độ tay): ") { AllowNone = true };
        // AllowNone lets Enter return PromptStatus.None, which is distinct from Cancel. The picked
        // point comes back in UCS coordinates.
        var r = d.Editor.GetPoint(op);
        if (r.Status == PromptStatus.Cancel) return; // huỷ là dừng hẳn, không mở bảng bồi
        // Seed stays null when Enter was pressed, so C.Add receives no starting coordinates.
        Logic.ControlPoint? seed = null;
        if (r.Status == PromptStatus.OK)
        {
            // Converts UCS to WCS. For example, with a UCS moved to origin (100,200,0) and not
            // rotated, a pick at (5,5,0) becomes (105,205,0), giving N = 205 and E = 105.
            var wcs = r.Value.TransformBy(d.Editor.CurrentUserCoordinateSystem);
            // Northing comes from Y and easting from X. A Z within 1e-9 of zero is stored as no
            // height, so a pick on the drawing plane leaves H null, and so does a true elevation
            // of 0.
            seed = new Logic.ControlPoint { N = wcs.Y, E = wcs.X, H = System.Math.Abs(wcs.Z) > 1e-9 ? wcs.Z : null };
        }
        C.Add(d, seed);
    });
    [CommandMethod("ZALDELIA_TD_SUAMOC")] public void Edit() => Run("ZALDELIA_TD_SUAMOC", C.Edit);
    [CommandMethod("ZALDELIA_TD_XOAMOC")] public void Delete() => Run("ZALDELIA_TD_XOAMOC", C.Delete);
    [CommandMethod("ZALDELIA_TD_ZOOMMOC")] public void Zoom() => Run("ZALDELIA_TD_ZOOMMOC", C.Zoom);
    /// <summary>
    /// Drawing all points refreshes the controller first, so DrawAll works from the current
    /// drawing's list.
    /// </summary>
    [CommandMethod("ZALDELIA_TD_VEMOC")] public void Draw() => Run("ZALDELIA_TD_VEMOC", d => { C.Refresh(d); C.DrawAll(d); });
    /// <summary>
    /// Only import and read-from-drawing reopen the palette afterwards. Export and the tool
    /// commands leave it as it is.
    /// </summary>
    [CommandMethod("ZALDELIA_TD_NHAPMOC")] public void Import() => Run("ZALDELIA_TD_NHAPMOC", d => { C.Refresh(d); C.ImportFile(d); ZaldeliaPalette.Show("tracdia"); });
    [CommandMethod("ZALDELIA_TD_XUATMOC")] public void Export() => Run("ZALDELIA_TD_XUATMOC", d => { C.Refresh(d); C.ExportFile(d); });
    [CommandMethod("ZALDELIA_TD_DOCMOC")] public void Read() => Run("ZALDELIA_TD_DOCMOC", d => { C.Refresh(d); SurveyTools.ReadFromDrawing(d); ZaldeliaPalette.Show("tracdia"); });
    [CommandMethod("ZALDELIA_TD_GHITOADO")] public void Label() => Run("ZALDELIA_TD_GHITOADO", d => { C.Refresh(d); SurveyTools.LabelCoordinates(d); });
    /// <summary>
    /// UsePickSet makes objects selected before the command available to CoordinateTable.
    /// </summary>
    [CommandMethod("ZALDELIA_TD_BANGTOADO", CommandFlags.UsePickSet)] public void Table() => Run("ZALDELIA_TD_BANGTOADO", d => { C.Refresh(d); SurveyTools.CoordinateTable(d); });
    [CommandMethod("ZALDELIA_TD_NGHICH")] public void Inverse() => Run("ZALDELIA_TD_NGHICH", d => { C.Refresh(d); SurveyTools.Inverse(d); });
    [CommandMethod("ZALDELIA_TD_THUAN")] public void Forward() => Run("ZALDELIA_TD_THUAN", d => { C.Refresh(d); SurveyTools.Forward(d); });

    /// <summary>Giao hội.</summary>
    [CommandMethod("ZALDELIA_TD_GIAOHOI")]
    public void Intersect() => Run("ZALDELIA_TD_GIAOHOI", d =>
    {
        C.Refresh(d);
        // Đưa mốc SẴN CÓ trong sổ đo vào danh sách điểm gốc: chỉ cần chọn điểm, không gõ tay toạ độ.
        var cp = Features.Survey.UI.IntersectionDialog.Show(C.All);
        // A null result means the dialog was closed without producing a point, and nothing is
        // written.
        if (cp == null) return;
        // Looks up by name. When a point of that name exists, declining the prompt stops the
        // command. Otherwise Upsert receives the existing name, or null for a new point, and zooms
        // to it.
        var ex = SurveyStore.Find(d.Database, cp.Name);
        if (ex != null && !Core.Dialogs.Ask($"Đã có mốc {cp.Name} — ghi đè toạ độ?")) return;
        C.Upsert(d, cp, ex?.Name, zoom: true);
        // Cả câu này vào dòng lệnh.
        C.Status = $"Đã thêm {cp.Name}: X = {cp.N:0.000}, Y = {cp.E:0.000} ({cp.Note}).";
        d.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
    });

    /// <summary>Chuyển toạ độ địa phương ⇄ bản vẽ. Tham số lưu trong bản vẽ.</summary>
    [CommandMethod("ZALDELIA_TD_CHUYENDOI")]
    public void ConvertCoords() => Run("ZALDELIA_TD_CHUYENDOI", d =>
    {
        // The dialog starts from the coordinate system and local parameters stored in the drawing.
        // Null means cancelled, so SaveLocal only runs on a confirmed result.
        var r = Features.Survey.UI.ConvertDialog.Show(SurveyStore.GetSystem(d.Database), SurveyStore.GetLocal(d.Database));
        if (r == null) return;
        SurveyStore.SaveLocal(d.Database, r);
        C.Status = $"Đã lưu tham số \"{r.Name}\" vào bản vẽ ({r.Points} điểm trùng).";
    });

    // ---------------------------------------------------------- kiểm tra

    [CommandMethod("ZALDELIA_TD_LO")]
    public void DriftPanel() => Run("ZALDELIA_TD_LO", d =>
    {
        C.Refresh(d);
        ZaldeliaPalette.Show("tracdia");
        // Switches the palette to its drift view only after the palette has been shown.
        Features.Survey.UI.SurveyPanel.ShowDrifts();
    });
    [CommandMethod("ZALDELIA_TD_LOMOI")]
    public void NewDrift() => Run("ZALDELIA_TD_LOMOI", d =>
    {
        C.Refresh(d);
        // The new drift is created before the palette is shown.
        DriftService.NewDrift(d);
        ZaldeliaPalette.Show("tracdia");
        Features.Survey.UI.SurveyPanel.ShowDrifts();
    });
    [CommandMethod("ZALDELIA_TD_GUONG")]
    public void Face() => Run("ZALDELIA_TD_GUONG", d =>
    {
        C.Refresh(d);
        DriftService.MeasureFace(d);
    });
    [CommandMethod("ZALDELIA_TD_SUAGUONG")]
    public void EditFaces() => Run("ZALDELIA_TD_SUAGUONG", d =>
    {
        C.Refresh(d);
        DriftService.EditFaces(d);
    });
    [CommandMethod("ZALDELIA_TD_VELO")]
    public void RedrawDrift() => Run("ZALDELIA_TD_VELO", d =>
    {
        C.Refresh(d);
        // AppendKeywordsToMessage is off because the prompt text already lists the keywords.
        // AllowNone lets Enter take the default.
        var op = new PromptKeywordOptions("\nVẽ lại [Mot/Tatca] <Mot>: ") { AllowNone = true };
        op.AppendKeywordsToMessage = false;
        op.Keywords.Add("Mot"); op.Keywords.Add("Tatca");
        var r = d.Editor.GetKeywords(op);
        if (r.Status == PromptStatus.Cancel) return;
        // The whole set is redrawn only when OK comes back with "Tatca". Enter (None) or "Mot"
        // redraws one.
        DriftService.Redraw(d, r.Status == PromptStatus.OK && r.StringResult == "Tatca");
    });
    /// <summary>
    /// Delete, zoom and report pass the service method straight to Run, without a controller
    /// refresh.
    /// </summary>
    [CommandMethod("ZALDELIA_TD_XOALO")] public void DeleteDrift() => Run("ZALDELIA_TD_XOALO", DriftService.Delete);
    [CommandMethod("ZALDELIA_TD_ZOOMLO")] public void ZoomDrift() => Run("ZALDELIA_TD_ZOOMLO", DriftService.Zoom);
    [CommandMethod("ZALDELIA_TD_METLO")] public void Report() => Run("ZALDELIA_TD_METLO", DriftService.Report);
    [CommandMethod("ZALDELIA_TD_CHOHUONG")] public void Direction() => Run("ZALDELIA_TD_CHOHUONG", d => { C.Refresh(d); DirectionService.Run(d); });
    /// <summary>Đấu tren/dưới.</summary>
    [CommandMethod("ZALDELIA_TD_DINHHUONG")] public void Orient() => Run("ZALDELIA_TD_DINHHUONG", d => { C.Refresh(d); OrientService.Run(d); });
    [CommandMethod("ZALDELIA_TD_CHUYENCAO")] public void HeightDown() => Run("ZALDELIA_TD_CHUYENCAO", d => { C.Refresh(d); HeightTransferService.Run(d); });
    // ---------------------------------------------------------- trắc dọc

    [CommandMethod("ZALDELIA_TD_TRACDOC")] public void LongProfileNew() => Run("ZALDELIA_TD_TRACDOC", LongProfileService.New);
    /// <summary>Trắc dọc từ bảng.</summary>
    [CommandMethod("ZALDELIA_TD_TRACDOCBANG")] public void LongProfileFromTable() => Run("ZALDELIA_TD_TRACDOCBANG", LongProfileService.NewFromTable);
    [CommandMethod("ZALDELIA_TD_SUATRACDOC")] public void LongProfileEdit() => Run("ZALDELIA_TD_SUATRACDOC", LongProfileService.Edit);
    [CommandMethod("ZALDELIA_TD_TRACDOCEXCEL")] public void LongProfileExcel() => Run("ZALDELIA_TD_TRACDOCEXCEL", LongProfileService.Excel);
    [CommandMethod("ZALDELIA_TD_DINHRAY")] public void RailProfileRun() => Run("ZALDELIA_TD_DINHRAY", RailProfileService.Command);

    // ---------------------------------------------------------- mỏ

    [CommandMethod("ZALDELIA_TD_CAMMOC")] public void StakeOut() => Run("ZALDELIA_TD_CAMMOC", d => { C.Refresh(d); OpenPitSurveyService.Stake(d); });
    [CommandMethod("ZALDELIA_TD_KHOANNO")] public void BlastPattern() => Run("ZALDELIA_TD_KHOANNO", d => { C.Refresh(d); OpenPitSurveyService.Blast(d); });
    [CommandMethod("ZALDELIA_TD_QUANTRAC")] public void Monitoring() => Run("ZALDELIA_TD_QUANTRAC", d => { C.Refresh(d); OpenPitSurveyService.Monitor(d); });
    [CommandMethod("ZALDELIA_TD_DAMMAY")] public void PointCloud() => Run("ZALDELIA_TD_DAMMAY", CloudService.Import);
    [CommandMethod("ZALDELIA_TD_MATCATSCAN")] public void ScanSections() => Run("ZALDELIA_TD_MATCATSCAN", CloudService.Sections);
    // ---------------------------------------------------------- bản đồ
    [CommandMethod("ZALDELIA_TD_MANHBANDO")] public void MapSheetsCmd() => Run("ZALDELIA_TD_MANHBANDO", MapService.Sheets);
    [CommandMethod("ZALDELIA_TD_KYHIEU")] public void MapSymbolsCmd() => Run("ZALDELIA_TD_KYHIEU", MapService.Symbols);
    // ---------------------------------------------------------- mã điểm (2026-05-26)

    [CommandMethod("ZALDELIA_TD_VEMA")] public void DrawByCode() => Run("ZALDELIA_TD_VEMA", d =>
    {
        // Nguồn mặc định là TEP, không phải bản vẽ.
        var n = Features.Survey.UI.CodeDrawDialog.Show(d, "TEP", new System.Collections.Generic.List<Logic.CodedInput>());
        if (n > 0) { C.Status = $"Đã vẽ theo mã {n} đối tượng."; d.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n"); }
    });

    /// <summary>
    /// Passes null as the second argument, so the service gets no preset value from this command.
    /// </summary>
    [CommandMethod("ZALDELIA_TD_DOIHUONG")] public void HoleThroughCmd() => Run("ZALDELIA_TD_DOIHUONG", d => { C.Refresh(d); HoleThroughService.Run(d, null); });

    // ---------------------------------------------------------- bình sai

    /// <summary>Hồ sơ mới nhất trong bản vẽ — toàn bộ lệnh bình sai (BINHSAI/THUYCHUAN/DUONGCHUYEN/VELUOI)
    /// dùng CHUNG MỘT hồ sơ: số đo nhập ở đâu cũng xuất hiện ở đó.</summary>
    static Logic.AdjProject Latest(AppDoc d, string newName = "Hồ sơ 1") =>
        SurveyStore.ListAdjust(d.Database).OrderByDescending(p => p.Saved).FirstOrDefault() ?? new Logic.AdjProject { Name = newName };

    /// <summary>Mở bình sai đúng trang.</summary>
    static void OpenAdjust(AppDoc d, Features.Survey.UI.AdjustDialog.Page page, Logic.AdjProject? p = null)
    {
        C.Refresh(d);
        Features.Survey.UI.AdjustDialog.Show(d, p ?? Latest(d), C.All, page);
    }

    /// <summary>Binh sai mp: toạ độ mốc = sổ đo + trị đo, mọi số liệu nằm trong bản vẽ.</summary>
    [CommandMethod("ZALDELIA_TD_BINHSAI")] public void Adjust() => Run("ZALDELIA_TD_BINHSAI",
        d => OpenAdjust(d, Features.Survey.UI.AdjustDialog.Page.Points));
    /// <summary>Đường chuyền.</summary>
    [CommandMethod("ZALDELIA_TD_DUONGCHUYEN")] public void Traverse() => Run("ZALDELIA_TD_DUONGCHUYEN",
        d => OpenAdjust(d, Features.Survey.UI.AdjustDialog.Page.Sequence));
    [CommandMethod("ZALDELIA_TD_THUYCHUAN")] public void Leveling() => Run("ZALDELIA_TD_THUYCHUAN", d => OpenAdjust(d, Features.Survey.UI.AdjustDialog.Page.Heights));

    /// <summary>Nhap so lieu binh sai o file rieng roi dua vao.</summary>
    [CommandMethod("ZALDELIA_TD_NHAPBS")] public void ImportAdjust() => Run("ZALDELIA_TD_NHAPBS", d =>
    {
        // Three input kinds are routed by extension. Any extension other than .thgbs or .xlsx,
        // including .txt, goes to the block-file reader.
        var f = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Nhập số liệu bình sai",
            Filter = "Mọi số liệu (*.txt;*.thgbs;*.xlsx)|*.txt;*.thgbs;*.xlsx"
                   + "|Tệp bình sai dạng khối (*.txt)|*.txt|Hồ sơ ZALDELIA (*.thgbs)|*.thgbs|Excel theo mẫu (*.xlsx)|*.xlsx",
        };
        // ShowDialog returns bool?, so only an explicit true continues.
        if (f.ShowDialog() != true) return;
        // Collects lines the readers could not parse. It stays empty for .thgbs, which is loaded
        // whole.
        var lines = new System.Collections.Generic.List<string>();
        // Lower-casing makes ".THGBS" and ".thgbs" match alike.
        var ext = System.IO.Path.GetExtension(f.FileName).ToLowerInvariant();
        Logic.AdjProject incoming;
        try
        {
            // Hồ sơ .thgbs đọc nguyên vẹn.
            if (ext == ".thgbs") incoming = Logic.AdjustFile.Load(f.FileName);
            else if (ext == ".xlsx") (incoming, lines) = AdjustService.ReadExcel(f.FileName);
            else (incoming, lines) = Logic.AdjustFile.ReadBlockFile(f.FileName);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.FormatException or System.Text.Json.JsonException)
        { throw new Core.UserException("Không đọc được tệp: " + ex.Message); }
        // A file with neither plan nor height observations is rejected, and the first unparsed
        // line is appended as a hint.
        if (!incoming.HasPlan && !incoming.HasHeight)
            throw new Core.UserException("Tệp không có trị đo nào." + (lines.Count > 0 ? " " + lines[0] : ""));

        // Hồ sơ nhập vào bản vẽ KHÔNG ghi đè hồ sơ đang có: đổi sang tên chưa dùng để còn đối chiếu/nhận xét.
        var baseName = incoming.Name.Trim().Length > 0 ? incoming.Name.Trim() : "Hồ sơ";
        var name = baseName;
        // Suffixes start at 2. If "A" and "A (2)" both exist, the project becomes "A (3)". The
        // name is only assigned here; this command never calls anything that stores the project.
        for (var k = 2; SurveyStore.FindAdjust(d.Database, name) != null; k++) name = $"{baseName} ({k})";
        incoming.Name = name;
        if (lines.Count > 0)
            d.Editor.WriteMessage($"\n[ZALDELIA] {lines.Count} dòng không đọc được: {string.Join("; ", lines.Take(5))}\n");
        // The imported project is passed explicitly, so it opens instead of the newest stored one.
        OpenAdjust(d, Features.Survey.UI.AdjustDialog.Page.Points, incoming);
    });

    /// <summary>Sổ đo (2026-05-26): chuyển sang hồ sơ bình sai.</summary>
    [CommandMethod("ZALDELIA_TD_SODO")] public void FieldBookCmd() => Run("ZALDELIA_TD_SODO", d =>
    {
        C.Refresh(d);
        var r = Features.Survey.UI.FieldBookDialog.Show(d, C.All);
        // Any dialog outcome other than ToAdjust ends the command here.
        if (r.Action != Features.Survey.UI.FieldBookDialog.Action.ToAdjust) return;
        // Sổ đo mang theo cả trị đo + cao đã nhập → bình sai đủ số luôn, không phải dựng lại tay.
        var p = r.Project; if (p == null) return;
        // Không ghi đè hồ sơ cũ cùng tên: đổi sang tên chưa dùng.
        var baseName = p.Name.Trim().Length > 0 ? p.Name.Trim() : "Sổ đo";
        var name = baseName;
        // Same unused-name search as the file import, with its own default base.
        for (var k = 2; SurveyStore.FindAdjust(d.Database, name) != null; k++) name = $"{baseName} ({k})";
        p.Name = name;
        OpenAdjust(d, Features.Survey.UI.AdjustDialog.Page.Points, p);
    });

    /// <summary>Mở nguồn đo của điểm được chọn.</summary>
    [CommandMethod("ZALDELIA_TD_NGUONDO", CommandFlags.UsePickSet)] public void SourceCmd() => Run("ZALDELIA_TD_NGUONDO", d =>
    {
        ObjectId? sel = null;
        // Reads the pick-first set made available by UsePickSet.
        var pick = d.Editor.SelectImplied();
        if (pick.Status == PromptStatus.OK && pick.Value.Count > 0)
        {
            // The first recognised point is preferred. When Collect recognises none, the first raw
            // selected object is used.
            var picked = SourceService.Collect(d.Database, pick.Value.GetObjectIds(), out _, out _);
            sel = (picked.Count > 0 ? picked[0].Id : pick.Value.GetObjectIds()[0]);
            // Clears the pick-first set so the selection does not linger after the dialog.
            d.Editor.SetImpliedSelection(System.Array.Empty<ObjectId>());
        }
        // Không chọn điểm: vẫn mở được hộp nguồn đo.
        Features.Survey.UI.SourceDialog.Show(d, sel);
    });

    /// <summary>Tính lại điểm cos theo nguồn đo đã lưu: sau khi trạm đổi thì tự áp nếu không điểm nào vượt ngưỡng cảnh báo,
    /// vượt thì mở xem trước. Điểm dời tay giữ nguyên.</summary>
    [CommandMethod("ZALDELIA_TD_TINHLAIDO", CommandFlags.UsePickSet)] public void SourceRecalcCmd() => Run("ZALDELIA_TD_TINHLAIDO", d =>
    {
        // Called before the empty-book check, so it runs even when the command then stops with an
        // error.
        var auto = SourceService.TakeAutoApply(d.Database);
        // Without any stored source book there is nothing to recompute from.
        if (SourceStore.List(d.Database).Count == 0)
            throw new Core.UserException("Bản vẽ chưa có sổ nguồn đo. Mở Sổ đo (ZALDELIA_TD_SODO) → \"Vẽ điểm cos (lưu nguồn đo)\", hoặc Nhập điểm máy đo bằng tệp GSI / IDX / SDR.");
        if (auto)
        {
            var th = SourceStore.Settings(d.Database).Thresholds;
            // Builds a plan over every stored point, with null for both filters.
            var plan = SourceService.BuildPlan(d.Database, null, SurveyStore.ListPoints(d.Database), null);
            // Applies automatically only when no plan item warns against the drawing's thresholds.
            // A single warning sends everything to the preview instead.
            if (!plan.Items.Any(i => i.Warns(th, false)))
            {
                // After applying, the watch list is cleared. The message counts moved points, and
                // mentions hand-moved and failed points only when those counts are non-zero.
                var res = SourceService.Apply(d, plan, false, null, "Tự tính lại sau khi trạm đổi");
                SourceWatch.Clear(d.Database);
                d.Editor.WriteMessage($"\n[ZALDELIA] Tự tính lại theo nguồn đo: dời {res.Moved} điểm cos"
                    + (res.HandKept > 0 ? $", giữ {res.HandKept} điểm dời tay" : "")
                    + (res.Problems > 0 ? $", {res.Problems} điểm không tính được (giữ nguyên)" : "")
                    + ". U để hoàn tác.\n");
                return;
            }
            d.Editor.WriteMessage("\n[ZALDELIA] Có điểm dời vượt ngưỡng cảnh báo — mở xem trước để kiểm tra trước khi áp dụng.\n");
            // Opens the preview over all points, with a null point list.
            Features.Survey.UI.SourceDialog.Show(d, null, true, null);
            return;
        }
        var picked = Features.OpenPit.CosCommands.SelectPoints(d.Editor, "\nChọn điểm cos cần tính lại theo nguồn đo (Enter = toàn bộ bản vẽ): ", true, out var pc);
        // pc signals that selection was cancelled. A null list from Enter is passed on to the
        // dialog unchanged.
        if (pc) return;
        Features.Survey.UI.SourceDialog.Show(d, null, true, picked);
    });

    [CommandMethod("ZALDELIA_TD_GANNGUON", CommandFlags.UsePickSet)] public void SourceAttachCmd() => Run("ZALDELIA_TD_GANNGUON", d =>
    {
        var ed = d.Editor;
        var books = SourceStore.List(d.Database);
        if (books.Count == 0)
            throw new Core.UserException("Bản vẽ chưa có sổ nguồn đo. Mở Sổ đo (ZALDELIA_TD_SODO) với tệp máy của đợt đo đó → \"Vẽ điểm cos (lưu nguồn đo)\" trước.");
        // The newest book is the default. The list shown is 1-based, so a reply of 2 selects
        // books[1], and Enter keeps the last book.
        var found = books[books.Count - 1];
        if (books.Count > 1)
        {
            for (var i = 0; i < books.Count; i++) ed.WriteMessage($"\n  {i + 1}. {books[i].Name} ({books[i].Format}, lưu {books[i].ImportedAt:dd/MM/yyyy})");
            var jop = new PromptIntegerOptions($"\nChọn sổ (1–{books.Count}) <{books.Count}>: ")
            { AllowNone = true, LowerLimit = 1, UpperLimit = books.Count };
            var jr = ed.GetInteger(jop);
            if (jr.Status == PromptStatus.Cancel) return;
            if (jr.Status == PromptStatus.OK) found = books[jr.Value - 1];
        }
        var n1 = new PromptDoubleOptions("\nKhoảng cách tối đa giữa điểm cos và vị trí tính từ sổ (m) <0.05>: ") { AllowNone = true, AllowNegative = false, AllowZero = false };
        var dr = ed.GetDouble(n1);
        if (dr.Status == PromptStatus.Cancel) return;
        // The cap must be positive. Enter gives 0.05 m.
        var cap = dr.Status == PromptStatus.OK ? dr.Value : 0.05;
        var picked = Features.OpenPit.CosCommands.SelectPoints(ed, "\nChọn điểm cos cũ cần gắn nguồn đo (Enter = toàn bộ bản vẽ): ", true, out var pc);
        if (pc) return;
        // A null pick means Enter was pressed, so every insert of the named point block in the
        // drawing is gathered. If none is found, an empty list is used.
        if (picked == null)
        {
            var sel = ed.SelectAll(new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT"), new TypedValue((int)DxfCode.BlockName, "ZALDELIA_DIEMCOS") }));
            picked = sel.Status == PromptStatus.OK ? sel.Value.GetObjectIds().ToList() : new();
        }
        // Returns the number of points attached. far lists same-name points beyond the cap, has
        // counts points that already had a source, and noz lists book points without a height.
        // Those in far and noz are left unattached.
        var g = SourceService.Attach(d, found, picked, SurveyStore.ListPoints(d.Database), cap,
            out var far, out var has, out var noz);
        // Each name list is cut to ten entries, with an ellipsis when longer. Points are never
        // moved by this command.
        ed.WriteMessage($"\n[ZALDELIA] Gắn nguồn đo sổ {found.Name}: {g} điểm cos (STT trùng tên, cách ≤ {cap:0.###} m)"
            + (has > 0 ? $", {has} điểm đã có nguồn đo (bỏ qua)" : "")
            + (far.Count > 0 ? $"; {far.Count} điểm trùng tên nhưng xa hơn ngưỡng — KHÔNG gắn: {string.Join(", ", far.Take(10))}{(far.Count > 10 ? "…" : "")}" : "")
            + (noz.Count > 0 ? $"; {noz.Count} điểm sổ không có cao độ (thiếu cao máy / cao gương / H trạm) — KHÔNG gắn, giữ cao độ đang có: {string.Join(", ", noz.Take(10))}{(noz.Count > 10 ? "…" : "")}" : "")
            + ". Điểm không dời; muốn đưa về đúng số đo → ZALDELIA_TD_TINHLAIDO.\n");
    });

    // ---------------------------------------------------------- hạn sai, sơ đồ lưới

    /// <summary>Bảng hạn sai.</summary>
    [CommandMethod("ZALDELIA_TD_HANSAI")] public void Tolerances() => Run("ZALDELIA_TD_HANSAI", _ =>
    {
        // Works from stored tolerances only and does not touch the document.
        Features.Survey.UI.ToleranceDialog.Show(ToleranceStore.Load());
    });

    /// <summary>Sơ đồ lưới kèm elip sai số.</summary>
    [CommandMethod("ZALDELIA_TD_VELUOI")] public void DrawNetwork() => Run("ZALDELIA_TD_VELUOI", d =>
    {
        var all = SurveyStore.ListAdjust(d.Database);
        if (all.Count == 0) throw new Core.UserException("Bản vẽ chưa có hồ sơ bình sai nào (lệnh ZALDELIA_TD_BINHSAI).");
        // The most recently saved project is the default.
        var p = all.OrderByDescending(x => x.Saved).First();
        if (all.Count > 1)
        {
            d.Editor.WriteMessage("\nHồ sơ trong bản vẽ: " + string.Join(" · ", all.Select(x => x.Name)));
            var sop = new PromptStringOptions("\nTên hồ sơ cần vẽ <" + p.Name + ">: ") { AllowSpaces = true };
            var sr = d.Editor.GetString(sop);
            // Any non-OK reply stops the command. A blank reply keeps the default, and an unknown
            // name raises an error.
            if (sr.Status != PromptStatus.OK) return;
            if (sr.StringResult.Trim().Length > 0)
                p = SurveyStore.FindAdjust(d.Database, sr.StringResult) ?? throw new Core.UserException("Không có hồ sơ \"" + sr.StringResult.Trim() + "\".");
        }
        // Mặc định phóng đại elip sai số 1000 lần.
        var op = new PromptDoubleOptions("\nPhóng đại elip sai số") { AllowNone = true, AllowNegative = false, DefaultValue = 1000, UseDefaultValue = true };
        var er = d.Editor.GetDouble(op);
        // Both OK and None continue; any other status, such as Cancel, ends the command.
        if (er.Status is not PromptStatus.OK and not PromptStatus.None) return;
        // Recomputes the adjustment from the stored project, with the current tolerances, the
        // project's UseApprox flag and the drawing's coordinate system.
        var r = Logic.AdjustRun.Run(p, ToleranceStore.Load(), p.UseApprox, SurveyStore.GetSystem(d.Database));
        // With no result, the message shows the plan error first, then the height error, then a
        // generic text.
        if (!r.AnyResult) throw new Core.UserException("Không tính được hồ sơ: " + (r.PlanError ?? r.HeightError ?? "chưa có trị đo"));
        int n;
        // The document is locked while the network is drawn. If the prompt returned None instead
        // of OK, the scale falls back to 1000 here as well. n receives the number of points drawn.
        using (d.LockDocument()) n = AdjustService.DrawNetwork(d.Database, p, r, SurveySettings.Load(),
            er.Status == PromptStatus.OK ? er.Value : 1000);
        C.Status = $"Đã vẽ sơ đồ lưới \"{p.Name}\" ({n} điểm)."; d.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
    });
}
