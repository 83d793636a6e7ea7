// Stand-in for AutoCAD's text, points and block references: DBText, MText, AttributeDefinition,
// AttributeReference, AttributeCollection, BlockReference and DBPoint. Text extents use a plain
// estimate of the glyph width (the stand-in has no font engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3, TextVCenter = TextVerticalMid }

    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
        BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
        MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24
    }

    public enum FlowDirection { NotSet, LeftToRight, RightToLeft, TopToBottom, BottomToTop, ByStyle }
    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }

    internal static class TextBox
    {
        /// <summary>Estimated width of one line: 0.8 of the height a character, times the width factor.</summary>
        public static double Width(string s, double height, double widthFactor) => (s ?? "").Length * height * 0.8 * widthFactor;

        /// <summary>Corners of a box with its lower left at origin, turned by the rotation about it.</summary>
        public static IEnumerable<Point3d> Box(Point3d origin, double width, double height, double rotation, double below = 0)
        {
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            foreach (var (x, y) in new[] { (0.0, -below), (width, -below), (width, height), (0.0, height) })
                yield return new Point3d(origin.X + x * c - y * s, origin.Y + x * s + y * c, origin.Z);
        }
    }

    public class DBText : Entity
    {
        private Point3d _position, _alignment;

        public string TextString { get; set; } = "";
        public Point3d Position { get => _position; set { _position = value; if (IsDefaultAlignment) _alignment = value; } }
        public Point3d AlignmentPoint { get => IsDefaultAlignment ? _position : _alignment; set => _alignment = value; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public ObjectId TextStyleId { get; set; }

        public string TextStyleName =>
            Database != null && Database.Find(TextStyleId.HandleValue) is TextStyleTableRecord r ? r.Name : "Standard";

        public AttachmentPoint Justify
        {
            get => HorizontalMode switch
            {
                TextHorizontalMode.TextCenter => VerticalMode == TextVerticalMode.TextVerticalMid ? AttachmentPoint.MiddleCenter : VerticalMode == TextVerticalMode.TextTop ? AttachmentPoint.TopCenter : VerticalMode == TextVerticalMode.TextBottom ? AttachmentPoint.BottomCenter : AttachmentPoint.BaseCenter,
                TextHorizontalMode.TextRight => VerticalMode == TextVerticalMode.TextVerticalMid ? AttachmentPoint.MiddleRight : VerticalMode == TextVerticalMode.TextTop ? AttachmentPoint.TopRight : VerticalMode == TextVerticalMode.TextBottom ? AttachmentPoint.BottomRight : AttachmentPoint.BaseRight,
                TextHorizontalMode.TextMid => AttachmentPoint.MiddleMid,
                TextHorizontalMode.TextAlign => AttachmentPoint.BaseAlign,
                TextHorizontalMode.TextFit => AttachmentPoint.BaseFit,
                _ => VerticalMode == TextVerticalMode.TextVerticalMid ? AttachmentPoint.MiddleLeft : VerticalMode == TextVerticalMode.TextTop ? AttachmentPoint.TopLeft : VerticalMode == TextVerticalMode.TextBottom ? AttachmentPoint.BottomLeft : AttachmentPoint.BaseLeft
            };
            set
            {
                var v = (int)value;
                if (v >= 1 && v <= 12)
                {
                    var col = (v - 1) % 3;
                    HorizontalMode = col == 0 ? TextHorizontalMode.TextLeft : col == 1 ? TextHorizontalMode.TextCenter : TextHorizontalMode.TextRight;
                    var row = (v - 1) / 3;
                    VerticalMode = row == 0 ? TextVerticalMode.TextTop : row == 1 ? TextVerticalMode.TextVerticalMid : row == 2 ? TextVerticalMode.TextBottom : TextVerticalMode.TextBase;
                }
                else if (value == AttachmentPoint.BaseAlign) HorizontalMode = TextHorizontalMode.TextAlign;
                else if (value == AttachmentPoint.BaseFit) HorizontalMode = TextHorizontalMode.TextFit;
                else { HorizontalMode = TextHorizontalMode.TextMid; VerticalMode = TextVerticalMode.TextBase; }
            }
        }

        internal override void OnAdded()
        {
            base.OnAdded();
            if (TextStyleId.IsNull) TextStyleId = Database.Textstyle;
        }

        /// <summary>Works out Position from AlignmentPoint for aligned text, as the host does when it lays text out.</summary>
        public void AdjustAlignment(Database alternateDatabaseToUse)
        {
            if (IsDefaultAlignment) return;
            var w = TextBox.Width(TextString, Height, WidthFactor);
            var dx = HorizontalMode switch { TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -w / 2, TextHorizontalMode.TextRight => -w, _ => 0 };
            var dy = VerticalMode switch { TextVerticalMode.TextVerticalMid => -Height / 2, TextVerticalMode.TextTop => -Height, TextVerticalMode.TextBottom => Height * 0.2, _ => 0 };
            if (HorizontalMode == TextHorizontalMode.TextMid) dy = -Height / 2;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            _position = new Point3d(_alignment.X + dx * c - dy * s, _alignment.Y + dx * s + dy * c, _alignment.Z);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (!IsDefaultAlignment) AdjustAlignment(Database);
            return TextBox.Box(_position, TextBox.Width(TextString, Height, WidthFactor), Height, Rotation, Height * 0.2);
        }

        internal override void Transform(Matrix3d m)
        {
            var dir = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m);
            _position = _position.TransformBy(m);
            _alignment = _alignment.TransformBy(m);
            Rotation = Geo.Norm(Math.Atan2(dir.Y, dir.X));
            Height *= up.Length;
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Vector3d Direction { get => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0); set => Rotation = Geo.Norm(Math.Atan2(value.Y, value.X)); }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public FlowDirection FlowDirection { get; set; } = FlowDirection.LeftToRight;
        public double LineSpacingFactor { get; set; } = 1;
        public LineSpacingStyle LineSpacingStyle { get; set; } = LineSpacingStyle.AtLeast;
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public Colors.Color BackgroundFillColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
        public ObjectId TextStyleId { get; set; }

        public string TextStyleName =>
            Database != null && Database.Find(TextStyleId.HandleValue) is TextStyleTableRecord r ? r.Name : "Standard";

        /// <summary>The contents without formatting codes, lines split by \P.</summary>
        public string Text
        {
            get
            {
                var s = Contents ?? "";
                s = s.Replace("\\P", "\n").Replace("\\~", " ");
                s = Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;", "");
                s = Regex.Replace(s, @"\\S([^;]*)[\^/#]([^;]*);", "$1/$2");
                s = s.Replace("{", "").Replace("}", "").Replace("\\\\", "\\");
                return s;
            }
        }

        private string[] Lines => Text.Split('\n');
        public double ActualHeight => Lines.Length * TextHeight * 1.667 * LineSpacingFactor - TextHeight * 0.667;
        public double ActualWidth => Lines.Max(l => TextBox.Width(l, TextHeight, 1));

        internal override void OnAdded()
        {
            base.OnAdded();
            if (TextStyleId.IsNull) TextStyleId = Database.Textstyle;
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var w = Width > 0 ? Math.Min(Width, ActualWidth) : ActualWidth;
            var h = ActualHeight;
            var a = (int)Attachment;
            var col = (a - 1) % 3; var row = (a - 1) / 3;
            var dx = col == 1 ? -w / 2 : col == 2 ? -w : 0;
            var dy = row == 0 ? -h : row == 1 ? -h / 2 : 0;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            var origin = new Point3d(Location.X + dx * c - dy * s, Location.Y + dx * s + dy * c, Location.Z);
            return TextBox.Box(origin, w, h, Rotation);
        }

        internal override void Transform(Matrix3d m)
        {
            var dir = Direction.TransformBy(m);
            var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m);
            Location = Location.TransformBy(m);
            Rotation = Geo.Norm(Math.Atan2(dir.Y, dir.X));
            TextHeight *= up.Length;
            Width *= dir.Length;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            var lines = Lines;
            for (int i = 0; i < lines.Length; i++)
            {
                var t = new DBText { TextString = lines[i], Height = TextHeight, Rotation = Rotation, TextStyleId = TextStyleId };
                var y = -TextHeight - i * TextHeight * 1.667 * LineSpacingFactor;
                t.Position = new Point3d(Location.X - y * Math.Sin(Rotation), Location.Y + y * Math.Cos(Rotation), Location.Z);
                t.CopyStyleFrom(this);
                entitySet.Add(t);
            }
        }
    }

    public class AttributeDefinition : DBText
    {
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        {
            Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style;
        }

        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        public MText MTextAttributeDefinition { get; set; }
    }

    public class AttributeReference : DBText
    {
        public AttributeReference() { }
        public AttributeReference(Point3d position, string text, string tag, ObjectId style)
        {
            Position = position; TextString = text; Tag = tag; TextStyleId = style;
        }

        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool LockPositionInBlock { get; set; }
        public bool IsMTextAttribute { get; set; }
        public MText MTextAttribute { get; set; }

        /// <summary>Takes the definition's tag, text and style, placed by the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            Tag = attributeDefinition.Tag;
            TextString = attributeDefinition.TextString;
            Height = attributeDefinition.Height;
            Rotation = attributeDefinition.Rotation;
            WidthFactor = attributeDefinition.WidthFactor;
            HorizontalMode = attributeDefinition.HorizontalMode;
            VerticalMode = attributeDefinition.VerticalMode;
            TextStyleId = attributeDefinition.TextStyleId;
            Invisible = attributeDefinition.Invisible;
            IsMTextAttribute = attributeDefinition.IsMTextAttributeDefinition;
            Position = attributeDefinition.Position;
            AlignmentPoint = attributeDefinition.AlignmentPoint;
            CopyStyleFrom(attributeDefinition);
            Transform(blockTransform);
        }

        public void SetAttributeFromBlock(Matrix3d blockTransform) => Transform(blockTransform);

        public void UpdateMTextAttribute() { }
    }

    public class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;

        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        internal List<ObjectId> Ids { get; set; } = new List<ObjectId>();
        internal List<AttributeReference> Pending { get; set; } = new List<AttributeReference>();

        public int Count => _owner.Database == null ? Pending.Count : Ids.Count(id => !id.IsErased);
        public ObjectId this[int index] => Ids.Where(id => !id.IsErased).ElementAt(index);

        public ObjectId AppendAttribute(AttributeReference attributeReference)
        {
            if (_owner.Database == null) { Pending.Add(attributeReference); return ObjectId.Null; }
            _owner.UpgradeOpen();
            var id = _owner.Database.AddObject(attributeReference, _owner.ObjectId);
            Ids.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => Ids.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public AttributeCollection AttributeCollection { get; private set; }
        public bool IsDynamicBlock => false;
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new DynamicBlockReferencePropertyCollection();

        public string Name =>
            (BlockTableRecord.Database ?? Database)?.Find(BlockTableRecord.HandleValue) is BlockTableRecord b ? b.Name : "";

        private BlockTableRecord Block => (BlockTableRecord.Database ?? Database)?.Find(BlockTableRecord.HandleValue) as BlockTableRecord;

        /// <summary>From block coordinates to world: scale, turn, then move to the insertion point.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = Block?.Origin ?? Point3d.Origin;
                var s = new Matrix3d(new[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1.0 });
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                       * s * Matrix3d.Displacement(Point3d.Origin - origin);
            }
            set
            {
                var x = Vector3d.XAxis.TransformBy(value);
                var y = Vector3d.YAxis.TransformBy(value);
                var z = Vector3d.ZAxis.TransformBy(value);
                Position = Point3d.Origin.TransformBy(value);
                ScaleFactors = new Scale3d(x.Length, y.Length, z.Length);
                Rotation = Geo.Norm(Math.Atan2(x.Y, x.X));
            }
        }

        internal override void OnAdded()
        {
            base.OnAdded();
            var list = AttributeCollection.Pending;
            AttributeCollection.Pending = new List<AttributeReference>();
            foreach (var a in list) AttributeCollection.AppendAttribute(a);
        }

        internal override void ForgetChild(ObjectId child) => AttributeCollection.Ids.Remove(child);

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var block = Block;
            if (block == null) { yield return Position; yield break; }
            var m = BlockTransform;
            var any = false;
            foreach (var e in block.Entities.Where(e => !(e is AttributeDefinition)))
                foreach (var p in e.ExtentPoints()) { any = true; yield return p.TransformBy(m); }
            if (Database != null)
                foreach (var id in AttributeCollection.Ids)
                    if (Database.Find(id.HandleValue) is AttributeReference a && !a.IsErased && !a.Invisible)
                        foreach (var p in a.ExtentPoints()) { any = true; yield return p; }
            if (!any) yield return Position;
        }

        internal override void Transform(Matrix3d m)
        {
            BlockTransform = m * BlockTransform;
            if (Database == null) return;
            foreach (var id in AttributeCollection.Ids)
                if (Database.Find(id.HandleValue) is AttributeReference a) a.Transform(m);
        }

        /// <summary>The block's entities as copies placed in world coordinates.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var block = Block;
            if (block == null) return;
            var m = BlockTransform;
            foreach (var e in block.Entities.Where(e => !(e is AttributeDefinition)))
            {
                var c = e.GetTransformedCopy(m);
                if (c.Layer == "0") c.CopyStyleFrom(this);
                entitySet.Add(c);
            }
        }

        public void ExplodeToOwnerSpace()
        {
            var set = new DBObjectCollection();
            Explode(set);
            var owner = (BlockTableRecord)Database.Find(OwnerId.HandleValue);
            foreach (Entity e in set) owner.AppendEntity(e);
        }

        public override object Clone()
        {
            var c = (BlockReference)base.Clone();
            c.AttributeCollection = new AttributeCollection(c);
            if (Database != null)
                foreach (var id in AttributeCollection.Ids)
                    if (Database.Find(id.HandleValue) is AttributeReference a && !a.IsErased) c.AttributeCollection.Pending.Add((AttributeReference)a.Clone());
            return c;
        }

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            var old = AttributeCollection;
            AttributeCollection = new AttributeCollection(this) { Ids = new List<ObjectId>(old.Ids), Pending = new List<AttributeReference>(old.Pending) };
        }

        internal override void TranslateInto(Database target, IdMapping mapping)
        {
            base.TranslateInto(target, mapping);
            var block = Block;
            if (block == null || BlockTableRecord.Database == target) return;
            if (mapping.TryGet(BlockTableRecord, out var mapped)) { BlockTableRecord = mapped; return; }
            var bt = (BlockTable)target.Find(target.BlockTableId.HandleValue);
            if (bt.Has(block.Name)) { BlockTableRecord = bt[block.Name]; return; }
            var copy = (BlockTableRecord)block.CloneInto(target, mapping, DuplicateRecordCloning.Ignore);
            var id = bt.Add(copy);
            mapping.Set(BlockTableRecord, id);
            BlockTableRecord = id;
        }
    }

    /// <summary>A block inserted as a rectangular array (rows × columns).</summary>
    public class MInsertBlock : BlockReference
    {
        public MInsertBlock(Point3d position, ObjectId blockTableRecord, int columns, int rows, double columnSpacing, double rowSpacing)
            : base(position, blockTableRecord)
        {
            Columns = columns; Rows = rows; ColumnSpacing = columnSpacing; RowSpacing = rowSpacing;
        }

        public int Columns { get; set; }
        public int Rows { get; set; }
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }
    }

    public class DynamicBlockReferencePropertyCollection : IEnumerable
    {
        public int Count => 0;
        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
    }

    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }

        public Point3d Position { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double EcsRotation { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }
}
