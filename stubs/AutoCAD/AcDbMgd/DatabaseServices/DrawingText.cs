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
//   XDATA app                         (extended data of the entity above, under this application; its typed
//                                      values follow, one a line, as an Xrecord's)
//   DICTIONARY path                   (a dictionary: its keys from the named-objects dictionary, '/' between)
//   XRECORD path/key                  (an Xrecord; its typed values follow, one a line:)
//     code value                      (by the code's DXF range: text to the end of the line as written (it
//                                      can't hold a line break), x,y,z points, reals, integers, 1/0 booleans,
//                                      #handle object ids)
//   A path that starts with ~/ is in the extension dictionary of the entity above. handle=H (hex) on an
//   entity line gives it that handle, so the records that name it by handle find it again.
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
                ResultBuffer values = null; // of the XRECORD or XDATA line above, while its value lines follow
                var n = 0;
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                long highest = lines.SelectMany(l => l.Split(' ', '\t')).Where(w => w.StartsWith("handle=", StringComparison.OrdinalIgnoreCase))
                    .Select(w => long.TryParse(w.Substring(7), NumberStyles.HexNumber, Inv, out var k) ? k : 0).DefaultIfEmpty(0).Max();
                db.KeepHandle(0, highest);
                foreach (var raw in lines)
                {
                    n++;
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    try
                    {
                        var head = line.Split(' ', '\t')[0];
                        if (values != null && int.TryParse(head, NumberStyles.AllowLeadingSign, Inv, out var vcode))
                        {
                            var text = raw.TrimStart();
                            values.Add(new TypedValue(vcode, Value(db, vcode, text.Length > head.Length ? text.Substring(head.Length + 1) : "")));
                            if (values.First().TypeCode == 1001) last.XData = values;
                            continue;
                        }
                        values = null;
                        var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        var kind = words[0].ToUpperInvariant();
                        var opts = words.Skip(1).Where(w => w.Contains("=")).ToDictionary(w => w.Split('=')[0].ToLowerInvariant(), w => w.Substring(w.IndexOf('=') + 1));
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
                                var apps = (RegAppTable)db.Find(db.RegAppTableId.HandleValue);
                                if (!apps.Has(words[1])) apps.Add(new RegAppTableRecord { Name = words[1] });
                                values = new ResultBuffer(new TypedValue(1001, words[1]));
                                continue;
                            case "DICTIONARY":
                                Folder(db, last, Rest(0).Split('/'));
                                continue;
                            case "XRECORD":
                                var keys = Rest(0).Split('/');
                                values = new ResultBuffer();
                                Folder(db, last, keys.Take(keys.Length - 1)).SetAt(keys[keys.Length - 1], new Xrecord { Data = values });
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
                        if (opts.TryGetValue("handle", out var h)) db.KeepHandle(long.Parse(h, NumberStyles.HexNumber, Inv), highest);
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

        /// <summary>The dictionary at these keys (made where missing), under the named-objects dictionary or, after "~", the extension dictionary of <paramref name="owner"/>.</summary>
        private static DBDictionary Folder(Database db, DBObject owner, IEnumerable<string> keys)
        {
            var d = (DBDictionary)db.Find(db.NamedObjectsDictionaryId.HandleValue);
            foreach (var key in keys)
            {
                if (key == "~")
                {
                    if (owner == null) throw new FormatException("~ names the extension dictionary of the entity above, and there is none");
                    owner.CreateExtensionDictionary();
                    d = (DBDictionary)db.Find(owner.ExtensionDictionary.HandleValue);
                }
                else if (d.Contains(key)) d = (DBDictionary)db.Find(d.GetAt(key).HandleValue);
                else
                {
                    var sub = new DBDictionary();
                    d.SetAt(key, sub);
                    d = sub;
                }
            }
            return d;
        }

        /// <summary>A typed value from its text, by the DXF range of its code.</summary>
        private static object Value(Database db, int code, string s)
        {
            bool In(params int[] ranges)
            {
                for (int i = 0; i < ranges.Length; i += 2) if (code >= ranges[i] && code < ranges[i + 1]) return true;
                return false;
            }
            if (In(10, 40, 1010, 1040)) return Pt(s.Trim('(', ')'));
            if (In(40, 60, 110, 150, 210, 240, 460, 470, 1040, 1060)) return D(s);
            if (In(60, 80, 170, 180, 270, 290, 370, 390, 400, 410, 1070, 1071)) return short.Parse(s, Inv);
            if (In(90, 100, 420, 430, 440, 460, 1071, 1072)) return int.Parse(s, Inv);
            if (In(160, 170)) return long.Parse(s, Inv);
            if (In(290, 300)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (In(320, 370, 390, 400, 480, 482))
                return db.TryGetObjectId(new Handle(long.Parse(s.TrimStart('#'), NumberStyles.HexNumber, Inv)), out var id) ? id : ObjectId.Null;
            return s;
        }

        /// <summary>The text of a typed value, as Value reads it back.</summary>
        private static string Text(TypedValue v) => v.Value switch
        {
            double d => d.ToString("R", Inv),
            Point3d p => p.X.ToString("R", Inv) + "," + p.Y.ToString("R", Inv) + "," + p.Z.ToString("R", Inv),
            bool b => b ? "1" : "0",
            ObjectId id => "#" + id.Handle,
            _ => (Convert.ToString(v.Value, Inv) ?? "").Replace('\r', ' ').Replace('\n', ' ')
        };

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
            Records(sb, db, "", (DBDictionary)db.Find(db.NamedObjectsDictionaryId.HandleValue));
            sb.Append('\n');
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string Line(Entity e)
        {
            var d = Describe(e);
            // A kind the format can't read back keeps neither its data nor its handle.
            if (d.StartsWith("#", StringComparison.Ordinal)) return d;
            var sb = new StringBuilder(d.Insert(d.IndexOf(' '), " handle=" + e.Handle));
            foreach (var v in e.XData ?? new ResultBuffer())
            {
                if (v.TypeCode == 1001) sb.Append("\nXDATA ").Append(Convert.ToString(v.Value, Inv));
                else sb.Append("\n  ").Append(v.TypeCode).Append(' ').Append(Text(v));
            }
            if (!e.ExtensionDictionary.IsNull) Records(sb, e.Database, "~/", (DBDictionary)e.Database.Find(e.ExtensionDictionary.HandleValue));
            return sb.ToString();
        }

        /// <summary>The Xrecords under a dictionary, and the dictionaries that hold none (AutoCAD's own empty ones aside).</summary>
        private static void Records(StringBuilder sb, Database db, string path, DBDictionary d)
        {
            foreach (var entry in d)
                switch (db.Find(entry.Value.HandleValue))
                {
                    case DBDictionary sub when sub.Count == 0:
                        if (!entry.Key.StartsWith("ACAD_", StringComparison.OrdinalIgnoreCase)) sb.Append("\nDICTIONARY ").Append(path).Append(entry.Key);
                        break;
                    case DBDictionary sub:
                        Records(sb, db, path + entry.Key + "/", sub);
                        break;
                    case Xrecord x:
                        sb.Append("\nXRECORD ").Append(path).Append(entry.Key);
                        foreach (var v in x.Data ?? new ResultBuffer()) sb.Append("\n  ").Append(v.TypeCode).Append(' ').Append(Text(v));
                        break;
                }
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
