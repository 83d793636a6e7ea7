/*
 * Defines an A3 landscape frame block in paper millimetres and inserts it scaled by the drawing
 * scale denominator, so that plotting at that scale gives a true-size sheet. Ensure looks the
 * block up by name and builds it only when it is missing. It creates the layers, text styles,
 * three closed rectangles and five attributes, all centred at the centre of the title cell. Insert
 * calls Ensure, adds a reference to the given space, then creates one attribute reference per
 * non-constant definition from the given values. Everything runs in the caller's transaction, and
 * the space must already be open for write.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Core.Drafting
{
    /// <summary>
    /// Khung giấy A3 ngang ZALDELIA — block ZALDELIA_KHUNG_A3 (điểm chèn = đỉnh trái dưới mép in,
    /// hệ số chèn = mẫu số tỷ lệ → model in 1:1 ra giấy thật ở tỷ lệ đã chọn).
    /// Gồm: mép A3 (420×297), khung trình bày (lề trái 20, còn lại 10), ô tên (5 thuộc tính).
    /// </summary>
    public static class FrameBlock
    {
        public const string Name = "ZALDELIA_KHUNG_A3";
        public const double PaperW = 420, PaperH = 297;
        /// <summary>
        /// The inner frame leaves 20 on the left and 10 on the other sides, giving 420-10 = 410 and
        /// 297-10 = 287.
        /// </summary>
        public const double InnerX0 = 20, InnerY0 = 10, InnerX1 = 410, InnerY1 = 287;
        /// <summary>
        /// The title cell spans 330..410 by 279..287 (80×8), so its centre is (370, 283), the point
        /// Att uses.
        /// </summary>
        public const double CodeX0 = 330, CodeY0 = 279;   // góc trên bên phải khung — ô MÃ TỜ

        public static ObjectId Ensure(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // An existing definition is returned unchanged, so edits to this geometry never reach
            // drawings that already contain the block.
            if (bt.Has(Name)) return bt[Name];

            // Returns the regular Times style id, which is used for every attribute.
            var times = ZaldeliaDrafting.EnsureTextStyles(db, tr);
            var layPaper = Features.Layers.LayerService.EnsureStandard(db, tr, "KC-MEP_GIAY", 8);
            var layFrame = Features.Layers.LayerService.EnsureStandard(db, tr, "KC-KHUNG", 7);
            var layTitle = Features.Layers.LayerService.EnsureStandard(db, tr, "KC-KHUNG_TEN", 7);

            // The table is opened for read above and must be upgraded before Add.
            bt.UpgradeOpen();
            var rec = new BlockTableRecord { Name = Name, Origin = Point3d.Origin,
                Comments = "Khung A3 ngang ZALDELIA — chèn với hệ số = mẫu số tỷ lệ" };
            var id = bt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);

            void Add(Entity e, ObjectId layer) { e.LayerId = layer; rec.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }

            Add(Rect(0, 0, PaperW, PaperH), layPaper);
            Add(Rect(InnerX0, InnerY0, InnerX1, InnerY1), layFrame);
            // Ô tên = khung con góc trên bên phải.
            Add(Rect(CodeX0, CodeY0, InnerX1, InnerY1), layTitle);
            // Only MA_TO is visible; the other four are stored as invisible data on the same
            // centre point.
            void Txt(string tag, string prompt, bool visible) { Add(Att(tag, prompt, visible, times), layTitle); }
            Txt("MA_TO",  "Mã tờ (mã bộ.số tờ)", true);
            Txt("MA_BO",  "Mã bộ hộ chiếu", false);
            Txt("SO_TO",  "Số tờ", false);
            Txt("TY_LE",  "Tỷ lệ", false);
            Txt("TEN_TO", "Tên tờ", false);
            return id;
        }

        private static Polyline Rect(double x0, double y0, double x1, double y1)
        {
            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            pl.Closed = true;
            return pl;
        }

        /// <summary>Chèn khung + điền ô tên.</summary>
        public static BlockReference Insert(Database db, Transaction tr, BlockTableRecord space,
            Point3d origin, int scale, string setCode, string sheetNo, string title)
        {
            var blockId = Ensure(db, tr);
            // A scale of 100 makes the 420×297 sheet span 42000×29700 drawing units.
            var br = new BlockReference(origin, blockId) { ScaleFactors = new Scale3d(scale) };
            br.LayerId = Features.Layers.LayerService.EnsureStandard(db, tr, "KC-KHUNG", 7);
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);

            // setCode and sheetNo must not be null because Trim is called on both. "HC1" with "3"
            // gives "HC1.3", an empty set code gives just "3", and if both are empty the result is
            // empty.
            var code = setCode.Trim().Length == 0 ? sheetNo.Trim()
                     : sheetNo.Trim().Length == 0 ? setCode.Trim() : $"{setCode.Trim()}.{sheetNo.Trim()}";
            var values = new Dictionary<string, string>
            {
                ["MA_TO"] = code, ["MA_BO"] = setCode.Trim(), ["SO_TO"] = sheetNo.Trim(),
                ["TY_LE"] = $"1:{scale}", ["TEN_TO"] = title,
            };
            var bd = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            // The definition also holds the rectangles; the as-cast filters down to attribute
            // definitions.
            foreach (ObjectId aid in bd)
            {
                var ad = tr.GetObject(aid, OpenMode.ForRead) as AttributeDefinition;
                if (ad == null || ad.Constant) continue;
                var ar = new AttributeReference();
                // Copies the definition's properties and places the reference using the block
                // transform, so its position and height follow the insertion point and scale.
                ar.SetAttributeFromBlock(ad, br.BlockTransform);
                // Tags that have no entry in the dictionary get an empty string.
                ar.TextString = values.TryGetValue(ad.Tag, out var v) ? v : "";
                // Every attribute here is mid-aligned, so AdjustAlignment is needed to recompute
                // the text position from the transformed alignment point.
                if (ar.HorizontalMode != TextHorizontalMode.TextLeft || ar.VerticalMode != TextVerticalMode.TextBase)
                    ar.AdjustAlignment(db);
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
            }
            return br;
        }

        private static AttributeDefinition Att(string tag, string prompt, bool visible, ObjectId times)
        {
            // Neo giữa ô tên (tâm = (370, 283)) — ẩn trừ mã tờ.
            var ad = new AttributeDefinition
            {
                Tag = tag, Prompt = prompt, TextString = "",
                Height = 2.5, TextStyleId = times, Invisible = !visible,
                HorizontalMode = TextHorizontalMode.TextMid, VerticalMode = TextVerticalMode.TextVerticalMid,
            };
            // For mid alignment, AlignmentPoint fixes the placement, and Position is set to the
            // same point so the two agree.
            var pos = new Point3d(370, 283, 0);
            ad.Position = pos;
            ad.AlignmentPoint = pos;
            return ad;
        }
    }
}
