// The stand-in's own plain document format (no Revit file can be read here): one element or fact
// per line, "kind id key=value ...", values with spaces in double quotes, # starts a comment.
//
//   document path="C:\Jobs\demo.rvt" units=imperial          (family=true for a family document)
//   view 1 name="Level 1" active
//   projectinfo 5                                           (its values are param lines: "Project Name", "Client Name", ...)
//   systemtype 2 name="Fire Protection Other"
//   pipetype 3 name="Standard" junction=tee                 (or tap)
//   symbol 4 category=PipeFitting family="VPF Elbow" name="Standard" part=Elbow
//   rule 3 group=Elbows part=4 min=0 max=1                  (routing rule of pipe type 3, sizes in feet)
//   pipe 10 type=3 system=2 from=0,0,0 to=10,0,0 diameter=0.1667
//   flexpipe 11 from=0,0,0 to=0,0,-1 diameter=0.0833
//   instance 12 symbol=4 at=10,0,0 ports="10,0,0>-1,0,0@0.0833; 10,0,0>0,1,0@0.0833" points=13
//   refpoint 13 at=5,0,0 host=10                            (an adaptive point, hosted on pipe 10's centerline)
//   connect 10:1 12:0                                       (element:connector; a pipe's ends are 0 and 1)
//   param 12 "Part Number"="ABC" "Outlet A POL"=1 Weight=2.5
//   fillpattern 20 name="Solid fill" solid
//   image 21 path="C:\logo.png"
//   tag 22 tags=10,12
//   pick 10 at=5,0,0                                        (what the user picks next; several ids for a rectangle)
//
// A family file (.rfa) holds the family's types as "symbol" lines without ids
// ("symbol category=PipeFitting name=Standard part=Elbow"); Document.LoadFamily reads it.
//
// Write gives a document back in the same form, with the view overrides as "override" lines, so a
// runner can show what a command changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    internal static class DocumentFile
    {
        internal static Document Read(ApplicationServices.Application application, string path) =>
            Parse(application, File.ReadAllLines(path), path);

        internal static Document Parse(ApplicationServices.Application application, IEnumerable<string> text, string path)
        {
            var doc = new Document(application) { PathName = path ?? "" };
            var lines = new List<(int number, List<KeyValuePair<string, string>> tokens)>();
            int number = 0;
            foreach (string raw in text)
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                lines.Add((number, Tokens(line)));
            }

            // Families get ids after every id the file names.
            long nextFree = 1 + lines.Select(l => l.tokens.Count > 1 && long.TryParse(l.tokens[1].Key, out long id) && l.tokens[0].Key != "rule" ? id : 0).DefaultIfEmpty(0).Max();
            var families = new Dictionary<string, Family>();
            var pending = new List<Action>();
            foreach (var (lineNumber, tokens) in lines)
            {
                try
                {
                    Apply(doc, tokens, families, ref nextFree, pending);
                }
                catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is InvalidCastException || e is NullReferenceException || e is Exceptions.ApplicationException)
                {
                    throw new FormatException(path + ":" + lineNumber + ": " + e.Message, e);
                }
            }
            foreach (Action action in pending) action();
            return doc;
        }

        /// <summary>A family file: its types as "symbol" lines (category, name, part), without ids.</summary>
        internal static Family ReadFamily(Document doc, string name, IEnumerable<string> text)
        {
            Family family = null;
            foreach (string raw in text)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var args = Tokens(line).Skip(1).ToDictionary(t => t.Key, t => t.Value);
                var category = Enum.Parse<BuiltInCategory>("OST_" + args["category"]);
                family ??= doc.Add(new Family(doc, name, category));
                doc.Add(new FamilySymbol(doc, family, category, Enum.Parse<PartType>(args.GetValueOrDefault("part") ?? "Undefined")) { Name = args["name"] });
            }
            return family ?? throw new FormatException("The family file has no types.");
        }

        private static void Apply(Document doc, List<KeyValuePair<string, string>> tokens, Dictionary<string, Family> families, ref long nextFree, List<Action> pending)
        {
            string kind = tokens[0].Key;
            var args = new Dictionary<string, string>();
            foreach (var t in tokens.Skip(1)) args[t.Key] = t.Value;
            string Arg(string key) => args.TryGetValue(key, out string v) ? v : throw new FormatException(kind + " needs " + key + "=");
            string Opt(string key, string fallback) => args.TryGetValue(key, out string v) && v != null ? v : fallback;
            long id = tokens.Count > 1 && long.TryParse(tokens[1].Key, out long parsed) ? parsed : 0;
            T Named<T>(T element) where T : Element { element.Name = Opt("name", ""); return doc.Add(element, id); }

            switch (kind)
            {
                case "document":
                    doc.PathName = Opt("path", doc.PathName);
                    doc.IsFamilyDocument = Opt("family", "false") == "true";
                    if (Opt("units", "imperial") == "metric") doc.SetUnits(new Units(UnitSystem.Metric));
                    break;
                case "view":
                    View view = Named(new View(doc, ""));
                    if (args.ContainsKey("active") || doc.ActiveView == null) doc.ActiveView = view;
                    break;
                case "systemtype": Named(new PipingSystemType(doc)); break;
                case "projectinfo": doc.Add(new ProjectInfo(doc), id); break;
                case "schedule": Named(new PipeScheduleType(doc, "")); break;
                case "material": doc.Add(new Material(doc, Arg("name")), id); break;
                case "segment": doc.Add(new PipeSegment(doc, Arg("name")), id); break;
                case "fillpattern": doc.Add(new FillPatternElement(doc, Opt("name", ""), args.ContainsKey("solid")), id); break;
                case "image": doc.Add(new ImageType(doc, Arg("path"), ImageTypeSource.Import), id); break;
                case "tag": doc.Add(new IndependentTag(doc, Ids(Arg("tags"))), id); break;
                case "pipetype":
                    PipeType type = Named(new PipeType(doc));
                    type.RoutingPreferenceManager.PreferredJunctionType = Opt("junction", "tee") == "tap" ? PreferredJunctionType.Tap : PreferredJunctionType.Tee;
                    break;
                case "rule":
                    var rule = new RoutingPreferenceRule(new ElementId(long.Parse(Arg("part"))), Opt("description", ""));
                    rule.AddCriterion(new PrimarySizeCriterion(Number(Opt("min", "0")), args.ContainsKey("max") ? Number(Arg("max")) : double.MaxValue));
                    ((PipeType)doc.GetElement(new ElementId(id))).RoutingPreferenceManager.AddRule(Enum.Parse<RoutingPreferenceRuleGroupType>(Arg("group")), rule);
                    break;
                case "symbol":
                    BuiltInCategory category = Enum.Parse<BuiltInCategory>("OST_" + Arg("category"));
                    string familyName = Arg("family");
                    if (!families.TryGetValue(familyName, out Family family))
                        families[familyName] = family = doc.Add(new Family(doc, familyName, category), nextFree++);
                    Named(new FamilySymbol(doc, family, category, Enum.Parse<PartType>(Opt("part", "Undefined"))));
                    break;
                case "pipe":
                case "flexpipe":
                    Line line = Line.CreateBound(Point(Arg("from")), Point(Arg("to")));
                    MEPCurve curve = kind == "pipe" ? new Pipe(doc, line, Number(Arg("diameter"))) : new FlexPipe(doc, line, Number(Arg("diameter")));
                    curve.SystemTypeId = new ElementId(long.Parse(Opt("system", "-1")));
                    if (curve is Pipe pipe)
                    {
                        pipe.TypeId = new ElementId(long.Parse(Arg("type")));
                        pipe.SegmentId = new ElementId(long.Parse(Opt("segment", "-1")));
                    }
                    doc.Add(curve, id);
                    break;
                case "instance":
                    var symbol = (FamilySymbol)doc.GetElement(new ElementId(long.Parse(Arg("symbol"))));
                    FamilyInstance instance = doc.Add(new FamilyInstance(doc, symbol, Point(Arg("at"))), id);
                    foreach (string port in Opt("ports", "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        string[] parts = port.Split('>', '@');
                        instance.AddConnector(instance.OffsetOf(Point(parts[0])), Point(parts[1]), Number(parts[2]));
                    }
                    instance.PlacementPoints.AddRange(Ids(Opt("points", "")));
                    break;
                case "refpoint":
                    long pointId = id;
                    var owner = doc.Elements.OfType<FamilyInstance>().FirstOrDefault(f => f.PlacementPoints.Contains(new ElementId(pointId)));
                    ReferencePoint point = doc.Add(new ReferencePoint(doc, owner?.Id ?? ElementId.InvalidElementId, Point(Arg("at"))), id);
                    if (args.ContainsKey("host"))
                    {
                        ElementId host = new ElementId(long.Parse(Arg("host")));
                        pending.Add(() =>
                        {
                            Line centerline = ((MEPCurve)doc.GetElement(host)).Line;
                            double along = centerline.Project(point.Position);
                            point.SetPointElementReference(new PointOnEdge(new Reference(host, null, true),
                                new PointLocationOnCurve(PointOnCurveMeasurementType.SegmentLength, along, PointOnCurveMeasureFrom.Beginning)));
                        });
                    }
                    break;
                case "connect":
                    Connector a = ConnectorOf(doc, tokens[1].Key), b = ConnectorOf(doc, tokens[2].Key);
                    a.ConnectTo(b);
                    break;
                case "param":
                    Element target = doc.GetElement(new ElementId(id)) ?? throw new FormatException("no element " + id);
                    // A built-in parameter of two names (the Mark, DOOR_NUMBER) is kept under the one Revit gives it.
                    foreach (var pair in tokens.Skip(2)) target.SetParameter(Enum.IsDefined(typeof(BuiltInParameter), pair.Key) ? Enum.Parse<BuiltInParameter>(pair.Key).ToString() : pair.Key, Value(pair.Value));
                    break;
                case "pick":
                    doc.Picks.Enqueue((Ids(tokens[1].Key), args.ContainsKey("at") ? Point(Arg("at")) : null));
                    break;
                default:
                    throw new FormatException("unknown line kind '" + kind + "'");
            }
        }

        private static Connector ConnectorOf(Document doc, string text)
        {
            string[] parts = text.Split(':');
            Element e = doc.GetElement(new ElementId(long.Parse(parts[0]))) ?? throw new FormatException("no element " + parts[0]);
            ConnectorManager manager = e is MEPCurve c ? c.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager;
            return manager.Find(int.Parse(parts[1])) ?? throw new FormatException("no connector " + text);
        }

        /// <summary>A quoted string stays a string; a number with a point is a double, one without an integer.</summary>
        private static object Value(string text)
        {
            if (text == null) return "";
            if (text.StartsWith('\u0001')) return text.Substring(1);
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            return text;
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        private static XYZ Point(string text)
        {
            double[] v = text.Split(',').Select(Number).ToArray();
            if (v.Length != 3) throw new FormatException("a point is x,y,z: " + text);
            return new XYZ(v[0], v[1], v[2]);
        }

        private static List<ElementId> Ids(string text) =>
            text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new ElementId(long.Parse(s))).ToList();

        /// <summary>Splits a line into key=value pairs (value null for a bare word); quoted text keeps its spaces, and a quoted value is marked as text.</summary>
        private static List<KeyValuePair<string, string>> Tokens(string line)
        {
            var result = new List<KeyValuePair<string, string>>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                string key = Word(line, ref i, out _), value = null;
                if (i < line.Length && line[i] == '=')
                {
                    i++;
                    value = Word(line, ref i, out bool quoted);
                    if (quoted) value = "\u0001" + value;
                }
                result.Add(new KeyValuePair<string, string>(key, value));
            }
            // Only param values keep the text mark; every other value is plain.
            if (result.Count > 0 && result[0].Key != "param")
                result = result.Select(p => new KeyValuePair<string, string>(p.Key, p.Value?.TrimStart('\u0001'))).ToList();
            return result;
        }

        private static string Word(string line, ref int i, out bool quoted)
        {
            var sb = new StringBuilder();
            quoted = i < line.Length && line[i] == '"';
            if (quoted)
            {
                for (i++; i < line.Length && line[i] != '"'; i++) sb.Append(line[i]);
                i++;
                return sb.ToString();
            }
            for (; i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != '='; i++) sb.Append(line[i]);
            return sb.ToString();
        }

        /// <summary>The document in the same form, one line per element and fact, in id order.</summary>
        internal static List<string> Write(Document doc)
        {
            var lines = new List<string>();
            string Q(string s) => "\"" + s + "\"";
            foreach (Element e in doc.Elements)
            {
                string id = e.Id.ToString();
                switch (e)
                {
                    case View v: lines.Add("view " + id + " name=" + Q(v.Name) + (doc.ActiveView == v ? " active" : "")); break;
                    case PipingSystemType: lines.Add("systemtype " + id + " name=" + Q(e.Name)); break;
                    case PipeScheduleType: lines.Add("schedule " + id + " name=" + Q(e.Name)); break;
                    case Material: lines.Add("material " + id + " name=" + Q(e.Name)); break;
                    case PipeSegment: lines.Add("segment " + id + " name=" + Q(e.Name)); break;
                    case FillPatternElement f: lines.Add("fillpattern " + id + " name=" + Q(f.Name) + (f.GetFillPattern().IsSolidFill ? " solid" : "")); break;
                    case ImageType image: lines.Add("image " + id + " path=" + Q(image.Path)); break;
                    case IndependentTag tag: lines.Add("tag " + id + " tags=" + string.Join(",", tag.Tagged)); break;
                    case Family: break;
                    case FamilySymbol s:
                        lines.Add("symbol " + id + " category=" + s.Category.Name + " family=" + Q(s.FamilyName) + " name=" + Q(s.Name) + " part=" + s.PartType);
                        break;
                    case PipeType t:
                        lines.Add("pipetype " + id + " name=" + Q(t.Name) + " junction=" + t.RoutingPreferenceManager.PreferredJunctionType.ToString().ToLowerInvariant());
                        foreach (var group in t.RoutingPreferenceManager.groups)
                            foreach (RoutingPreferenceRule r in group.Value)
                            {
                                var size = r.criteria.OfType<PrimarySizeCriterion>().FirstOrDefault();
                                lines.Add("rule " + id + " group=" + group.Key + " part=" + r.MEPPartId + " description=" + Q(r.Description)
                                    + (size == null ? "" : " min=" + N(size.MinimumSize) + (size.MaximumSize == double.MaxValue ? "" : " max=" + N(size.MaximumSize))));
                            }
                        break;
                    case MEPCurve c:
                        lines.Add((c is Pipe ? "pipe " : "flexpipe ") + id + (c is Pipe p ? " type=" + p.TypeId + " segment=" + p.SegmentId : "")
                            + " system=" + c.SystemTypeId + " from=" + c.Line.GetEndPoint(0) + " to=" + c.Line.GetEndPoint(1) + " diameter=" + N(c.Diameter)
                            + string.Concat(c.ConnectorManager.list.Where(x => x.ConnectorType == ConnectorType.Curve).Select(x => " tapport" + x.Id + "=" + x.Origin)));
                        break;
                    case FamilyInstance fi:
                        lines.Add("instance " + id + " symbol=" + fi.Symbol.Id + " at=" + ((LocationPoint)fi.Location).Point
                            + " ports=" + Q(string.Join("; ", fi.MEPModel.ConnectorManager.list.Select(x => x.Origin + ">" + x.CoordinateSystem.BasisZ + "@" + N(x.Radius))))
                            + (fi.PlacementPoints.Count > 0 ? " points=" + string.Join(",", fi.PlacementPoints) : ""));
                        break;
                    case ReferencePoint rp:
                        lines.Add("refpoint " + id + " at=" + rp.Position + (rp.Host is PointOnEdge edge ? " host=" + edge.Reference.ElementId : ""));
                        break;
                    default: lines.Add("element " + id + " name=" + Q(e.Name)); break;
                }
                if (e.parameters.Count > 0)
                    lines.Add("param " + id + string.Concat(e.parameters.Select(p => " " + Q(p.Key) + "=" + (p.Value.Value is string s ? Q(s) : p.Value.Value is double d ? N(d) : p.Value.Value?.ToString()))));
            }
            var pairs = new SortedSet<string>(StringComparer.Ordinal);
            foreach (Element e in doc.Elements)
            {
                ConnectorManager manager = e is MEPCurve c ? c.ConnectorManager : (e as FamilyInstance)?.MEPModel.ConnectorManager;
                foreach (Connector x in manager?.list ?? new List<Connector>())
                    foreach (Connector y in x.refs)
                        pairs.Add("connect " + (string.CompareOrdinal(x.ToString(), y.ToString()) < 0 ? x + " " + y : y + " " + x));
            }
            lines.AddRange(pairs);
            foreach (View v in doc.Elements.OfType<View>())
                foreach (var o in v.Overrides)
                    lines.Add("override " + v.Id + " element=" + o.Key + " " + o.Value);
            return lines;
        }

        private static string N(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
