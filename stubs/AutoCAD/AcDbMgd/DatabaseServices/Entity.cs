// Stand-in for AutoCAD's Entity (a drawn object with layer, colour, linetype and extents), the
// extents types, DBObjectCollection and the entity enums the add-in uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    public enum Intersect { OnBothOperands, ExtendThis, ExtendArgument, ExtendBoth }

    [Flags]
    public enum ObjectSnapModes
    {
        ModeEnd = 1, ModeMid = 2, ModeCenter = 4, ModeNode = 8, ModeQuad = 16, ModeIns = 32, ModePerp = 64,
        ModeTan = 128, ModeNear = 256, ModeApint = 512, ModeIntersec = 1024, ModeStart = 4096
    }

    public class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public struct Extents3d : IEquatable<Extents3d>
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d e)
        {
            AddPoint(e.MinPoint);
            AddPoint(e.MaxPoint);
        }

        public void TransformBy(Matrix3d m)
        {
            var corners = new List<Point3d>();
            foreach (var x in new[] { MinPoint.X, MaxPoint.X })
                foreach (var y in new[] { MinPoint.Y, MaxPoint.Y })
                    foreach (var z in new[] { MinPoint.Z, MaxPoint.Z })
                        corners.Add(new Point3d(x, y, z).TransformBy(m));
            var e = new Extents3d(corners[0], corners[0]);
            foreach (var c in corners) e.AddPoint(c);
            this = e;
        }

        public bool IsInside(Point3d p) =>
            p.X >= MinPoint.X && p.X <= MaxPoint.X && p.Y >= MinPoint.Y && p.Y <= MaxPoint.Y && p.Z >= MinPoint.Z && p.Z <= MaxPoint.Z;

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }

        public bool Equals(Extents3d o) => MinPoint == o.MinPoint && MaxPoint == o.MaxPoint;
        public override bool Equals(object obj) => obj is Extents3d e && Equals(e);
        public override int GetHashCode() => MinPoint.GetHashCode() ^ MaxPoint.GetHashCode();
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }

        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }

        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public abstract class Entity : DBObject
    {
        private string _layer;

        public string Layer
        {
            get => _layer ?? "0";
            set
            {
                if (Database != null && !((LayerTable)Database.Find(Database.LayerTableId.HandleValue)).Has(value))
                    throw new Runtime.Exception(ErrorStatus.InvalidLayer, "No layer " + value);
                _layer = value;
            }
        }

        public ObjectId LayerId
        {
            get
            {
                if (Database == null) return ObjectId.Null;
                var lt = (LayerTable)Database.Find(Database.LayerTableId.HandleValue);
                return lt.Has(Layer) ? lt[Layer] : ObjectId.Null;
            }
            set => _layer = ((LayerTableRecord)value.Database.Find(value.HandleValue)).Name;
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public EntityColor EntityColor => Color.EntityColor;
        public string Linetype { get; set; } = "ByLayer";

        public ObjectId LinetypeId
        {
            get
            {
                if (Database == null) return ObjectId.Null;
                var lt = (LinetypeTable)Database.Find(Database.LinetypeTableId.HandleValue);
                return lt.Has(Linetype) ? lt[Linetype] : ObjectId.Null;
            }
            set => Linetype = ((LinetypeTableRecord)value.Database.Find(value.HandleValue)).Name;
        }

        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; } = new Transparency(TransparencyMethod.ByLayer);
        public bool Visible { get; set; } = true;
        public string Material { get; set; } = "ByLayer";
        public string PlotStyleName { get; set; } = "ByLayer";
        public bool IsPlanar => true;
        public ObjectId BlockId => OwnerId;

        public string BlockName =>
            Database != null && Database.Find(OwnerId.HandleValue) is BlockTableRecord b ? b.Name : "";

        internal override void OnAdded()
        {
            if (_layer == null && Database.Find(Database.Clayer.HandleValue) is LayerTableRecord l) _layer = l.Name;
            base.OnAdded();
        }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);

        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            if (db.Find(db.Clayer.HandleValue) is LayerTableRecord l) _layer = l.Name;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer";
            LinetypeScale = db.Celtscale;
            LineWeight = LineWeight.ByLayer;
        }

        // ---- geometry ----

        /// <summary>The points that bound the entity, in world coordinates.</summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();

        public Extents3d? Bounds
        {
            get
            {
                var pts = ExtentPoints().ToList();
                return pts.Count == 0 ? (Extents3d?)null : Extents3d.Of(pts);
            }
        }

        public virtual Extents3d GeometricExtents => Bounds ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents);

        public void TransformBy(Matrix3d transform)
        {
            UpgradeOpen();
            Transform(transform);
        }

        internal abstract void Transform(Matrix3d m);

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var c = (Entity)Clone();
            c.Transform(transform);
            return c;
        }

        /// <summary>Breaks the entity into simpler ones (polylines into lines and arcs, blocks into their entities).</summary>
        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable, GetRXClass().DxfName + " cannot be exploded");

        public void Highlight() => Highlighted = true;
        public void Unhighlight() => Highlighted = false;
        internal bool Highlighted { get; private set; }

        public void Draw() { }

        public void List() { }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            Intersections.Find(this, entityPointer, intersectType, points);

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            Intersections.Find(this, entityPointer, intersectType, points);

        public void SetPropertiesFrom(Entity entity)
        {
            UpgradeOpen();
            CopyStyleFrom(entity);
            Visible = entity.Visible;
        }

        /// <summary>Grip points: the points that bound or define the entity.</summary>
        public void GetGripPoints(Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
        {
            foreach (var p in GripPoints()) gripPoints.Add(p);
        }

        public void GetStretchPoints(Point3dCollection stretchPoints)
        {
            foreach (var p in GripPoints()) stretchPoints.Add(p);
        }

        internal virtual IEnumerable<Point3d> GripPoints() => ExtentPoints();

        /// <summary>Gives this entity the layer, colour, linetype and weight of another.</summary>
        internal void CopyStyleFrom(Entity from)
        {
            _layer = from._layer;
            Color = from.Color;
            Linetype = from.Linetype;
            LinetypeScale = from.LinetypeScale;
            LineWeight = from.LineWeight;
            Transparency = from.Transparency;
        }

        internal override void TranslateInto(Database target, IdMapping mapping)
        {
            var layers = (LayerTable)target.Find(target.LayerTableId.HandleValue);
            if (!layers.Has(Layer)) layers.Add(new LayerTableRecord { Name = Layer });
            var lts = (LinetypeTable)target.Find(target.LinetypeTableId.HandleValue);
            if (!lts.Has(Linetype)) lts.Add(new LinetypeTableRecord { Name = Linetype });
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The path to an entity (through the blocks that hold it) and a part of it.</summary>
    public struct FullSubentityPath
    {
        private readonly ObjectId[] _ids;

        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentId) { _ids = objectIds; SubentId = subentId; }

        public SubentityId SubentId { get; }
        public ObjectId[] GetObjectIds() => _ids ?? new ObjectId[0];
    }

    public enum SubentityType { Null, Face, Edge, Vertex }

    public struct SubentityId
    {
        public SubentityId(SubentityType type, System.IntPtr index) { Type = type; Index = index; }

        public SubentityType Type { get; }
        public System.IntPtr Index { get; }
    }
}
