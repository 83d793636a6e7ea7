/*
 * Supplies template block names, anchor points and sizes, and copies a block on demand from a
 * drawing library embedded in the assembly. Get extracts that library to a cache file, clones the
 * requested block into the target drawing, then walks it and every nested block through
 * EnsureOutlines. That walk gives each wipeout a closed polyline border, sends wipeouts to the
 * back of the draw order and records both steps in the block's Comments so later calls skip them.
 * Place turns a template anchor and a target point into an insertion point.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport.Drawing;

/// <summary>
/// Block mẫu của K01, lấy từ thư viện .dwg đính kèm trong DLL. Wipeout trong block mẫu
/// được tự thêm viền polyline và hạ xuống dưới khi nạp.
/// </summary>
public static class SampleBlocks {
    /// <summary>Gông K01 — ZALDELIA_MAU_GONG.</summary>
    public const string Gong = "ZALDELIA_MAU_GONG";
    /// <summary>Gô K01 — ZALDELIA_MAU_GO.</summary>
    public const string Go = "ZALDELIA_MAU_GO";
    /// <summary>Gông cánh K01 — ZALDELIA_MAU_GONG_CANH.</summary>
    public const string GongCanh = "ZALDELIA_MAU_GONG_CANH";
    public const string BichCanh = "ZALDELIA_MAU_BICH_CANH";
    public const double BichCanhScale = 0.784;
    /// <summary>Bộ SVP22 — ZALDELIA_MAU_SVP22.</summary>
    public const string Svp22 = "ZALDELIA_MAU_SVP22";
    /// <summary>Gông U K01 — ZALDELIA_MAU_GONG_U.</summary>
    public const string GongU = "ZALDELIA_MAU_GONG_U";
    /// <summary>Vặn U cánh K01 — ZALDELIA_MAU_VANG_CANH.</summary>
    public const string VangCanh = "ZALDELIA_MAU_VANG_CANH";
    /// <summary>Vặn U nóc K01 — ZALDELIA_MAU_VANG_NOC.</summary>
    public const string VangNoc = "ZALDELIA_MAU_VANG_NOC";
    /// <summary>Đầu cột K01 — ZALDELIA_MAU_DAU_COT.</summary>
    public const string DauCot = "ZALDELIA_MAU_DAU_COT";
    /// <summary>Dầm đầu K01 — ZALDELIA_MAU_DAM_DAU.</summary>
    public const string DamDau = "ZALDELIA_MAU_DAM_DAU";
    /// <summary>Thanh cước K01 — ZALDELIA_MAU_THANH_CUOC.</summary>
    public const string ThanhCuoc = "ZALDELIA_MAU_THANH_CUOC";
    public const double DamDauDrop = 61;
    public const double DamDauTilt0 = 18.12;
    public const double ThanhCuocRise = 89;
    public const double ThanhCuocRot = 104.988;
    public const double ThanhCuocTilt0 = 43.86;
    public const double ThanhCuocAt = 0.6929971988795518;
    /// <summary>Chân Vì K01 — ZALDELIA_MAU_CHAN_VI.</summary>
    public const string ChanVi = "ZALDELIA_MAU_CHAN_VI";
    public const double ChanViWidth = 166.5;
    public const double ChanViDepth = 137;
    public const double ChanViSteelW = 134;
    public const double ChanViSteelH = 110;
    public const string Mc112 = "ZALDELIA_MAU_MC_112";
    public const string Mc112Doc = "ZALDELIA_MAU_MC_112_DOC";
    public const string Mc112Ba = "ZALDELIA_MAU_MC_112_33";
    public const string CotCanh112 = "ZALDELIA_MAU_COT_CANH_112";
    public const string CotThao112 = "ZALDELIA_MAU_COT_THAO_112";
    public const string VangDai = "ZALDELIA_MAU_VANG_K01_DAI";
    public const string VangNgan = "ZALDELIA_MAU_VANG_K01_NGAN";
    public const double VangDaiLength = 354;
    public const double VangNganLength = 288;
    public const double VangDaiY1 = 1288;
    public const double VangDaiY2 = 2371.5;
    public const double VangNganY = 3052;
    public const string ViMb112 = "ZALDELIA_MAU_VI_MB_112";
    public const string ViMb112Mrt = "ZALDELIA_MAU_VI_MB_112MRT";
    public const string DamMb = "ZALDELIA_MAU_DAM_MB";
    public const double DamMbOffset = 647;
    public const string MangCao = "ZALDELIA_MAU_MANG_CAO";
    public const string Vi94 = "ZALDELIA_MAU_VI_94";
    public const string CotCanh94 = "ZALDELIA_MAU_COT_CANH_94";

    /// <summary>
    /// Manifest resource name of the embedded library drawing; LibraryPath throws
    /// InvalidOperationException when the assembly holds no resource by this name.
    /// </summary>
    private const string Resource = "ZALDELIA.Passport.ViChongMau.dwg";

    public const double GoDiameter = 90.96;
    public const double Svp22Width = 143.07;
    public const double Svp22Height = 110.03;
    public const double GongUWidth = 212.39;
    public const double VangCanhLength = 356.97;
    public const double VangNocLength = 287.62;

    public static readonly V2 ThanhCuocAnchor = new(201682, 19083.2);
    public static readonly V2 Mc112BaAnchor = new(-1115411.78, -1787497.29);
    public static readonly V2 CotCanh112Anchor = new(252801.12, -839901.64);
    public static readonly V2 CotThao112Anchor = new(31162.49, -10531.62);
    public static readonly V2 VangDaiCenter = new(-1118044, -1777280.5);
    public static readonly V2 VangNganCenter = new(-1118043, -1775516.00);
    public static readonly V2 ViMb112Anchor = new(-1128034.95, -2000843.67);
    public static readonly V2 ViMb112MrtAnchor = new(83, 2012);
    public static readonly V2 DamMbCenter = new(222817.5, -821269.5);
    public static readonly V2 MangCaoAt33 = new(924.61, 131.43);
    public static readonly V2 GongAnchor = new(-350130.27, -541134.08);
    /// <summary>
    /// Angle in radians, measured from the positive X axis, of the vector (-100.28, 127.23); Atan2
    /// places it between 90 and 180 degrees.
    /// </summary>
    public static readonly double GongOutAngle = System.Math.Atan2(127.23, -100.28);
    public static readonly V2 GoCenter = new(-2.59, -2.23);
    public static readonly V2 GongUAnchor = new(-757465.02, -200486.58);
    public static readonly V2 DauCotAnchor = new(252801.12, -837318.05);
    public static readonly V2 VangCanhCenter = new(273741.955, -832698.105);
    public static readonly V2 VangNocCenter = new(273741.98, -832024.075);

    /// <summary>
    /// True only for a Vi profile whose width, height, both radii, steel height and embed each lie
    /// within Near of fixed values; any other kind fails on the first test.
    /// </summary>
    public static bool IsK01Profile(SupportProfile p) {
        return p.Kind == ProfileKind.Vom
            && Near(p.Width, 3570) && Near(p.Height, 2980)
            && Near(p.CrownRadius, 1785) && Near(p.ShoulderRadius, 1785) && Near(p.SteelHeight, ChanViSteelH) && Near(p.Embed, 250);
    }
    /// <summary>
    /// Same test as IsK01Profile against a second set of values, with the steel height fixed at 94.
    /// </summary>
    public static bool IsSample94(SupportProfile p) {
        return p.Kind == ProfileKind.Vom
            && Near(p.Width, 3270) && Near(p.Height, 2760)
            && Near(p.CrownRadius, 1635) && Near(p.ShoulderRadius, 1635) && Near(p.SteelHeight, 94) && Near(p.Embed, 250);
    }
    /// <summary>
    /// Looser test: only kind, width and steel height are compared, so height, radii and embed may
    /// take any value.
    /// </summary>
    public static bool IsK01Mrt(SupportProfile p) =>
        p.Kind == ProfileKind.Vom && Near(p.Width, 3750) && Near(p.SteelHeight, ChanViSteelH);

    /// <summary>
    /// Strict tolerance of one drawing unit either way, e.g. 3570.9 matches 3570 but 3571 and 3569
    /// do not.
    /// </summary>
    private static bool Near(double a, double b) => System.Math.Abs(a - b) < 1.0;

    /// <summary>BlockTableRecord của block mẫu; tự chèn từ thư viện đính kèm nếu chưa có.</summary>
    public static ObjectId Get(Database db, Transaction tr, string name) {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // A block already in the drawing is reused, but still passes through EnsureOutlines; the
        // Comments marks make that a no-op once the block has been processed.
        if (bt.Has(name)) {
            EnsureOutlines(tr, bt[name], [], !IsSheet(name));
            return bt[name];
        }

        string path = LibraryPath();
        using (var src = new Database(false, true)) {
            src.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            src.CloseInput(true);
            var ids = new ObjectIdCollection();
            using (var otr = src.TransactionManager.StartOpenCloseTransaction()) {
                var sbt = (BlockTable)otr.GetObject(src.BlockTableId, OpenMode.ForRead);
                // Throws InvalidOperationException when the library lacks the name, before
                // anything is cloned.
                if (!sbt.Has(name))
                    throw new System.InvalidOperationException("Thư viện block mẫu thiếu " + name);
                ids.Add(sbt[name]);
                otr.Commit();
            }
            // DuplicateRecordCloning.Ignore keeps any record of the same name already in the
            // target, so nested blocks shared with earlier inserts are not overwritten.
            src.WblockCloneObjects(ids, db.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        }
        bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Sheet blocks skip the outline work at their own level, yet their nested blocks are still
        // processed because the recursion uses the default self = true.
        EnsureOutlines(tr, bt[name], [], !IsSheet(name));
        return bt[name];
    }

    /// <summary>Block tờ trình tự (ZALDELIA_MAU_TT_*): không thêm viền/hạ wipeout ở cấp ngoài cùng.</summary>
    private static bool IsSheet(string name) => name.StartsWith("ZALDELIA_MAU_TT_", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Marker texts appended to BlockTableRecord.Comments; their presence shows that a block is
    /// already outlined or already reordered.
    /// </summary>
    private const string OutlineMark = "[ZALDELIA viền wipeout]";
    private const string BottomMark = "[ZALDELIA wipeout dưới]";

    /// <summary>Đệ quy khắp mọi block con: dựng lại block kích thước còn thiếu; ở cấp có
    /// <paramref name="self"/> thì thêm viền polyline cho wipeout, hạ wipeout xuống dưới và
    /// đánh dấu vào Comments để không làm lại.</summary>
    private static void EnsureOutlines(Transaction tr, ObjectId btrId, HashSet<ObjectId> seen, bool self = true) {
        // The seen set stops a block that is shared or nests itself from being visited twice; Get
        // starts each walk with a fresh set.
        if (!seen.Add(btrId)) return;
        var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
        var wipeouts = new List<Wipeout>();
        foreach (ObjectId id in btr) {
            if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br) {
                EnsureOutlines(tr, br.BlockTableRecord, seen);
                continue;
            }
            if (tr.GetObject(id, OpenMode.ForRead) is Wipeout w) { wipeouts.Add(w); continue; }
            // A dimension without its generated block has one rebuilt; host exceptions are
            // swallowed so one bad dimension does not stop the walk.
            if (tr.GetObject(id, OpenMode.ForRead) is Dimension dimRef && dimRef.DimBlockId.IsNull) {
                dimRef.UpgradeOpen();
                try { dimRef.RecomputeDimensionBlock(true); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
        }
        bool frameWanted = !btr.Comments.Contains(OutlineMark);
        bool bottomWanted = !btr.Comments.Contains(BottomMark);
        // Nothing is opened for write when this level is excluded, holds no wipeout, or already
        // carries both marks.
        if (!self || wipeouts.Count == 0 || (!frameWanted && !bottomWanted)) return;
        btr.UpgradeOpen();
        var draw = (DrawOrderTable)tr.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite);
        if (frameWanted)
            foreach (var wo in wipeouts) {
                Point3dCollection vs;
                try { vs = wo.GetVertices(); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (vs.Count < 3) continue;
                var pl = new Polyline();
                int n = vs.Count;
                // The vertex list may repeat the first point at the end; dropping it avoids a
                // zero-length edge, e.g. a square read as 5 points becomes 4 vertices.
                if (vs[0].DistanceTo(vs[n - 1]) < 1e-6) n--;
                for (int i = 0; i < n; i++) pl.AddVertexAt(i, new Point2d(vs[i].X, vs[i].Y), 0, 0, 0);
                pl.Closed = true;
                pl.LayerId = wo.LayerId;
                pl.Color = wo.Color;
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        var oc = new ObjectIdCollection();
        foreach (var wo in wipeouts) oc.Add(wo.ObjectId);
        // Wipeouts go to the bottom of this block's draw order, so the new borders and other
        // entities draw above the masks.
        draw.MoveToBottom(oc);
        string tag = btr.Comments;
        if (frameWanted) tag += " " + OutlineMark;
        if (bottomWanted) tag += " " + BottomMark;
        // Marks are appended to any existing Comments and the result trimmed, so an empty Comments
        // gains no leading space.
        btr.Comments = tag.Trim();
    }

    /// <summary>Đặt block mẫu sao cho ngắm của nó nằm tại <paramref name="at"/>
    /// (ScaleFactors mẫu tùy chọn, ngắm = anchor*sx).</summary>
    public static BlockReference Place(ObjectId def, V2 anchor, V2 at, double rotation, double sx = 1, double sy = 1) {
        // Rotates and scales the anchor as the reference will, then subtracts it from the target:
        // anchor (10, 0), sx 2, rotation π/2 and at (100, 50) give a rotated anchor of (0, 20) and
        // an insertion point of (100, 30).
        double c = System.Math.Cos(rotation), s = System.Math.Sin(rotation);
        double ax = anchor.X * sx, ay = anchor.Y * sy;
        var pos = new Point3d(at.X - (ax * c - ay * s), at.Y - (ax * s + ay * c), 0);
        // The reference is returned unattached; the caller must append it to a block and add it to
        // the transaction.
        return new BlockReference(pos, def) { Rotation = rotation, ScaleFactors = new Scale3d(sx, sy, 1) };
    }

    private static string LibraryPath() {
        using var src = typeof(SampleBlocks).Assembly.GetManifestResourceStream(Resource)
            ?? throw new System.InvalidOperationException("Không tìm thấy thư viện block mẫu trong DLL");
        string dir = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "DraneVik", "cache");
        System.IO.Directory.CreateDirectory(dir);
        string path = System.IO.Path.Combine(dir, "vi-chong-mau.dwg");
        // The resource is written out only when the cached copy is missing or its length differs;
        // a cached copy of equal length is reused.
        if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length != src.Length) {
            using var dst = System.IO.File.Create(path);
            src.CopyTo(dst);
        }
        return path;
    }
}
