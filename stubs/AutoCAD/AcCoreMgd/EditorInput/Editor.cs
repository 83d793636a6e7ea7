// Stand-in for AutoCAD's Editor: the command line of one document. Prompts are answered from the
// document's list of inputs (Answers), one answer a prompt:
//   point      x,y[,z] or @dx,dy[,dz] (from the base point)
//   entity     #handle (hex), or x,y to pick the entity nearest that point
//   selection  all, last, #handle[,#handle...], or an empty answer to end with nothing picked
//   keyword    the keyword or a unique start of it
//   number     a number (angles in degrees)
//   anything   an empty answer is Enter; ESC (or no answer left) cancels
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    [Flags]
    public enum InputPointHistory { PointDefault = 0, LastPoint = 1, Gripped = 2, CartSnapped = 4, Ortho = 8, CyclingPoint = 16, ObjectSnapped = 32, PolarAngle = 64, AutoSnapped = 128, Tracked = 256, UsedOsnapOverride = 512 }

    public class InputPointContext
    {
        internal InputPointContext(Point3d point) { RawPoint = point; ComputedPoint = point; ObjectSnappedPoint = point; }

        public Point3d RawPoint { get; }
        public Point3d ComputedPoint { get; }
        public Point3d ObjectSnappedPoint { get; }
        public InputPointHistory History { get; internal set; }
        public ObjectSnapModes ObjectSnapMask { get; internal set; }
        public ViewportDraw DrawContext { get; } = new ViewportDraw();
        internal FullSubentityPath[] Picked { get; set; } = new FullSubentityPath[0];

        public FullSubentityPath[] GetPickedEntities() => Picked;
        public FullSubentityPath[] GetKeyPointEntities() => new FullSubentityPath[0];
    }

    public class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(InputPointContext context) { Context = context; }

        public InputPointContext Context { get; }
        internal string ToolTip { get; private set; } = "";

        public void AppendToolTipText(string value) => ToolTip += value;
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        public void End() { }
        public void Dispose() { }
    }

    public sealed class Editor
    {
        private readonly Document _doc;
        private List<ObjectId> _implied = new List<ObjectId>();
        private ViewTableRecord _view = new ViewTableRecord();
        private Point3d _last;

        internal Editor(Document doc) { _doc = doc; }

        /// <summary>The answers still to give to prompts, in order.</summary>
        internal Queue<string> Answers { get; } = new Queue<string>();

        public Document Document => _doc;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public bool IsQuiescent => _doc.CommandInProgress.Length == 0;
        public bool IsDragging => false;
        public bool UseCommandLineInterface => true;

        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message, params object[] parameter) =>
            CommandLine.Write(parameter == null || parameter.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, parameter));

        public void WriteMessage(string message) => CommandLine.Write(message);

        // ---- answers ----

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Shows the prompt and takes the next answer; null means cancel.</summary>
        private string Ask(string prompt)
        {
            CommandLine.Write(prompt);
            if (Answers.Count == 0) { CommandLine.Write("*Cancel*"); return null; }
            var a = Answers.Dequeue();
            CommandLine.Write(a);
            return string.Equals(a, "ESC", StringComparison.OrdinalIgnoreCase) ? null : a;
        }

        private bool TryPoint(string s, Point3d basePoint, out Point3d p)
        {
            p = default;
            var rel = s.StartsWith("@", StringComparison.Ordinal);
            var parts = (rel ? s.Substring(1) : s).Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, Inv, out v[i])) return false;
            p = rel ? basePoint + new Vector3d(v[0], v[1], v[2]) : new Point3d(v[0], v[1], v[2]);
            return true;
        }

        private void Monitor(Point3d p)
        {
            var handler = PointMonitor;
            if (handler == null) return;
            var args = new PointMonitorEventArgs(new InputPointContext(p));
            handler(this, args);
            if (args.ToolTip.Length > 0) CommandLine.Write(" [tooltip: " + args.ToolTip + "]");
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                if (a == null) return new PromptPointResult(PromptStatus.Cancel, "", default);
                if (a.Length == 0)
                {
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, "", default);
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw.GlobalName, default);
                if (TryPoint(a, options.UseBasePoint ? options.BasePoint : _last, out var p))
                {
                    _last = p;
                    Monitor(p);
                    return new PromptPointResult(PromptStatus.OK, "", p);
                }
                if (options.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, a, default);
                CommandLine.Write("\nInvalid point.");
            }
        }

        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options);
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));

        private IEnumerable<Entity> SpaceEntities()
        {
            var db = _doc.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            foreach (ObjectId id in space)
                if (id.GetObject(OpenMode.ForRead) is Entity e && !e.IsErased) yield return e;
        }

        private IEnumerable<Entity> AllEntities()
        {
            var db = _doc.Database;
            var bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            var layers = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
            foreach (ObjectId bid in bt)
            {
                var btr = (BlockTableRecord)bid.GetObject(OpenMode.ForRead);
                if (!btr.IsLayout) continue;
                foreach (ObjectId id in btr)
                {
                    if (!(id.GetObject(OpenMode.ForRead) is Entity e) || e.IsErased) continue;
                    var layer = layers.Has(e.Layer) ? (LayerTableRecord)layers[e.Layer].GetObject(OpenMode.ForRead) : null;
                    if (layer != null && layer.IsFrozen) continue;
                    yield return e;
                }
            }
        }

        /// <summary>The entity a "#handle" or "x,y" answer names, or null.</summary>
        private Entity Resolve(string a, out Point3d picked)
        {
            picked = default;
            if (a.StartsWith("#", StringComparison.Ordinal))
            {
                if (!long.TryParse(a.Substring(1), NumberStyles.HexNumber, Inv, out var h)) return null;
                if (!_doc.Database.TryGetObjectId(new Handle(h), out var id) || id.IsErased) return null;
                var e = id.GetObject(OpenMode.ForRead) as Entity;
                if (e != null) picked = e.Bounds?.MinPoint ?? default;
                return e;
            }
            if (!TryPoint(a, _last, out var p)) return null;
            picked = p;
            Entity best = null;
            var bestD = double.MaxValue;
            foreach (var e in SpaceEntities())
            {
                double d;
                if (e is Curve c) { try { d = c.GetClosestPointTo(p, false).DistanceTo(p); } catch (Runtime.Exception) { continue; } }
                else if (e.Bounds is Extents3d b) d = b.IsInside(new Point3d(p.X, p.Y, Math.Max(b.MinPoint.Z, Math.Min(b.MaxPoint.Z, p.Z)))) ? 0 : Math.Min(p.DistanceTo(b.MinPoint), p.DistanceTo(b.MaxPoint));
                else continue;
                if (d < bestD) { bestD = d; best = e; }
            }
            return bestD <= 1.0 ? best : null;
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                if (a == null) return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null, default);
                if (a.Length == 0)
                {
                    if (options.AllowNone) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null, default);
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, kw.GlobalName, ObjectId.Null, default);
                var e = Resolve(a, out var picked);
                if (e == null) { CommandLine.Write("\n*Invalid selection*"); continue; }
                if (!options.Allows(e)) { CommandLine.Write(options.RejectMessage.Length > 0 ? options.RejectMessage : "\nObject of wrong type."); continue; }
                return new PromptEntityResult(PromptStatus.OK, "", e.ObjectId, picked);
            }
        }

        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            var r = GetEntity(new PromptEntityOptions(options.Message));
            return new PromptNestedEntityResult(r.Status, r.StringResult, r.ObjectId, r.PickedPoint);
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var picked = new List<ObjectId>();
            while (true)
            {
                var a = Ask(options.MessageForAdding);
                if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (a.Length == 0) break;
                var kw = options.Keywords.Match(a);
                if (kw != null) { picked.AddRange(options.RaiseKeyword(kw.GlobalName)); continue; }
                IEnumerable<Entity> found;
                if (string.Equals(a, "all", StringComparison.OrdinalIgnoreCase)) found = SpaceEntities();
                else if (string.Equals(a, "last", StringComparison.OrdinalIgnoreCase)) found = SpaceEntities().Reverse().Take(1);
                else found = a.Split(',').Select(x => Resolve(x.Trim(), out _)).Where(x => x != null);
                var add = found.Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId).ToList();
                CommandLine.Write($" ({add.Count} found)");
                picked.AddRange(add.Where(id => options.AllowDuplicates || !picked.Contains(id)));
                if (options.SingleOnly && picked.Count > 0) break;
            }
            return picked.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(picked));
        }

        private PromptSelectionResult Select(IEnumerable<Entity> entities, SelectionFilter filter)
        {
            var ids = entities.Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter) => Select(AllEntities(), filter);

        public PromptSelectionResult SelectLast() => Select(SpaceEntities().Reverse().Take(1), null);

        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => id.IsValid && !id.IsErased).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = (selectedObjects ?? new ObjectId[0]).ToList();
            _doc.RaiseImpliedSelectionChanged();
        }

        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds());

        private static bool Overlaps(Extents3d b, double x0, double y0, double x1, double y1) =>
            b.MinPoint.X <= x1 && b.MaxPoint.X >= x0 && b.MinPoint.Y <= y1 && b.MaxPoint.Y >= y0;

        private static bool Within(Extents3d b, double x0, double y0, double x1, double y1) =>
            b.MinPoint.X >= x0 && b.MaxPoint.X <= x1 && b.MinPoint.Y >= y0 && b.MaxPoint.Y <= y1;

        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => SelectCrossingWindow(pt1, pt2, null);

        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            double x0 = Math.Min(pt1.X, pt2.X), x1 = Math.Max(pt1.X, pt2.X), y0 = Math.Min(pt1.Y, pt2.Y), y1 = Math.Max(pt1.Y, pt2.Y);
            return Select(SpaceEntities().Where(e => e.Bounds is Extents3d b && Overlaps(b, x0, y0, x1, y1)), filter);
        }

        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2) => SelectWindow(pt1, pt2, null);

        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            double x0 = Math.Min(pt1.X, pt2.X), x1 = Math.Max(pt1.X, pt2.X), y0 = Math.Min(pt1.Y, pt2.Y), y1 = Math.Max(pt1.Y, pt2.Y);
            return Select(SpaceEntities().Where(e => e.Bounds is Extents3d b && Within(b, x0, y0, x1, y1)), filter);
        }

        private static bool InPolygon(Point3dCollection poly, double x, double y)
        {
            var inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > y) != (poly[j].Y > y) && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        private static IEnumerable<(double X, double Y)> Corners(Extents3d b) =>
            new[] { (b.MinPoint.X, b.MinPoint.Y), (b.MaxPoint.X, b.MinPoint.Y), (b.MaxPoint.X, b.MaxPoint.Y), (b.MinPoint.X, b.MaxPoint.Y) };

        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon) => SelectWindowPolygon(polygon, null);

        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon, SelectionFilter filter) =>
            Select(SpaceEntities().Where(e => e.Bounds is Extents3d b && Corners(b).All(c => InPolygon(polygon, c.X, c.Y))), filter);

        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon) => SelectCrossingPolygon(polygon, null);

        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter) =>
            Select(SpaceEntities().Where(e => e.Bounds is Extents3d b
                && (Corners(b).Any(c => InPolygon(polygon, c.X, c.Y)) || polygon.Cast<Point3d>().Any(p => Within(new Extents3d(p, p), b.MinPoint.X, b.MinPoint.Y, b.MaxPoint.X, b.MaxPoint.Y)))), filter);

        public PromptSelectionResult SelectFence(Point3dCollection fence) => SelectFence(fence, null);

        public PromptSelectionResult SelectFence(Point3dCollection fence, SelectionFilter filter)
        {
            var line = new Polyline3d(Poly3dType.SimplePoly, fence, false);
            return Select(SpaceEntities().OfType<Curve>().Where(c => { var pts = new Point3dCollection(); c.IntersectWith(line, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero); return pts.Count > 0; }), filter);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                if (a == null) return new PromptResult(PromptStatus.Cancel, "");
                if (a.Length == 0)
                {
                    if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, a);
                CommandLine.Write("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            var a = Ask(options.Text);
            if (a == null) return new PromptResult(PromptStatus.Cancel, "");
            var kw = options.Keywords.Match(a);
            if (kw != null) return new PromptResult(PromptStatus.Keyword, kw.GlobalName);
            if (a.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            return new PromptResult(PromptStatus.OK, a);
        }

        /// <summary>Shared by the number prompts: Enter, keywords, then a value that passes the sign rules.</summary>
        private (PromptStatus Status, string Text, double Value) Number(PromptNumericalOptions o, double fallback, bool integer, Func<double, string> check = null)
        {
            while (true)
            {
                var a = Ask(o.Text + (o.UseDefaultValue ? " <" + fallback.ToString(Inv) + ">: " : ""));
                if (a == null) return (PromptStatus.Cancel, "", 0);
                if (a.Length == 0)
                {
                    if (o.UseDefaultValue) return (PromptStatus.OK, "", fallback);
                    if (o.AllowNone) return (PromptStatus.None, "", 0);
                    continue;
                }
                var kw = o.Keywords.Match(a);
                if (kw != null) return (PromptStatus.Keyword, kw.GlobalName, 0);
                if (!double.TryParse(a, NumberStyles.Float, Inv, out var v) || integer && v != Math.Floor(v))
                {
                    if (o.AllowArbitraryInput) return (PromptStatus.Keyword, a, 0);
                    CommandLine.Write(integer ? "\nRequires an integer value." : "\nRequires numeric value.");
                    continue;
                }
                if (!o.AllowZero && v == 0) { CommandLine.Write("\nValue must be nonzero."); continue; }
                if (!o.AllowNegative && v < 0) { CommandLine.Write("\nValue must be positive."); continue; }
                var problem = check?.Invoke(v);
                if (problem != null) { CommandLine.Write(problem); continue; }
                return (PromptStatus.OK, "", v);
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            var (s, t, v) = Number(options, options.DefaultValue, false);
            return new PromptDoubleResult(s, t, v);
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var (s, t, v) = Number(options, options.DefaultValue, true,
                x => x < options.LowerLimit || x > options.UpperLimit ? $"\nValue must be between {options.LowerLimit} and {options.UpperLimit}." : null);
            return new PromptIntegerResult(s, t, (int)v);
        }

        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));

        public PromptDoubleResult GetDistance(PromptDistanceOptions options)
        {
            var (s, t, v) = Number(options, options.DefaultValue, false);
            return new PromptDoubleResult(s, t, v);
        }

        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));

        /// <summary>Angles are answered in degrees and returned in radians.</summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                if (a == null) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
                if (a.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, "", 0);
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw.GlobalName, 0);
                if (double.TryParse(a, NumberStyles.Float, Inv, out var deg)) return new PromptDoubleResult(PromptStatus.OK, "", deg * Math.PI / 180);
                CommandLine.Write("\nRequires valid numeric angle.");
            }
        }

        // ---- view and display ----

        public ViewTableRecord GetCurrentView() => (ViewTableRecord)_view.Clone();
        public void SetCurrentView(ViewTableRecord value) => _view = (ViewTableRecord)value.Clone();
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void UpdateTiledViewportsInDatabase() { }
        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) { }
        public void DrawVectors(ResultBuffer rb, Matrix3d transform) { }
        public void TurnForcedPickOn() { }
        public void TurnForcedPickOff() { }
        public EditorUserInteraction StartUserInteraction(IntPtr hwnd) => new EditorUserInteraction();
        public EditorUserInteraction StartUserInteraction(System.Windows.Window window) => new EditorUserInteraction();

        /// <summary>The smallest closed curve of the current space around the point, as a new polyline.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            var result = new DBObjectCollection();
            Curve best = null;
            var bestArea = double.MaxValue;
            foreach (var c in SpaceEntities().OfType<Curve>())
            {
                if (!c.Closed) continue;
                var poly = c is Polyline pl ? pl : null;
                var ring = poly != null ? Enumerable.Range(0, poly.NumberOfVertices).Select(i => poly.GetPoint3dAt(i)).ToList() : null;
                var inside = c is Circle circle ? circle.Center.DistanceTo(new Point3d(seedPoint.X, seedPoint.Y, circle.Center.Z)) < circle.Radius
                    : ring != null && InPolygon(new Point3dCollection(ring.ToArray()), seedPoint.X, seedPoint.Y);
                if (inside && c.Area < bestArea) { bestArea = c.Area; best = c; }
            }
            if (best != null) result.Add((DBObject)best.Clone());
            return result;
        }
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptStatus status, string s, ObjectId id, Point3d picked) : base(status, s, id, picked) { }

        public Matrix3d Transform => Matrix3d.Identity;
        public ObjectId[] GetContainers() => new ObjectId[0];
    }
}
