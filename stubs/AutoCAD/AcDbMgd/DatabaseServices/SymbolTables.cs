// Stand-in for AutoCAD's symbol tables (blocks, layers, text styles, linetypes, dimension styles,
// registered applications, views) and their records; names compare without regard to case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private List<ObjectId> _records = new List<ObjectId>();

        internal IEnumerable<SymbolTableRecord> Records =>
            _records.Select(id => (SymbolTableRecord)Database.Find(id.HandleValue)).Where(r => r != null);

        public bool Has(string key) => Records.Any(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        public bool Has(ObjectId id) => _records.Contains(id) && !id.IsErased;

        public ObjectId this[string key]
        {
            get
            {
                var r = Records.FirstOrDefault(x => !x.IsErased && string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase));
                if (r == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
                return r.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(record.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A record needs a name");
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, record.Name);
            UpgradeOpen();
            var id = Database.AddObject(record, ObjectId);
            _records.Add(id);
            return id;
        }

        internal override void ForgetChild(ObjectId child) => _records.Remove(child);

        public SymbolTable IncludingErased => this;

        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(_records.Where(id => !id.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _records = new List<ObjectId>(_records);
        }
    }

    /// <summary>Walks the ids of a table or block, typed as ObjectId.</summary>
    public sealed class SymbolTableEnumerator : IEnumerator<ObjectId>
    {
        private readonly List<ObjectId> _ids;
        private int _i = -1;

        internal SymbolTableEnumerator(List<ObjectId> ids) { _ids = ids; }

        public ObjectId Current => _ids[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _ids.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        public bool IsDependent => Name.Contains("|");
        public bool IsResolved => true;
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class DimStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class ViewTable : SymbolTable { }

    public class RegAppTableRecord : SymbolTableRecord { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsHidden { get; set; }
        public bool IsUsed => true;
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Transparency Transparency { get; set; }
        public string Description { get; set; } = "";
        public bool ViewportVisibilityDefault { get; set; } = true;

        internal override void OnAdded()
        {
            if (LinetypeObjectId.IsNull) LinetypeObjectId = Database.ContinuousLinetype;
        }

        internal override void TranslateInto(Database target, IdMapping mapping) => LinetypeObjectId = target.ContinuousLinetype;
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public double PriorSize { get; set; } = 2.5;
        public bool Annotative { get; set; }
        public byte FlagBits { get; set; }
        public bool IsShapeFile { get; set; }
        public bool IsVertical { get; set; }
        public GraphicsInterface.FontDescriptor Font { get; set; } = new GraphicsInterface.FontDescriptor("", false, false, 0, 0);
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public string Comments { get; set; } = "";
        public double PatternLength { get; set; }
        public int NumDashes { get; set; }
    }

    public class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1;
        public double Dimexe { get; set; } = 1.25;
        public double Dimexo { get; set; } = 0.625;
        public double Dimgap { get; set; } = 0.625;
        public double Dimlfac { get; set; } = 1;
        public int Dimdec { get; set; } = 2;
        public int Dimtad { get; set; }
        public bool Dimtih { get; set; }
        public bool Dimtoh { get; set; }
        public ObjectId Dimtxsty { get; set; }
        public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId Dimblk { get; set; }
        public string Dimpost { get; set; } = "";
        public bool Dimsoxd { get; set; }
        public bool Dimtofl { get; set; }
        public int Dimzin { get; set; }
        public int Dimtmove { get; set; }
        public bool Dimtix { get; set; }
        public int Dimlunit { get; set; } = 2;
        public int Dimaunit { get; set; }
        public int Dimadec { get; set; }
        public char Dimdsep { get; set; } = '.';
        public int Dimatfit { get; set; } = 3;
        public bool Dimsah { get; set; }
        public double Dimdle { get; set; }
        public ObjectId Dimblk1 { get; set; }
        public ObjectId Dimblk2 { get; set; }
    }

    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        public bool PerspectiveEnabled { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private List<ObjectId> _entities = new List<ObjectId>();

        internal IReadOnlyList<ObjectId> EntityIds => _entities;

        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; set; }
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsFromExternalReference { get; set; }
        public bool IsFromOverlayReference { get; set; }
        public bool IsDynamicBlock { get; set; }
        public bool Explodable { get; set; } = true;
        public string Comments { get; set; } = "";
        public string PathName { get; set; } = "";
        public UnitsValue Units { get; set; }
        public BlockScaling BlockScaling { get; set; }
        public bool HasAttributeDefinitions => Entities.OfType<AttributeDefinition>().Any();

        internal IEnumerable<Entity> Entities =>
            Database == null ? Enumerable.Empty<Entity>() : _entities.Select(id => Database.Find(id.HandleValue)).OfType<Entity>().Where(e => !e.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            UpgradeOpen();
            var id = Database.AddObject(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        internal override void ForgetChild(ObjectId child) => _entities.Remove(child);

        /// <summary>After two entities swapped ids, keeps each in its place in the list.</summary>
        internal void SwapIds(long a, long b)
        {
            for (int i = 0; i < _entities.Count; i++)
            {
                if (_entities[i].HandleValue == a) _entities[i] = new ObjectId(Database, b);
                else if (_entities[i].HandleValue == b) _entities[i] = new ObjectId(Database, a);
            }
        }

        private ObjectId _drawOrder;

        /// <summary>The block's draw order, made on first use.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrder.IsNull && Database != null)
                    _drawOrder = Database.AddObject(new DrawOrderTable { BlockId = ObjectId }, ObjectId);
                return _drawOrder;
            }
        }

        /// <summary>Moves the ids to the end (drawn last, on top) or the start of the list.</summary>
        internal void Reorder(List<ObjectId> ids, bool top)
        {
            var moved = _entities.Where(ids.Contains).ToList();
            _entities.RemoveAll(ids.Contains);
            if (top) _entities.AddRange(moved);
            else _entities.InsertRange(0, moved);
        }

        /// <summary>Drops erased entities from the list, as a save would.</summary>
        internal void Compact() => _entities.RemoveAll(id => !id.IsValid);

        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            if (Database == null) return ids;
            foreach (var o in Database.AllObjects)
                if (o is BlockReference br && !br.IsErased && br.BlockTableRecord == ObjectId) ids.Add(br.ObjectId);
            return ids;
        }

        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();

        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(_entities.Where(id => id.IsValid && !id.IsErased).ToList());
        IEnumerator<ObjectId> IEnumerable<ObjectId>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _entities = new List<ObjectId>(_entities);
        }

        internal override DBObject CloneInto(Database target, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            var copy = new BlockTableRecord { Name = Name, Origin = Origin, Comments = Comments, Explodable = Explodable };
            copy.PendingEntities = Entities.Select(e => (Entity)e.CloneInto(target, mapping, cloning)).ToList();
            return copy;
        }

        /// <summary>Entities of a block copied from another drawing, appended when the block joins this one.</summary>
        internal List<Entity> PendingEntities { get; set; }

        internal override void OnAdded()
        {
            if (PendingEntities == null) return;
            var list = PendingEntities;
            PendingEntities = null;
            foreach (var e in list) AppendEntity(e);
        }
    }

    public enum BlockScaling { Any, Uniform }
}
