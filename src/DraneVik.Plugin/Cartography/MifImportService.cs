/*
 * Draws a read MIF document into the drawing: points (as points, plus the mapped ZALDELIA symbol),
 * lines, polylines, regions (outline and mapped fill, holes found by nesting) and texts, on layers
 * named from the prefix, the file name and an optional attribute column, with linetypes, fills and
 * colours from the style map. Each object's MID attributes go into its ZALDELIA_MIF dictionary,
 * and an attribute column can be written as a label. Every entity carries the tag of the file, so
 * importing the same file again can replace the previous import.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography;

public static class MifImportService
{
    /// <summary>Name of the dictionary that holds an object's MID attributes.</summary>
    public const string AttributeDict = "ZALDELIA_MIF";

    /// <summary>Tag of every entity imported from the file, so a new import can replace them.</summary>
    public static string TagOf(string path) => "MIF|" + Path.GetFileNameWithoutExtension(path).ToUpperInvariant();

    public static MifImportResult Import(Document doc, string path, MifDocument mif, MifImportOptions o, MifStyleMap map)
    {
        var r = new MifImportResult { Encoding = mif.EncodingUsed };
        (r.CoordWarn, r.CoordMessage) = MifReader.Assess(mif);
        r.Warnings.AddRange(mif.Warnings);
        var db = doc.Database;
        var name = Path.GetFileNameWithoutExtension(path);
        var tag = TagOf(path);
        int layerCol = o.LayerColumn.Length > 0 ? mif.ColumnIndex(o.LayerColumn) : -1;
        int labelCol = o.LabelColumn.Length > 0 ? mif.ColumnIndex(o.LabelColumn) : -1;
        // Sizes given in paper millimetres become drawing units at the map scale.
        double k = o.Scale / 1000.0;
        using (doc.LockDocument())
        {
            if (o.Replace) r.Replaced = DrawHelper.Clear(db, tag);
            using var h = new DrawHelper(db, tag);
            foreach (var parent in mif.Objects)
                foreach (var e in parent.Flatten())
                {
                    string? Cell(int c) => c >= 0 && c < parent.Attributes.Length ? parent.Attributes[c] : null;
                    var layer = MifLayerNamer.Name(o.Prefix, name, layerCol >= 0 ? Cell(layerCol) ?? "" : null, o.Ascii);
                    r.Layers.Add(layer);
                    r.Counts[e.Kind] = r.Counts.TryGetValue(e.Kind, out var n) ? n + 1 : 1;
                    var made = Draw(h, e, layer, o, map, k, r);
                    r.Entities += made.Count;
                    if (made.Count > 0 && parent.Attributes.Length > 0) Attach(h.Tr, made[0], mif.Columns, parent.Attributes);
                    if (Cell(labelCol) is { Length: > 0 } label && Anchor(e) is { } at)
                    {
                        h.Text(label, at.X, at.Y, o.LabelMm * k, layer, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
                        r.Labels++;
                        r.Entities++;
                    }
                }
            h.Commit();
        }
        return r;
    }

    /// <summary>Colour for an RGB value: the map's ACI rule, else the true colour when the map keeps it, else by layer.</summary>
    private static Color? ColorOf(MifStyleMap map, int rgb) =>
        map.AciFor(rgb) is short aci ? Color.FromColorIndex(ColorMethod.ByAci, aci)
        : map.TrueColor ? Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) : null;

    private static List<Entity> Draw(DrawHelper h, MifObject e, string layer, MifImportOptions o, MifStyleMap map, double k, MifImportResult r)
    {
        var made = new List<Entity>();
        var pen = e.Pen is { } p ? ColorOf(map, p.Color) : null;
        void Line(Entity ent)
        {
            if (pen != null) ent.Color = pen;
            if (e.Pen is { } p2 && map.LinetypeFor(p2.Pattern) is { Length: > 0 } lt && lt != "Continuous")
                ent.LinetypeId = LayerService.Linetype(h.Db, h.Tr, lt);
            made.Add(ent);
        }
        switch (e.Kind)
        {
            case MifKind.Point:
            {
                var (x, y) = e.Parts[0][0];
                var pt = h.Add(new DBPoint(new Point3d(x, y, 0)), layer);
                if (e.Symbol is { } s && ColorOf(map, s.Color) is { } sc) pt.Color = sc;
                made.Add(pt);
                // A mapped shape also gets the ZALDELIA symbol, sized from the MapInfo points (1 pt = 0.3528 mm).
                if (e.Symbol is { } sym && map.SymbolFor(sym.Shape) is { } key && MapSymbols.Find(key) is { } ms)
                    r.Entities += SymbolDrawer.Draw(h, ms, new NE(y, x), Math.Max(1, sym.Size) * 0.3528 * k, layer, null, sym.Rotation);
                break;
            }
            case MifKind.Line or MifKind.Polyline:
                foreach (var part in e.Parts.Where(q => q.Count >= 2)) Line(h.Poly(part, layer));
                break;
            case MifKind.Region:
            {
                var rings = e.Parts.Where(q => q.Count >= 3).Select(q => (IReadOnlyList<(double X, double Y)>)q).ToList();
                var rule = e.Brush is { } b && o.Hatch ? map.BrushFor(b.Pattern) : null;
                bool fill = rule is { Fill: "solid" or "lines" };
                // A blank pen draws no outline when the region is filled.
                bool outline = !fill || e.Pen is not { Pattern: 1 };
                if (outline) foreach (var ring in rings) Line(h.Poly(ring, layer, closed: true));
                if (fill && rings.Count > 0)
                    foreach (var (outer, holes) in CartoGeometry.Nest(rings))
                    {
                        var hatch = CartoService.FillRegion(h, rings[outer], holes.Select(i => rings[i]).ToList(), layer,
                            rule!.Fill == "solid", rule.SpacingMm * k, rule.AngleDeg, rule.Cross, ColorOf(map, e.Brush!.ForeColor));
                        if (hatch == null) { r.Warnings.Add($"dòng {e.Line}: không tô được vùng."); continue; }
                        made.Add(hatch);
                        r.Hatches++;
                    }
                break;
            }
            case MifKind.Text when o.Texts && e.Text.Trim().Length > 0:
            {
                var (x1, y1) = e.Parts[0][0];
                var (x2, _) = e.Parts[0][1];
                var (hm, x) = e.Justify.ToLowerInvariant() switch
                {
                    "center" => (TextHorizontalMode.TextCenter, (x1 + x2) / 2),
                    "right" => (TextHorizontalMode.TextRight, x2),
                    _ => (TextHorizontalMode.TextLeft, x1),
                };
                var lines = e.Text.Split('\n');
                var fg = e.Font is { } f ? ColorOf(map, f.ForeColor) : null;
                // Lines run downwards from the top of the text box, the last one on its bottom edge.
                for (int i = 0; i < lines.Length; i++)
                {
                    var t = h.Text(lines[i], x, y1 + (lines.Length - 1 - i) * e.TextHeight, Math.Max(e.TextHeight, 1e-3), layer, hm,
                        TextVerticalMode.TextBase, e.Angle * Math.PI / 180);
                    if (fg != null) t.Color = fg;
                    made.Add(t);
                }
                break;
            }
        }
        return made;
    }

    /// <summary>Where a label goes: inside a region, at the middle of a line, beside a point or text.</summary>
    private static (double X, double Y)? Anchor(MifObject e)
    {
        if (e.Parts.Count == 0 || e.Parts[0].Count == 0) return null;
        var p = e.Parts[0];
        return e.Kind switch
        {
            MifKind.Region when p.Count >= 3 => e.Center ?? CartoGeometry.LabelPoint(p),
            MifKind.Line or MifKind.Polyline when p.Count >= 2 => At(p),
            _ => p[0],
        };
        static (double X, double Y) At(IReadOnlyList<(double X, double Y)> p)
        {
            var m = CartoGeometry.At(p, false, CartoGeometry.Length(p, false) / 2);
            return (m.X, m.Y);
        }
    }

    /// <summary>Writes the column names and values into the entity's ZALDELIA_MIF dictionary entry.</summary>
    private static void Attach(Transaction tr, Entity e, IReadOnlyList<MifColumn> cols, string[] vals)
    {
        e.CreateExtensionDictionary();
        var dict = (DBDictionary)tr.GetObject(e.ExtensionDictionary, OpenMode.ForWrite);
        var rb = new ResultBuffer();
        for (int i = 0; i < Math.Min(cols.Count, vals.Length); i++)
        {
            rb.Add(new TypedValue((int)DxfCode.Text, cols[i].Name));
            rb.Add(new TypedValue((int)DxfCode.Text, vals[i]));
        }
        var xr = new Xrecord { Data = rb };
        dict.SetAt(AttributeDict, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }
}
