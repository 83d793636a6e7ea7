/*
 * Defines the add-in's AutoCAD commands for junction sheets, excavation-sequence sheets, the
 * support profile catalogue, numbered A3 frames and loading the drawing standards. Every command
 * goes through Run, which hands the active document to a body that prompts the user, reads or
 * saves settings through SettingsStore, ProfileStore or JunctionSettings, and writes entities
 * inside one transaction. The junction path runs in a fixed order: pick one or two centerlines,
 * collect their vertices and bulges, guess the units, show the dialog, call Prepare to build the
 * plan, then call Draw. The sequence command can take names, set code and sheet number from the
 * last saved junction settings, so it is meant to run after the junction command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Drafting;
using DraneVik.Plugin.Features.Passport.Logic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace DraneVik.Plugin.Features.Passport;

public class PassportCommands
{
    /// <summary>
    /// The document is read from the document manager when the body runs, so the body always gets
    /// the active document rather than the editor that CommandGuard supplies.
    /// </summary>
    private static void Run(string name, Action<Document> body) => CommandGuard.Run(name, ed => body(AcadApp.DocumentManager.MdiActiveDocument));

    /// <summary>Tờ ngã ba hai tuyến cũ - mới.</summary>
    [CommandMethod("ZALDELIA_HL_NGABA", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public void Junction() => Run("ZALDELIA_HL_NGABA", CreateJunction);

    /// <summary>Tờ trình tự đào và dựng vì (20,2 × 13,9 m, vẽ trong Model).</summary>
    [CommandMethod("ZALDELIA_HL_TRINHTU")]
    public void Sequence()
    {
        Run("ZALDELIA_HL_TRINHTU", doc =>
        {
            var ed = doc.Editor;
            var db = doc.Database;
            // Tờ vẽ theo mm thật nên vẽ trong Model
            if (!db.TileMode) LayoutManager.Current.CurrentLayout = "Model";

            // FromJunction asks for the saved junction settings to be copied once. The flag is
            // cleared here, but the settings are saved only after the dialog is confirmed. If the
            // dialog is cancelled, the stored flag stays set.
            var s = SettingsStore.Load<SequenceSettings>("trinh-tu");
            if (s.FromJunction)
            {
                // Lấy thông tin bản vẽ ngã ba vừa lập (tên tuyến, mã bộ, tờ ...)
                var jn = JunctionSettings.Load();
                s.NewName = jn.NewName;
                s.OldName = jn.OldName;
                s.SetCode = jn.SetCode;
                s.BeamSteel = jn.BeamSteel;
                // The first sequence sheet follows the junction sheet: for a junction sheet number
                // " 12 " it becomes 13. If the number does not parse, FirstSheet keeps its saved
                // value.
                if (int.TryParse(jn.SheetNo.Trim(), out int jsn)) s.FirstSheet = jsn + 1;
                s.FromJunction = false;
            }
            if (!Passport.UI.SequenceDialog.Show(s)) return;
            SettingsStore.Save("trinh-tu", s);

            var pr = new PromptPointOptions("\nBấm góc TRÁI TRÊN chỗ đặt các tờ trình tự (mỗi tờ 20,2 × 13,9 m, xếp liền nhau sang phải): ");
            var ppr = ed.GetPoint(pr);
            if (ppr.Status != PromptStatus.OK) return;
            // The picked point comes back in UCS and is converted to world coordinates, because
            // entities are stored in WCS.
            var origin = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);

            int count; Extents3d ext;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Sheets always go into model space, whatever the current space is, which matches
                // the earlier switch to Model.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                (count, ext) = Passport.Drawing.SequenceDrawer.Draw(db, tr, ms, origin, s);
                tr.Commit();
            }
            ed.WriteMessage($"\n[ZALDELIA] Đã vẽ {count} tờ trình tự dựng vì (tờ {s.FirstSheet} …, mặt cắt từ {s.FirstSection}-{s.FirstSection}).\n");
            // The view is zoomed to the extents that SequenceDrawer returns, after the transaction
            // has been committed.
            ZoomTo(ed, ext);
        });
    }

    /// <summary>Danh mục tiết diện lò chống</summary>
    [CommandMethod("ZALDELIA_HL_TIETDIEN")]
    public void Profiles()
    {
        Run("ZALDELIA_HL_TIETDIEN", _ =>
        {
            // ProfileDialog returns the saved list, or null when nothing was saved. Support blocks
            // already in the drawing are not redefined here.
            var saved = Passport.UI.ProfileDialog.Show(ProfileStore.Load());
            if (saved != null) _.Editor.WriteMessage($"\n[ZALDELIA] Đã lưu {saved.Count} tiết diện lò. Block vì trong bản vẽ cập nhật ở lần vẽ tiếp theo.\n");
        });
    }

    /// <summary>Chèn khung tờ A3.</summary>
    [CommandMethod("ZALDELIA_KHUNG_A3")]
    public void Frame()
    {
        Run("ZALDELIA_KHUNG_A3", doc =>
        {
            var ed = doc.Editor;
            var recent = SettingsStore.Load<FrameA3Recent>(FrameA3Recent.FileName);
            // The remembered scale is used as the default only if it is still one of
            // ZaldeliaDrafting.Scales. For example, a remembered 75 that is no longer listed falls
            // back to "50".
            var scaleDefault = ZaldeliaDrafting.Scales.Contains(recent.Scale) ? recent.Scale.ToString() : "50";
            var scaleOpts = new PromptKeywordOptions($"\nTỷ lệ tờ 1:") { AllowNone = true };
            foreach (var s in ZaldeliaDrafting.Scales) scaleOpts.Keywords.Add(s.ToString());
            scaleOpts.Keywords.Default = scaleDefault;
            var scaleRes = ed.GetKeywords(scaleOpts);
            if (scaleRes.Status == PromptStatus.Cancel) return;
            // Only an explicit Cancel stops the command. Enter or an empty keyword falls back to
            // scaleDefault, which is one of the listed scale strings, so int.Parse gets a value
            // from the keyword list.
            var scale = int.Parse(scaleRes.Status == PromptStatus.OK && scaleRes.StringResult.Length > 0 ? scaleRes.StringResult : scaleDefault);

            var db = doc.Database;
            // Layout = khổ A3 giấy: chèn 420 × 297 mm ở điểm chọn; Model = khung theo tỷ lệ.
            bool inLayout = db.CurrentSpaceId != SymbolUtilityServices.GetBlockModelSpaceId(db);
            var pr = ed.GetPoint(inLayout
                ? $"\nBấm góc trái dưới khổ A3 trên Layout (khung 420 × 297 mm giấy, ghi tỷ lệ 1:{scale}): "
                : $"\nBấm góc trái dưới khổ A3 (tờ 1:{scale} rộng {420 * scale / 1000d:0.##} m): ");
            if (pr.Status != PromptStatus.OK) return;

            var setRes = ed.GetString(new PromptStringOptions(recent.SetCode.Length > 0
                ? $"\nMã bộ <{recent.SetCode}> (. = bỏ trống): " : "\nMã bộ (Enter = bỏ trống): ")
                { AllowSpaces = true });
            if (setRes.Status == PromptStatus.Cancel) return;
            // Blank turns "." into an empty set code and an empty reply into the remembered one.
            var setCode = Blank(setRes.StringResult, recent.SetCode);

            // Existing frames are read in their own short transaction before the main one starts,
            // so the suggested number reflects sheets already in the drawing.
            var existing = ExistingFrames(db);
            var suggested = Passport.Logic.SheetNumbering.Next(existing, setCode);
            var noRes = ed.GetString(new PromptStringOptions($"\nSố tờ <{suggested}> (. = bỏ trống): ") { AllowSpaces = false });
            if (noRes.Status == PromptStatus.Cancel) return;
            var sheetNo = Blank(noRes.StringResult, suggested);

            recent.Scale = scale;
            recent.SetCode = setCode;
            // The scale and set code are saved before the insert, so they become the next defaults
            // even if the insertion then fails.
            SettingsStore.Save(FrameA3Recent.FileName, recent);

            var origin = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Only the chosen scale's text, dimension and note styles are created here.
            // ZALDELIA_HL_CHUAN creates them for every scale.
            ZaldeliaDrafting.EnsureAll(db, tr, new[] { scale });
            var br = FrameBlock.Insert(db, tr, ms, origin, inLayout ? 1 : scale, setCode, sheetNo, "");
            // In a layout the block stays at scale 1, so the drawing scale is recorded only in the
            // TY_LE attribute.
            if (inLayout) SetAttribute(tr, br, "TY_LE", $"1:{scale}");
            tr.Commit();
            ed.WriteMessage(inLayout
                ? $"\n[ZALDELIA] Đã chèn khung A3 (420 × 297 mm giấy) vào Layout, ghi tỷ lệ 1:{scale}. Sửa mã / số tờ: nháy đúp vào khung.\n"
                : $"\n[ZALDELIA] Đã chèn khung A3 tỷ lệ 1:{scale}. Sửa mã / số tờ: nháy đúp vào khung.\n");
        });
    }

    /// <summary>
    /// Resolves a typed prompt value: "." means deliberately empty, empty or whitespace means use
    /// def, and anything else is returned trimmed. For example, "  7 " gives "7", "" gives def, and
    /// " . " gives "".
    /// </summary>
    private static string Blank(string typed, string def)
    {
        var t = (typed ?? "").Trim();
        return t == "." ? "" : (t.Length == 0 ? def : t);
    }

    /// <summary>Các khung A3 đã có trong bản vẽ: (mã bộ, số tờ).</summary>
    private static List<(string SetCode, string SheetNo)> ExistingFrames(Database db)
    {
        var list = new List<(string, string)>();
        // An open-close transaction is used for this read-only scan and is independent of any
        // transaction the caller opens afterwards.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has("ZALDELIA_KHUNG_A3"))
        {
            var btr = (BlockTableRecord)tr.GetObject(bt["ZALDELIA_KHUNG_A3"], OpenMode.ForRead);
            // The arguments ask for direct references only and do not force validity checks. Each
            // reference adds one tuple, even if it duplicates a set and sheet already listed.
            foreach (ObjectId id in btr.GetBlockReferenceIds(true, false))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference r) continue;
                // A reference with no MA_BO or SO_TO attribute contributes an empty string for
                // that field. When a tag appears twice, the last matching one wins.
                string bo = "", so = "";
                foreach (ObjectId aid in r.AttributeCollection)
                {
                    if (tr.GetObject(aid, OpenMode.ForRead) is not AttributeReference a) continue;
                    if (a.Tag.Equals("MA_BO", StringComparison.OrdinalIgnoreCase)) bo = a.TextString;
                    else if (a.Tag.Equals("SO_TO", StringComparison.OrdinalIgnoreCase)) so = a.TextString;
                }
                list.Add((bo, so));
            }
        }
        tr.Commit();
        return list;
    }

    /// <summary>
    /// Sets every attribute whose tag matches, ignoring case. Each attribute is opened for read and
    /// upgraded only when it matches. If nothing matches, nothing changes.
    /// </summary>
    private static void SetAttribute(Transaction tr, BlockReference br, string tag, string value)
    {
        foreach (ObjectId aid in br.AttributeCollection)
        {
            if (tr.GetObject(aid, OpenMode.ForRead) is not AttributeReference a) continue;
            if (!a.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) continue;
            a.UpgradeOpen();
            a.TextString = value;
        }
    }

    /// <summary>Nạp kiểu chữ, kiểu dim, ghi chú, khung A3, layer và block vì vào bản vẽ đang mở.</summary>
    [CommandMethod("ZALDELIA_HL_CHUAN")]
    public void Standard()
    {
        Run("ZALDELIA_HL_CHUAN", doc =>
        {
            var db = doc.Database;
            int layerCount = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Bộ kiểu chữ / dim / ghi chú của mọi tỷ lệ + khung A3
                ZaldeliaDrafting.EnsureAll(db, tr, ZaldeliaDrafting.Scales);
                FrameBlock.Ensure(db, tr);

                // Layer HC + KC chuẩn ZALDELIA
                foreach (var spec in Layers.LayerCatalog.LoadSpecs().Where(s => s.Name.StartsWith("HC-") || s.Name.StartsWith("KC-")))
                {
                    // Colour index 7 with the default lineweight.
                    Layers.LayerService.EnsureStandard(db, tr, spec.Name, 7, LineWeight.ByLineWeightDefault);   // trắng, khổ nét mặc định
                    layerCount++;
                }

                // Block vì theo danh mục tiết diện
                foreach (var p in ProfileStore.Load().Where(p => Passport.Logic.ProfileGeometry.Validate(p) == null))
                    Drawing.SupportBlocks.Ensure(db, tr, p);

                tr.Commit();
            }
            doc.Editor.WriteMessage("\n[ZALDELIA] Đã tạo chuẩn ZALDELIA: kiểu chữ ZALDELIA_TIMES / ZALDELIA_TIMES_DAM, kiểu dim và ghi chú cho tỷ lệ "
                + $"{string.Join(", ", ZaldeliaDrafting.Scales.Select(s => "1:" + s))}, khung ZALDELIA_KHUNG_A3, {layerCount} layer HC / KC, block vì theo danh mục tiết diện.\n");
        });
    }

    private static void CreateJunction(Document d)
    {
        var ed = d.Editor;
        var db = d.Database;

        // Tim quét ngầm — không hỏi chọn
        var imputed = ImpliedTim(ed);
        if (!db.TileMode) { LayoutManager.Current.CurrentLayout = "Model"; ed.WriteMessage("\n[ZALDELIA] Tờ ngã ba vẽ trong Model (mm thật) — đã chuyển sang Model."); }
        var ids = imputed.Length != 0 ? imputed : PickTim(ed);
        if (ids.Length == 0) return;

        var pts = new List<V2>();
        var bulges = new List<double>();
        double length = 0;
        Extents3d ext = default;
        var parts = new List<(List<V2> Vertices, List<double> Bulges)>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in ids)
            {
                var crv = (Curve)tr.GetObject(id, OpenMode.ForRead);
                // Both centerlines must belong to model space. A curve in a block definition or a
                // layout stops the command with a UserException.
                if (crv.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(db))
                    throw new UserException("Tim ngã ba phải nằm trong Model (tờ ngã ba vẽ trong Model theo mm thật).");
                var vertices = new List<V2>();
                var segmentBulges = new List<double>();
                if (crv is Polyline pl)
                {
                    if (pl.Closed) throw new UserException("Polyline tim không được khép kín.");
                    // The bulge is stored per vertex. The bulge of the last vertex has no
                    // following segment because closed polylines are rejected.
                    for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); vertices.Add(new V2(p.X, p.Y)); segmentBulges.Add(pl.GetBulgeAt(i)); }
                }
                else if (crv is Line ln) { vertices.Add(new V2(ln.StartPoint.X, ln.StartPoint.Y)); vertices.Add(new V2(ln.EndPoint.X, ln.EndPoint.Y)); segmentBulges.AddRange([0, 0]); }
                parts.Add((vertices, segmentBulges));
                // Lengths are summed in drawing units over all picked curves and are used only for
                // the unit guess and the note.
                length += crv.GetDistanceAtParameter(crv.EndParam) - crv.GetDistanceAtParameter(crv.StartParam);
                // The first curve sets the extents and later ones enlarge them, so the default
                // extents value is never used once a curve exists.
                if (parts.Count == 1) ext = crv.GeometricExtents; else ext.AddExtents(crv.GeometricExtents);
            }
        }

        if (parts.Count == 1)
        {
            pts = parts[0].Vertices;
            bulges = parts[0].Bulges;
        }
        else
        {
            // With two curves, only the first two parts are used. FromTwo joins the old and new
            // centerlines into one vertex and bulge list, or returns null with a reason.
            var input = Passport.Logic.JunctionInput.FromTwo(parts[0].Vertices, parts[0].Bulges, parts[1].Vertices, parts[1].Bulges, out string? pairErr);
            if (input == null) throw new UserException(pairErr ?? "Hai đường tim không chạm nhau.");
            pts = input.Value.Item1;
            bulges = input.Value.Item2;
        }

        var settings = JunctionSettings.Load();
        var profiles = ProfileStore.Load();
        // The unit guess uses INSUNITS when it is metres or millimetres. Otherwise the length
        // decides: a unitless centerline 120 long counts as metres, while one 35000 long counts as
        // millimetres.
        bool meters = db.Insunits == UnitsValue.Meters || (db.Insunits != UnitsValue.Millimeters && length < 500);
        var note = (parts.Count == 2
                ? $"Tim ngã ba: 2 đường (tim lò cũ + tim lò mới), dài {length:0.###} đơn vị — tự nhận là {(meters ? "mét" : "mm")}. "
                : $"Polyline tim: {pts.Count} đỉnh, dài {length:0.###} đơn vị — tự nhận là {(meters ? "mét" : "mm")}. ")
            + "O là chỗ tim lò mới gặp tim lò cũ — plugin lấy hướng cuối của tim lò mới, tự dựng vì cân sát lò cũ và các vì quay.";
        if (!Passport.UI.JunctionDialog.Show(settings, ref profiles, note)) return;
        settings.Save();
        // The Units choice in the dialog overrides the guess: 1 forces metres, 2 forces
        // millimetres, and any other value keeps the guess.
        if (settings.Units == 1) meters = true;
        else if (settings.Units == 2) meters = false;

        var (plan, spec, scale) = Prepare(pts, bulges, meters, settings, profiles);

        // Chỗ đặt mặc định: bên phải tim, cách 5000
        var basePt = new Point3d(ext.MaxPoint.X + 5000, ext.MaxPoint.Y, 0);
        var pr = new PromptPointOptions($"\nBấm góc TRÁI TRÊN chỗ đặt bản vẽ ngã ba (vẽ theo mm thật, rộng khoảng 30–40 m; Enter = đặt bên phải polyline): ") { AllowNone = true };
        var ppr = ed.GetPoint(pr);
        if (ppr.Status == PromptStatus.Cancel) return;
        // Enter (status None) uses basePt. Only Cancel stops the command.
        var origin = ppr.Status == PromptStatus.OK ? ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem) : basePt;

        var (message, geometryExtents) = Draw(db, origin, plan, spec, scale, settings);
        ed.WriteMessage("\n[ZALDELIA] Đã vẽ tờ ngã ba: " + message);
        foreach (var warn in plan.Notes) ed.WriteMessage("\n      " + warn);
        // The warning is shown when either profile is not marked Verified.
        if (!spec.OldProfile.Verified || !spec.NewProfile.Verified)
            ed.WriteMessage("\n      Lưu ý: tiết diện chưa đối chiếu với hộ chiếu vì gốc — kiểm tra trong \"Tiết diện lò\".");
        ed.WriteMessage("\n");
        Autodesk.AutoCAD.Internal.Utils.FlushGraphics();
        ZoomTo(ed, geometryExtents);
    }

    /// <summary>Chuẩn bị thành phần để vẽ.</summary>
    internal static (Logic.JunctionPlan Plan, Logic.JunctionSpec Spec, int Scale) Prepare(IReadOnlyList<V2> pts, IReadOnlyList<double> bulges, bool meters, JunctionSettings settings, List<Logic.SupportProfile> profiles)
    {
        // Profiles are matched through SameCode, so formatting and case differences in codes still
        // match. A missing old or new code stops the command with a UserException.
        var oldProfile = profiles.FirstOrDefault(p => SameCode(p.Code, settings.OldCode))
            ?? throw new UserException($"Không có tiết diện {settings.OldCode} trong danh mục.");
        var newProfile = profiles.FirstOrDefault(p => SameCode(p.Code, settings.NewCode))
            ?? throw new UserException($"Không có tiết diện {settings.NewCode} trong danh mục.");

        // Chuẩn hoá O về đầu cuối; chiều đi của tim đang vẽ
        var normalized = Logic.JunctionBuilder.Normalize(pts, bulges, meters ? 1000 : 1, out string? err);
        if (normalized == null) throw new UserException(err ?? "Polyline không hợp lệ.");
        var (fwd, plan0, _, oCut) = normalized.Value;
        // The direction of the first input segment is rotated by the plan rotation. A negative X
        // means the centerline heads west, and only the old roadway's setup uses that.
        var dir = (pts[1] - pts[0]).Unit.Rotate(plan0);
        bool goingWest = dir.X < 0;

        var spec = new Logic.JunctionSpec
        {
            OldProfile = oldProfile,
            NewProfile = newProfile,
            OldStep = settings.OldStep * 1000,
            NewStep = settings.NewStep * 1000,
            MaxStep = settings.MaxStep * 1000,
            OldHalfLength = settings.OldHalf * 1000,
            InnerTurnStep = settings.InnerTurn > 0 || !Core.FeatureGate.FeatureOpen("kh53-ngaba")
                ? settings.InnerTurn
                : Logic.JunctionOpening.TouchingInnerStep(newProfile),
            LaneWidth = Core.FeatureGate.FeatureOpen("kh53-ngaba") ? Math.Max(0, settings.LaneWidth) : 0,
            Opening = Logic.OpeningOptions.Default with { BeamSteel = string.IsNullOrWhiteSpace(settings.BeamSteel) ? "CBII-22" : settings.BeamSteel.Trim() },
            Indicators = Logic.IndicatorInputs.Default with { PlannedLength = Math.Max(0, settings.PlannedLength) },
            OldSetup = settings.Setup(true, goingWest),
            NewSetup = settings.Setup(false, false),
            PlanRotation = plan0
        };
        var plan = Logic.JunctionBuilder.Build(fwd, oCut, spec, out err)
            ?? throw new UserException(err ?? "Không dựng được ngã ba.");
        // A scale of zero or less in settings gives 75.
        int scale = settings.Scale > 0 ? settings.Scale : 75;
        return (plan, spec, scale);
    }

    /// <summary>
    /// Null codes count as empty, and the codes are compared after Canonical, ignoring case.
    /// </summary>
    internal static bool SameCode(string a, string b) => string.Equals(Logic.ProfileCatalog.Canonical(a ?? ""), Logic.ProfileCatalog.Canonical(b ?? ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>Vẽ tờ ngã ba vào Model, trước đó tạo block vì của tiết diện lò cũ và lò mới.</summary>
    internal static (string Message, Extents3d Extents) Draw(Database db, Point3d origin, Logic.JunctionPlan plan, Logic.JunctionSpec spec, int scale, JunctionSettings settings)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Support blocks are ensured before JunctionDrawer runs, inside the same transaction. The
        // new profile is ensured separately only when its code differs from the old one's.
        Drawing.SupportBlocks.Ensure(db, tr, spec.OldProfile);
        if (!SameCode(spec.NewProfile.Code, spec.OldProfile.Code))
            Drawing.SupportBlocks.Ensure(db, tr, spec.NewProfile);
        var result = Drawing.JunctionDrawer.Draw(db, tr, ms, origin, scale, plan, spec, new Drawing.JunctionLabels(settings.OldName, settings.NewName, settings.SetCode, settings.SheetNo), settings.Frame);
        // If JunctionDrawer throws, the transaction is disposed without Commit and none of the
        // sheet's entities are kept.
        tr.Commit();
        return result;
    }

    /// <summary>
    /// Tests the class of the ObjectId without opening the object, so objects derived from Polyline
    /// or Line both count.
    /// </summary>
    private static bool IsTimClass(ObjectId id) => id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Polyline))) || id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Line)));

    /// <summary>Tim quét ngầm — chỉ nhận khi phạm vi chọn đúng là 1 polyline hoặc 2 đường. Không hỏi lại.</summary>
    private static ObjectId[] ImpliedTim(Editor ed)
    {
        var res = ed.SelectImplied();
        if (res.Status != PromptStatus.OK) return Array.Empty<ObjectId>();
        var ids = res.Value.GetObjectIds();
        // Accepted pre-selections are exactly one polyline, or exactly two lines or polylines in
        // any mix. A single Line is not accepted here.
        if (!((ids.Length == 1 && ids[0].ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Polyline)))) ||
              (ids.Length == 2 && ids.All(IsTimClass)))) return Array.Empty<ObjectId>();
        // The pick set is cleared only when it is accepted.
        ed.SetImpliedSelection(Array.Empty<ObjectId>());   // xoá phạm vi chọn sẵn
        return ids;
    }

    /// <summary>Chọn 2 đường (tim cũ + tim mới) hoặc 1 polyline tim.</summary>
    private static ObjectId[] PickTim(Editor ed)
    {
        // The filter lets only lines and lightweight polylines through, so any two selected
        // objects are valid centerlines.
        var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE") });
        var opts = new PromptSelectionOptions
        {
            MessageForAdding = "\nChọn tim lò cũ và tim lò mới (2 đường), hoặc 1 polyline A → O → tim lò mới: ",
            RejectObjectsOnLockedLayers = false
        };
        while (true)
        {
            var res = ed.GetSelection(opts, filter);
            if (res.Status != PromptStatus.OK) return Array.Empty<ObjectId>();
            var ids = res.Value.GetObjectIds();
            // The loop repeats until there are exactly two objects or a single polyline. Cancel or
            // an empty selection returns an empty array, which ends the junction command.
            if (ids.Length == 2) return ids;
            if (ids.Length == 1 && ids[0].ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Polyline)))) return ids;
            ed.WriteMessage($"\n[ZALDELIA] Đã chọn {ids.Length} đối tượng — chọn đúng 2 đường (tim lò cũ + tim lò mới) hoặc 1 polyline tim.");
        }
    }

    private static void ZoomTo(Editor ed, Extents3d e)
    {
        using var view = ed.GetCurrentView();
        var w = e.MaxPoint.X - e.MinPoint.X; var h = e.MaxPoint.Y - e.MinPoint.Y;
        view.CenterPoint = new Point2d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2);
        // The view is centred on the extents and enlarged 5% each way: extents 40 × 20 give a view
        // 42 × 21.
        view.Width = w * 1.05; view.Height = h * 1.05;
        ed.SetCurrentView(view);
    }

    /// <summary>Khung A3 gần nhất: tỷ lệ và mã bộ làm mặc định cho khung mới.</summary>
    internal sealed class FrameA3Recent
    {
        /// <summary>
        /// Store name passed to SettingsStore when loading and saving these defaults.
        /// </summary>
        public const string FileName = "khung-a3";
        /// <summary>
        /// 50 is the default when nothing is stored. The A3 command still checks it against the
        /// scale list before using it.
        /// </summary>
        public int Scale { get; set; } = 50;
        public string SetCode { get; set; } = "";
    }
}
