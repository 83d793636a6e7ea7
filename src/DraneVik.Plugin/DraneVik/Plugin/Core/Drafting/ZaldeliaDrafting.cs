/*
 * Creates or refreshes the drawing styles used at each supported scale: two Times New Roman text
 * styles, one dimension style with two child styles, and one multileader style. All sizes are
 * given in paper millimetres and scaled by the scale denominator. Text styles are only created
 * when missing, while dimension and leader styles are rewritten on every call, so manual edits to
 * them are overwritten. Callers supply the open transaction. ArrowBlock briefly changes the
 * application's DIMBLK variable, and LinetypeScale opens its own transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace DraneVik.Plugin.Core.Drafting
{
    /// <summary>
    /// Kiểu dáng bản vẽ ZALDELIA — chữ Times New Roman, kiểu kích và kiểu chú giải theo tỷ lệ.
    /// Mọi hàm là lấy-hoặc-tạo: kiểu chữ đã có thì dùng luôn; kiểu kích/chú giải đã có thì
    /// được đặt lại thông số. Tên kiểu tách theo tỷ lệ vì DIMSCALE/hệ số chú giải tính theo
    /// MẪU SỐ tỷ lệ.
    /// </summary>
    public static class ZaldeliaDrafting
    {
        public const string Times = "ZALDELIA_TIMES";
        public const string TimesBold = "ZALDELIA_TIMES_DAM";

        // Các bậc cỡ chữ (mm trên giấy).
        public const double C1 = 1.8, C2 = 2.5, C3 = 3.5, C4 = 5, C5 = 7, C6 = 10;
        /// <summary>
        /// Dimension text uses the smallest size step, and note text is set separately at 2.0.
        /// </summary>
        public const double DimText = C1, NoteText = 2.0;     // chữ chú giải
        public const double FigureText = C2, SheetTitle = C3, TableText = C2;
        public const double DimTick = 1.2;                    // cỡ tick đường kích
        public const double LeaderArrow = 1.5;                // cỡ mũi tên khi không dùng tick
        public const double CenterPatternPaper = 6;           // chiều dài một chu kỳ nét CENTER trên giấy (mm)

        /// <summary>
        /// At scale 100 the names are "ZALDELIA_D100" and "ZALDELIA_GC100".
        /// </summary>
        public static string DimStyleName(int scale) => $"ZALDELIA_D{scale}";
        public static string LeaderStyleName(int scale) => $"ZALDELIA_GC{scale}";

        /// <summary>
        /// Makes sure the bold style exists but returns the regular style id, which callers use as
        /// their default.
        /// </summary>
        public static ObjectId EnsureTextStyles(Database db, Transaction tr)
        {
            EnsureTextStyle(db, tr, TimesBold, true);
            return EnsureTextStyle(db, tr, Times, false);
        }
        public static ObjectId TextStyle(Database db, Transaction tr, bool bold) =>
            EnsureTextStyle(db, tr, bold ? TimesBold : Times, bold);
        private static ObjectId EnsureTextStyle(Database db, Transaction tr, string name, bool bold)
        {
            var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // An existing style is returned without resetting its font.
            if (tst.Has(name)) return tst[name];
            if (!tst.IsWriteEnabled) tst.UpgradeOpen();
            var rec = new TextStyleTableRecord
            {
                Name = name, Font = new FontDescriptor("Times New Roman", bold, false, 0, 0),
                TextSize = 0, XScale = 1,
            };
            var id = tst.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        /// <summary>Kiểu ghi kích ZALDELIA cho tỷ lệ vẽ 1:<paramref name="scale"/> (in ra giấy xấp xỉ 1:1).</summary>
        public static ObjectId EnsureDimStyle(Database db, Transaction tr, int scale)
        {
            var name    = DimStyleName(scale);
            var times   = EnsureTextStyles(db, tr);
            // This may be ObjectId.Null if the oblique block could not be created; SetDim then
            // falls back to the default arrow size.
            var arrow   = ArrowBlock(db, tr, "_OBLIQUE");
            var id      = SetDim(db, tr, name, scale, times, arrow);
            // The child styles are passed a null arrow so they keep the default arrowheads rather
            // than ticks.
            SetDim(db, tr, name + "$4", scale, times, ObjectId.Null);
            SetDim(db, tr, name + "$3", scale, times, ObjectId.Null);
            return id;
        }
        private static ObjectId SetDim(Database db, Transaction tr, string name, int scale, ObjectId times, ObjectId arrow)
        {
            var dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            bool isNew = !dst.Has(name);
            // An existing record is opened for write and overwritten in place; a new one is added
            // to the table only at the end.
            var rec = isNew ? new DimStyleTableRecord { Name = name } : (DimStyleTableRecord)tr.GetObject(dst[name], OpenMode.ForWrite);
            var color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            // At 1:100, the 1.8 text height becomes 180 drawing units, which plots at 1.8 mm.
            rec.Dimscale   = scale;                        // đo thật × tỷ lệ → chữ in đúng 1.8mm
            rec.Dimtxt     = DimText;
            rec.Dimtxsty   = times;
            // Kiểu chính dùng tick (_OBLIQUE); kiểu con bán kính/đường kính ($4/$3) không có
            // khối riêng nên dùng mũi tên mặc định, cỡ LeaderArrow.
            rec.Dimasz     = arrow.IsNull ? LeaderArrow : DimTick;
            rec.Dimblk     = arrow;
            rec.Dimblk1    = arrow;
            rec.Dimblk2    = arrow;
            rec.Dimsah     = false;                       // hai đầu cùng dùng DIMBLK
            // The dimension line extends past the extension lines only when ticks are used.
            rec.Dimdle     = arrow.IsNull ? 0 : 1.0;
            rec.Dimexo     = 0.0;                        // đường gióng bắt đầu sát điểm đo
            rec.Dimexe     = 1.0;                        // đường gióng vượt qua đường kích 1 đơn vị
            rec.Dimgap     = 0.5;
            rec.Dimtad     = 1;                           // ghi LÊN TRÊN đường kích
            rec.Dimtih     = false;                       // ghi SONG SONG đường kích
            rec.Dimtoh     = false;
            rec.Dimtix     = true;                        // luôn đặt chữ giữa hai đường gióng
            rec.Dimdec     = 0;
            rec.Dimdsep    = ',';                         // dấu thập phân kiểu VN
            // Decimal linear units with no decimal places.
            rec.Dimlunit   = 2;
            rec.Dimadec    = 0;
            rec.Dimaunit   = 0;
            rec.Dimzin     = 8;                           // bỏ số 0 thừa ở cuối (0.50 → 0.5)
            rec.Dimatfit   = 3;
            rec.Dimtmove   = 1;
            rec.Dimtofl    = true;
            rec.Dimclrd    = color;                       // đường kích theo ByLayer
            rec.Dimclre    = color;
            rec.Dimclrt    = color;
            // Existing records are already in the table, so they are returned directly.
            if (!isNew) return rec.ObjectId;
            dst.UpgradeOpen();
            var id = dst.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        /// <summary>Lấy khối mũi tên theo tên chuẩn AutoCAD (vd. _OBLIQUE); chưa có thì để AutoCAD tự tạo qua DIMBLK.</summary>
        public static ObjectId ArrowBlock(Database db, Transaction tr, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(name)) return bt[name];
            // Đặt DIMBLK theo tên làm AutoCAD tự tạo khối; sau đó trả lại giá trị cũ ("." = mặc định).
            var previous = Application.GetSystemVariable("DIMBLK") as string ?? "";
            // The finally block restores the previous value even if setting the new name throws.
            try { Application.SetSystemVariable("DIMBLK", name); }
            finally { Application.SetSystemVariable("DIMBLK", previous.Length == 0 ? "." : previous); }
            // Returns Null when AutoCAD still created no block under that name.
            return bt.Has(name) ? bt[name] : ObjectId.Null;
        }

        /// <summary>Kiểu multileader ZALDELIA_GC&lt;tỷ lệ&gt; cho tỷ lệ 1:<paramref name="scale"/>.</summary>
        public static ObjectId EnsureLeaderStyle(Database db, Transaction tr, int scale)
        {
            var name = LeaderStyleName(scale);
            var styles = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
            var times = EnsureTextStyles(db, tr);
            bool isNew = !styles.Contains(name);
            // New styles are built in memory, while existing ones are opened for write and every
            // property below is reapplied.
            var ms = isNew ? new MLeaderStyle() : (MLeaderStyle)tr.GetObject(styles.GetAt(name), OpenMode.ForWrite);
            ms.ContentType = ContentType.MTextContent;      // chú giải bằng MTEXT
            ms.TextStyleId = times;
            ms.TextHeight = NoteText;
            ms.ArrowSize = LeaderArrow;
            ms.ArrowSymbolId = ObjectId.Null;         // mũi tên mặc định
            ms.EnableLanding = true; ms.EnableDogleg = true;
            ms.DoglegLength = 2.5; ms.LandingGap = 0.6;
            // At 1:100, the 2.0 note height and 1.5 arrow become 200 and 150 drawing units.
            ms.Scale = scale;
            ms.LeaderLineColor = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            ms.TextColor = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            // chữ gắn vào giữa dòng cuối cho cả leader bên trái lẫn bên phải
            ms.SetTextAttachmentType(TextAttachmentType.AttachmentMiddleOfBottom, LeaderDirectionType.LeftLeader);
            ms.SetTextAttachmentType(TextAttachmentType.AttachmentMiddleOfBottom, LeaderDirectionType.RightLeader);
            if (!isNew) return ms.ObjectId;
            // Posting adds the style to the multileader style dictionary under the given name; the
            // object is then registered with the transaction.
            var id = ms.PostMLeaderStyleToDb(db, name);
            tr.AddNewlyCreatedDBObject(ms, true);
            return id;
        }

        /// <summary>Hệ số tỷ lệ nét để một chu kỳ mẫu CENTER dài <see cref="CenterPatternPaper"/> mm trên giấy
        /// ở tỷ lệ 1:<paramref name="scale"/> (đã chia cho LTSCALE của bản vẽ).</summary>
        public static double LinetypeScale(Database db, int scale)
        {
            // The fallback pattern length of 2 is kept when CENTER is missing, has a near-zero
            // length, or the read fails.
            double pattern = 2;
            // AutoCAD runtime exceptions are swallowed, so this method always returns a number.
            try { using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has("CENTER") && tr.GetObject(lt["CENTER"], OpenMode.ForRead) is LinetypeTableRecord rec && rec.PatternLength > 1e-6)
                    pattern = rec.PatternLength;
                tr.Commit();
            } } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            // With a pattern of 2, scale 100 and LTSCALE 1, the result is 6/2*100 = 300; with
            // LTSCALE 10 it is 30. An LTSCALE near zero is treated as 1.
            return CenterPatternPaper / pattern * scale / (db.Ltscale > 1e-9 ? db.Ltscale : 1.0);
        }

        /// <summary>Đảm bảo toàn bộ kiểu dáng cho các tỷ lệ đã cho.</summary>
        public static void EnsureAll(Database db, Transaction tr, IEnumerable<int> scales)
        {
            EnsureTextStyles(db, tr);
            // A scale listed twice just rewrites the same dimension and leader styles.
            foreach (var s in scales) { EnsureDimStyle(db, tr, s); EnsureLeaderStyle(db, tr, s); }
        }

        /// <summary>Các tỷ lệ hỗ trợ (tỷ lệ 1:n).</summary>
        public static readonly int[] Scales = { 20, 25, 50, 75, 100, 150, 200, 500, 1000 };
    }
}
