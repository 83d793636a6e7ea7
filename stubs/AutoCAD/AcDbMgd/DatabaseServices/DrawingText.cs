// Part of the AutoCAD stand-in: the stand-in's own plain drawing format, one object a line, read by
// Database.ReadDwgFile and written by SaveAs; Describe gives the same one-line form for any entity.
//
//   # comment
//   LAYER name [color=N] [off] [frozen] [locked]
//   LINE [layer=L] [color=N] x,y,z x,y,z
//   CIRCLE [..] cx,cy,cz radius
//   ARC [..] cx,cy,cz radius startDegrees endDegrees
//   PLINE [..] [closed] [elev=z] x,y[,bulge] x,y[,bulge] ...
//   POLY3D [..] [closed] x,y,z x,y,z ...
//   POINT [..] x,y,z
//   TEXT [..] x,y,z height rotationDegrees text to the end of the line
//   MTEXT [..] x,y,z height text to the end of the line (\P breaks a line)
//   INSERT [..] blockName x,y,z [scale=s] [rot=degrees]
//   BLOCK name [x,y,z] ... END        (a block definition; its entities in between)
//   XDATA app code=value code=value   (extended data of the entity on the line above)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string N(double v) => Math.Round(v, 6).ToString("0.######", Inv);
        private static string P(Point3d p) => N(p.X) + "," + N(p.Y) + "," + N(p.Z);
        private static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);

        private static Point3d Pt(string s)
        {
            var a = s.Split(',');
            return new Point3d(D(a[0]), D(a[1]), a.Length > 2 ? D(a[2]) : 0);
        }

        public static void Read(Database db, string path)
        {
            var tr = db.TransactionManager.StartTransaction();
            try
            {
                var bt = (BlockTable)db.Find(db.BlockTableId.HandleValue);
                var layers = (LayerTable)db.Find(db.LayerTableId.HandleValue);
                var space = (BlockTableRecord)db.Find(SymbolUtilityServices.GetBlockModelSpaceId(db).HandleValue);
                BlockTableRecord target = space;
                DBObject last = null;
                var n = 0;
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    n++;
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    try
                    {
                        var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        var kind = words[0].ToUpperInvariant();
                        var opts = words.Skip(1).Where(w => w.Contains("=") && kind != "XDATA").ToDictionary(w => w.Split('=')[0].ToLowerInvariant(), w => w.Substring(w.IndexOf('=') + 1));
                        var flags = new HashSet<string>(words.Skip(1).Select(w => w.ToLowerInvariant()));
                        var args = words.Skip(1).Where(w => !w.Contains("=") && !IsFlag(w)).ToList();
                        // Text after the kind, the options and the first positional words, kept as written.
                        string Rest(int positional)
                        {
                            var pos = line.IndexOf(words[0], StringComparison.Ordinal) + words[0].Length;
                            for (int k = 1, seen = 0; k < words.Count && seen < positional; k++)
                            {
                                pos = line.IndexOf(words[k], pos, StringComparison.Ordinal) + words[k].Length;
                                if (!words[k].Contains("=") && !IsFlag(words[k])) seen++;
                            }
                            return line.Substring(pos).Trim().Trim('"');
                        }
                        switch (kind)
                        {
                            case "LAYER":
                                var rec = new LayerTableRecord { Name = words[1] };
                                if (opts.TryGetValue("color", out var c)) rec.Color = Color.FromColorIndex(ColorMethod.ByAci, short.Parse(c, Inv));
                                rec.IsOff = flags.Contains("off"); rec.IsFrozen = flags.Contains("frozen"); rec.IsLocked = flags.Contains("locked");
                                if (!layers.Has(rec.Name)) layers.Add(rec);
                                continue;
                            case "BLOCK":
                                target = new BlockTableRecord { Name = words[1], Origin = words.Count > 2 ? Pt(words[2]) : Point3d.Origin };
                                bt.Add(target);
                                continue;
                            case "END":
                                target = space;
                                continue;
                            case "XDATA":
                                var rb = new ResultBuffer(new TypedValue(1001, words[1]));
                                var apps = (RegAppTable)db.Find(db.RegAppTableId.HandleValue);
                                if (!apps.Has(words[1])) apps.Add(new RegAppTableRecord { Name = words[1] });
                                foreach (var w in words.Skip(2))
                                {
                                    var code = int.Parse(w.Substring(0, w.IndexOf('=')), Inv);
                                    var val = w.Substring(w.IndexOf('=') + 1);
                                    rb.Add(new TypedValue(code, code >= 1040 && code < 1060 ? D(val) : code >= 1060 && code < 1072 ? (object)int.Parse(val, Inv) : val));
                                }
                                last.XData = rb;
                                continue;
                        }
                        Entity e = kind switch
                        {
                            "LINE" => new Line(Pt(args[0]), Pt(args[1])),
                            "CIRCLE" => new Circle(Pt(args[0]), Vector3d.ZAxis, D(args[1])),
                            "ARC" => new Arc(Pt(args[0]), D(args[1]), D(args[2]) * Math.PI / 180, D(args[3]) * Math.PI / 180),
                            "PLINE" => Pline(args, flags.Contains("closed"), opts.TryGetValue("elev", out var el) ? D(el) : 0),
                            "POLY3D" => new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(args.Select(Pt).ToArray()), flags.Contains("closed")),
                            "POINT" => new DBPoint(Pt(args[0])),
                            "TEXT" => new DBText { Position = Pt(args[0]), Height = D(args[1]), Rotation = D(args[2]) * Math.PI / 180, TextString = Rest(3) },
                            "MTEXT" => new MText { Location = Pt(args[0]), TextHeight = D(args[1]), Contents = Rest(2) },
                            "INSERT" => new BlockReference(Pt(args[1]), bt[args[0]])
                            {
                                ScaleFactors = new Scale3d(opts.TryGetValue("scale", out var s) ? D(s) : 1),
                                Rotation = opts.TryGetValue("rot", out var r) ? D(r) * Math.PI / 180 : 0
                            },
                            _ => throw new FormatException("unknown kind " + kind)
                        };
                        if (opts.TryGetValue("layer", out var layer))
                        {
                            if (!layers.Has(layer)) layers.Add(new LayerTableRecord { Name = layer });
                            e.Layer = layer;
                        }
                        if (opts.TryGetValue("color", out var ci)) e.ColorIndex = int.Parse(ci, Inv);
                        target.AppendEntity(e);
                        last = e;
                    }
                    catch (System.Exception ex) when (!(ex is Runtime.Exception))
                    {
                        throw new Runtime.Exception(ErrorStatus.FilerError, $"{path}({n}): {ex.Message}");
                    }
                }
                tr.Commit();
            }
            finally
            {
                tr.Dispose();
            }
        }

        private static bool IsFlag(string w) => w.Equals("closed", StringComparison.OrdinalIgnoreCase) || w.Equals("off", StringComparison.OrdinalIgnoreCase)
            || w.Equals("frozen", StringComparison.OrdinalIgnoreCase) || w.Equals("locked", StringComparison.OrdinalIgnoreCase);

        private static Polyline Pline(List<string> vertices, bool closed, double elevation)
        {
            var pl = new Polyline { Closed = closed, Elevation = elevation };
            foreach (var v in vertices)
            {
                var a = v.Split(',');
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(D(a[0]), D(a[1])), a.Length > 2 ? D(a[2]) : 0, 0, 0);
            }
            return pl;
        }

        public static void Write(Database db, string path)
        {
            var sb = new StringBuilder("# drawing saved by the AutoCAD stand-in\n");
            var layers = (LayerTable)db.Find(db.LayerTableId.HandleValue);
            foreach (var l in layers.Records.OfType<LayerTableRecord>().Where(l => !l.IsErased && l.Name != "0"))
                sb.Append("LAYER ").Append(l.Name).Append(" color=").Append(l.Color.ColorIndex)
                  .Append(l.IsOff ? " off" : "").Append(l.IsFrozen ? " frozen" : "").Append(l.IsLocked ? " locked" : "").Append('\n');
            var bt = (BlockTable)db.Find(db.BlockTableId.HandleValue);
            foreach (var b in bt.Records.OfType<BlockTableRecord>().Where(b => !b.IsErased && !b.IsLayout && !b.IsAnonymous))
            {
                sb.Append("BLOCK ").Append(b.Name).Append(' ').Append(P(b.Origin)).Append('\n');
                foreach (var e in b.Entities) sb.Append(Line(e)).Append('\n');
                sb.Append("END\n");
            }
            var ms = (BlockTableRecord)db.Find(SymbolUtilityServices.GetBlockModelSpaceId(db).HandleValue);
            foreach (var e in ms.Entities) sb.Append(Line(e)).Append('\n');
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string Line(Entity e)
        {
            var d = Describe(e);
            var x = e.XData;
            if (x == null) return d;
            var sb = new StringBuilder(d);
            string app = null;
            foreach (var v in x)
            {
                if (v.TypeCode == 1001) { app = Convert.ToString(v.Value, Inv); sb.Append("\nXDATA ").Append(app); }
                else sb.Append(' ').Append(v.TypeCode).Append('=').Append(Convert.ToString(v.Value, Inv)?.Replace(' ', '_'));
            }
            return sb.ToString();
        }

        /// <summary>One line for the entity; kinds the format cannot read back start with '#'.</summary>
        public static string Describe(Entity e)
        {
            var head = $" layer={e.Layer}" + (e.Color.IsByAci ? " color=" + e.Color.ColorIndex : "");
            switch (e)
            {
                case Line l: return "LINE" + head + " " + P(l.StartPoint) + " " + P(l.EndPoint);
                case Circle c: return "CIRCLE" + head + " " + P(c.Center) + " " + N(c.Radius);
                case Arc a: return "ARC" + head + " " + P(a.Center) + " " + N(a.Radius) + " " + N(a.StartAngle * 180 / Math.PI) + " " + N(a.EndAngle * 180 / Math.PI);
                case Polyline p:
                    return "PLINE" + head + (p.Closed ? " closed" : "") + (p.Elevation != 0 ? " elev=" + N(p.Elevation) : "") + " "
                        + string.Join(" ", Enumerable.Range(0, p.NumberOfVertices).Select(i => N(p.GetPoint2dAt(i).X) + "," + N(p.GetPoint2dAt(i).Y) + (p.GetBulgeAt(i) != 0 ? "," + N(p.GetBulgeAt(i)) : "")));
                case Polyline3d p3:
                    return "POLY3D" + head + (p3.Closed ? " closed" : "") + " " + string.Join(" ", p3.VertexList().Select(v => P(v.Position)));
                case DBPoint pt: return "POINT" + head + " " + P(pt.Position);
                case AttributeReference ar: return "# ATTRIB" + head + " tag=" + ar.Tag + " " + ar.TextString;
                case DBText t: return "TEXT" + head + " " + P(t.Position) + " " + N(t.Height) + " " + N(t.Rotation * 180 / Math.PI) + " " + t.TextString;
                case MText m: return "MTEXT" + head + " " + P(m.Location) + " " + N(m.TextHeight) + " " + m.Contents.Replace("\n", "\\P");
                case Table tb: return "# TABLE" + head + " at=" + P(tb.Position) + " rows=" + tb.Rows.Count + " cols=" + tb.Columns.Count;
                case BlockReference br:
                    return "INSERT" + head + " " + br.Name + " " + P(br.Position)
                        + (br.ScaleFactors.X != 1 ? " scale=" + N(br.ScaleFactors.X) : "") + (br.Rotation != 0 ? " rot=" + N(br.Rotation * 180 / Math.PI) : "")
                        + (br.AttributeCollection.Count > 0 ? " # attributes: " + string.Join(", ", br.AttributeCollection.Cast<ObjectId>()
                            .Select(id => br.Database.Find(id.HandleValue)).OfType<AttributeReference>().Select(a => a.Tag + "=" + a.TextString)) : "");
                case Hatch h: return "# HATCH" + head + " pattern=" + h.PatternName + " loops=" + h.NumberOfLoops + " area=" + N(h.Area);
                case Polyline2d p2: return "# POLYLINE2D" + head + (p2.Closed ? " closed" : "") + " " + string.Join(" ", p2.VertexList().Select(v => P(v.Position)));
                case Dimension dim: return "# DIMENSION" + head + " " + dim.GetType().Name + " measurement=" + N(dim.Measurement);
                default:
                    var b = e.Bounds;
                    return "# " + e.GetRXClass().DxfName + head + (b != null ? " extents=" + P(b.Value.MinPoint) + ".." + P(b.Value.MaxPoint) : "");
            }
        }
    }
}
