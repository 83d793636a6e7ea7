/*
 * Draws map-sheet frames and places hand-drawn map symbols in the drawing. Sheets keeps reopening
 * the dialog, filling the shared static State from two picked corners or from the drawing extents,
 * until Draw is chosen; Draw then clears and rebuilds each chosen sheet under its own tag. Render
 * is the one routine that turns a FrameDrawing's shapes and labels into Lines, Polylines and
 * DBText. DrawFrame, DrawAreaFrame, GridBlock and DrawFrameOnPaper differ only in which frame
 * parts they keep, the transform they apply and where each entity goes. Symbols loops over picked
 * points and draws each symbol under its own tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>
    /// Vẽ khung mảnh tỷ lệ (map:sheets) và ký hiệu vẽ tay (map:symbol).
    /// </summary>
    public static class MapService
    {
        public const string FrameLayer = "TD-KHUNG_MANH";
        public const string OuterLayer = "TD-KHUNG_MANH_NGOAI";
        public const string GridLayer = "TD-LUOI_KM";
        public const string NoteLayer = "TD-KHUNG_GHICHU";
        public const string SymbolTag = "TD:KH";

        static SurveyController C => SurveyController.Instance;

        /// <summary>
        /// Static, so the area and options the user set outlive each dialog round and each later
        /// run of Sheets while the class stays loaded.
        /// </summary>
        static readonly SheetState State = new SheetState();

        /// <summary>
        /// Draw passes this tag to both DrawHelper.Clear and the DrawHelper it creates, so
        /// redrawing a sheet touches only entities under that sheet's name.
        /// </summary>
        public static string Tag(MapSheet s) => "TD:MANH:" + s.Name;    // xoá riêng 1 mảnh

        public static void Sheets(Document doc)
        {
            var db = doc.Database;
            MapSheetDialog dlg;
            // PickArea and Extents only update State and go round again to reopen the dialog. A
            // null dialog, or any action other than Draw, leaves without drawing.
            while (true)
            {
                SheetAction act;
                (act, dlg) = MapSheetDialog.Show(State);
                if (dlg == null) return;
                if (act == SheetAction.PickArea)
                {
                    var p1 = doc.Editor.GetPoint("\nGóc thứ nhất của vùng cần chia mảnh: ");
                    if (p1.Status != PromptStatus.OK) continue;
                    var opt = new PromptCornerOptions("\nGóc đối diện: ", p1.Value);
                    var p2 = doc.Editor.GetCorner(opt);
                    if (p2.Status != PromptStatus.OK) continue;
                    // Editor points come back in the current UCS; transforming them puts State in
                    // world coordinates, with N taken from Y and E from X.
                    var a = p1.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    var b = p2.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    // Min/Max accept corners picked in any order: corners (500,200) and (100,800)
                    // give E0=100, N0=200, E1=500, N1=800.
                    State.N0 = Math.Min(a.Y, b.Y); State.E0 = Math.Min(a.X, b.X);
                    State.N1 = Math.Max(a.Y, b.Y); State.E1 = Math.Max(a.X, b.X);
                    continue;                          // mở lại dialog với 4 góc đã điền
                }
                if (act == SheetAction.Extents)
                {
                    db.UpdateExt(true);
                    // Extents narrower than 1 unit on either axis, or with an X coordinate beyond
                    // 1e9 in magnitude, are treated as an empty drawing and the user is asked to
                    // pick corners instead.
                    if (db.Extmax.Y - db.Extmin.Y < 1 || db.Extmax.X - db.Extmin.X < 1
                        || Math.Abs(db.Extmin.X) > 1e9 || Math.Abs(db.Extmax.X) > 1e9)
                    { doc.Editor.WriteMessage("\n[ZALDELIA] Bản vẽ trống — chọn vùng bằng 2 góc."); continue; }
                    State.N0 = db.Extmin.Y; State.E0 = db.Extmin.X;
                    State.N1 = db.Extmax.Y; State.E1 = db.Extmax.X;
                    continue;                          // mở lại dialog đã điền vùng
                }
                if (act != SheetAction.Draw) return;
                break;                                 // nút Vẽ
            }
            // The document is locked while Draw writes to the database. The coordinate system
            // description is passed only when SurveyStore has one, otherwise an empty string.
            int n;
            using (doc.LockDocument())
                n = Draw(db, dlg.Chosen, State,
                    SurveyStore.HasSystem(db) ? SurveyStore.GetSystem(db).Describe() : "");
            C.Status = $"Đã vẽ khung {n} mảnh tỷ lệ 1:{State.Scale} (layer {FrameLayer}).";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        }

        /// <summary>Vẽ khung các mảnh đã chọn. Trả số mảnh.</summary>
        public static int Draw(Database db, IReadOnlyList<MapSheet> sheets, SheetState st, string system)
        {
            // Each sheet is cleared, rebuilt and committed on its own, so sheets before a failing
            // one stay drawn. The sheet is passed as index data only when st.Index is set.
            foreach (var s in sheets)
            {
                DrawHelper.Clear(db, Tag(s));
                using var h = new DrawHelper(db, Tag(s));
                var f = MapFrame.Build(new FrameSpec(s.N0, s.E0, s.N1, s.E1, st.Scale, s.Name,
                    system, st.Grid, 0, st.Index ? s : null));
                DrawFrame(h, f);
                h.Commit();
            }
            // Returns the number of sheets requested, not the number of entities; an empty list
            // draws nothing and returns 0.
            return sheets.Count;
        }

        /// <summary>
        /// 4 layer khung mảnh (tên — màu — độ dày).
        /// </summary>
        static readonly (string Name, short Color, LineWeight Weight)[] FrameLayers =
        {
            (FrameLayer, 7, LineWeight.ByLayer),                          // khung trong
            (OuterLayer, 7, LineWeight.LineWeight070),                    // khung ngoài
            (GridLayer, 8, LineWeight.ByLayer),
            (NoteLayer, 7, LineWeight.ByLayer),
        };

        /// <summary>Vẽ 1 khung đầy đủ: bảo đảm layer đúng thuộc tính rồi đổ các entity.
        /// Trả các entity vừa thêm.</summary>
        public static List<Entity> DrawFrame(DrawHelper h, FrameDrawing d)
        {
            // Runs on every call, so the four frame layers always carry the colours and weights
            // from FrameLayers.
            foreach (var (name, color, weight) in FrameLayers)
                h.Layer(name, color, weight);                // bảo đảm + GHI ĐÈ thuộc tính
            var added = new List<Entity>();
            // With paper false, Render drops Paper-part items and keeps everything else unshifted.
            // The callback records the entity that h.Add returns.
            Render(d, h.Db, h.TextStyle, Matrix3d.Identity, false, (e, layer) =>
            {
                added.Add(h.Add(e, layer));
                return e;
            });
            return added;
        }

        /// <summary>Vẽ khung vùng: phần ngoài Model và nhãn vẽ trực tiếp, phần Model gom vào
        /// 1 block lưới đặt tại <paramref name="origin"/>. Trả các entity vừa thêm.</summary>
        public static List<Entity> DrawAreaFrame(DrawHelper h, FrameDrawing d, Point3d origin)
        {
            foreach (var (name, color, weight) in FrameLayers)
                h.Layer(name, color, weight);
            // The copy leaves out Model shapes, and Render then drops Paper items, so only the
            // remaining parts and non-Paper labels are drawn directly. Nodes are left out of the
            // copy because they go into the grid block.
            var frame = new FrameDrawing();
            frame.Shapes.AddRange(d.Shapes.Where(s => s.Part != FramePart.Model));
            frame.Labels.AddRange(d.Labels);
            var added = new List<Entity>();
            Render(frame, h.Db, h.TextStyle, Matrix3d.Identity, false, (e, layer) =>
            {
                added.Add(h.Add(e, layer));
                return e;
            });
            // GridBlock uses the original drawing, so it sees the Model shapes and nodes that were
            // left out above.
            var grid = GridBlock(h.Tr, h.Db, d, origin);
            if (grid != null) added.Add(h.Add(grid, GridLayer));
            return added;
        }

        /// <summary>
        /// Gom phần Model của khung và các nút lưới vào 1 block vô danh, đặt tại
        /// <paramref name="origin"/>. Trả null nếu không có gì để gom.
        /// </summary>
        public static BlockReference GridBlock(Transaction tr, Database db, FrameDrawing d,
            Point3d origin)
        {
            var model = new FrameDrawing();
            model.Shapes.AddRange(d.Shapes.Where(s => s.Part == FramePart.Model));
            // No Model shapes and no nodes means there is no block to build.
            if (model.Shapes.Count == 0 && d.Nodes.Count == 0) return null;
            var lid = LayerService.EnsureStandard(
                db, tr, GridLayer, 8, LineWeight.ByLayer);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // The "*U" name makes this an anonymous block definition.
            var def = new BlockTableRecord { Name = "*U" };
            var id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            void Append(Entity e)
            {
                e.LayerId = lid;
                def.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            // The shift by Point3d.Origin - origin stores geometry relative to origin, and the
            // reference inserted at origin puts it back. Example: a point at (1000,2000) with
            // origin (1000,1500) is stored as (0,500). No text style is needed because this
            // drawing holds only shapes.
            Render(model, db, ObjectId.Null,
                Matrix3d.Displacement(Point3d.Origin - origin), false,
                (e, _) => { Append(e); return e; });
            // Nodes get the same shift by hand and become DBPoints on the grid layer.
            foreach (var (x, y) in d.Nodes)                  // nút lưới = điểm
                Append(new DBPoint(new Point3d(x - origin.X, y - origin.Y, 0)));
            return new BlockReference(origin, id);
        }

        /// <summary>Đổ khung (bỏ phần Model) vào 1 BTR giấy có sẵn; mỗi entity gắn XData
        /// 1001:"ZALDELIA" + 1000:tag. Trả số entity đã thêm.</summary>
        public static int DrawFrameOnPaper(Transaction tr, BlockTableRecord btr,
            FrameDrawing d, Matrix3d toPaper, string tag)
        {
            var db = btr.Database;
            // Maps each frame layer name to its ensured layer id. Every item drawn here must use
            // one of these four names, or the lookup in the callback throws.
            var layers = FrameLayers.ToDictionary(l => l.Name,
                l => LayerService.EnsureStandard(db, tr, l.Name, l.Color, l.Weight));
            int n = 0;
            // With paper true, Model items are dropped and toPaper is applied to each entity
            // before it is appended.
            Render(d, db, DrawHelper.EnsureTextStyle(db, tr), toPaper, true,
                (e, layer) =>
                {
                    e.LayerId = layers[layer];
                    btr.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                    Xd.Set(e, new[] { new TypedValue(1001, "ZALDELIA"), new TypedValue(1000, tag) });
                    n++;
                    return e;
                });
            return n;
        }

        /// <summary>
        /// Đổ FrameDrawing vào không gian đích qua <paramref name="add"/>: khi
        /// <paramref name="paper"/> bỏ phần Model, ngược lại bỏ phần Paper.
        /// </summary>
        static void Render(FrameDrawing d, Database db, ObjectId textStyle, Matrix3d xf, bool paper,
            Func<Entity, string, Entity> add)
        {
            // Paper mode drops Model items; any other mode drops Paper items. Other parts are
            // always kept.
            bool Skip(FramePart s) => paper ? s == FramePart.Model : s == FramePart.Paper;
            foreach (var s in d.Shapes)
            {
                if (Skip(s.Part)) continue;
                Entity e;
                // Only an open, zero-width, two-point shape becomes a Line. Everything else
                // becomes a Polyline with straight segments and the shape's width at every vertex.
                if (s.Points.Count == 2 && !s.Closed && s.Width <= 0)
                    e = new Line(new Point3d(s.Points[0].Item1, s.Points[0].Item2, 0),
                                 new Point3d(s.Points[1].Item1, s.Points[1].Item2, 0));
                else
                {
                    var pl = new Polyline();
                    foreach (var (x, y) in s.Points)
                        pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), 0, s.Width, s.Width);
                    pl.Closed = s.Closed;
                    e = pl;
                }
                // Without a colour on the shape, the entity keeps its default colour.
                if (s.Color != null) e.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)s.Color);
                e.TransformBy(xf);
                add(e, s.Layer);
            }
            foreach (var l in d.Labels)
            {
                if (Skip(l.Part)) continue;
                var ha = l.Align == FrameAlign.Center ? TextHorizontalMode.TextCenter
                       : l.Align == FrameAlign.Right ? TextHorizontalMode.TextRight
                       : TextHorizontalMode.TextLeft;
                var va = l.Middle ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBase;
                var pos = new Point3d(l.X, l.Y, 0);
                var t = new DBText
                {
                    TextString = l.Text, Height = l.Height,
                    HorizontalMode = ha, VerticalMode = va,
                    TextStyleId = textStyle,
                    Position = pos, Rotation = l.Rotation,
                };
                // Left/base text is placed by Position alone. Any other justification also needs
                // AlignmentPoint, set to the same point before the transform so both move
                // together.
                bool justified = ha != TextHorizontalMode.TextLeft || va != TextVerticalMode.TextBase;
                if (justified) t.AlignmentPoint = pos;    // AdjustAlignment tịnh tiến theo AlignmentPoint
                t.TransformBy(xf);
                add(t, l.Layer);
                // AdjustAlignment recomputes the text's geometry from its alignment point and is
                // called only after the text has been handed to add.
                if (justified) t.AdjustAlignment(db);
            }
        }
        #region Ký hiệu vẽ tay
        /// <summary>Chèn ký hiệu vẽ tay tại các điểm chọn lần lượt, tới khi nhấn Enter.</summary>
        public static void Symbols(Document doc)
        {
            var prefs = SurveySettings.Load();
            var res = SymbolDialog.Show(prefs.SymbolMm);
            var sym = res?.Symbol; if (sym == null) return;
            // Converts paper millimetres to ground metres: 3 mm at scale 2000 gives 3 * 2000 /
            // 1000 = 6 m.
            double sz = res.SizeMm * prefs.MapScale / 1000.0;     // cỡ mm → mét thực địa
            int n = 0;
            while (true)
            {
                var p = doc.Editor.GetPoint(new PromptPointOptions(
                    "\nĐiểm chèn \"" + sym.Name + "\" (Enter để xong): ") { AllowNone = true });
                // Enter (allowed through AllowNone) or a cancel ends the loop; symbols already
                // placed stay committed.
                if (p.Status != PromptStatus.OK) break;
                var pt = p.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                // The first 10 hex characters of a new GUID give each placed symbol its own
                // handle.
                var handle = System.Guid.NewGuid().ToString("N").Substring(0, 10);
                var inst = new SymbolInstance(sym.Key, pt.X, pt.Y, res.SizeMm,
                    (int)System.Math.Round(prefs.MapScale), res.Rotation, handle);
                using (doc.LockDocument())
                using (var h = new DrawHelper(doc.Database, inst.Format()))
                {
                    // NE takes northing first, so Y is passed before X.
                    SymbolDrawer.Draw(h, sym, new NE(pt.Y, pt.X), sz, null, null, res.Rotation);
                    // The label is offset from the insertion point by 0.7 × size to the right and
                    // 0.2 × size down: with sz = 6 that is 4.2 right and 1.2 down.
                    if (res.LabelText.Length > 0)
                        h.Text(res.LabelText, pt.X + sz * 0.7, pt.Y - sz * 0.2,
                            prefs.TextHeight, sym.Layer);
                    h.Commit();
                }
                n++;
            }
            // A status message is written only when at least one symbol was placed.
            if (n > 0)
            {
                C.Status = $"Đã chèn {n} ký hiệu \"{sym.Name}\" (layer {sym.Layer}).";
                doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
            }
        }
        #endregion

    }
}
