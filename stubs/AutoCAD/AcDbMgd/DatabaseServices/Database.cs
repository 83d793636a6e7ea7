// Stand-in for AutoCAD's Database: an in-memory drawing. Objects are kept by handle; the symbol
// tables, the named-objects dictionary and model and paper space are made with it. Drawings are
// read and saved in the stand-in's own plain text format (DrawingText), not as DWG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public enum DwgVersion { Current, AC1024, AC1027, AC1032, Newest = AC1032 }
    public enum DuplicateRecordCloning { NotApplicable, Ignore, Replace, XrefMangleName, MangleName }
    public enum FileOpenMode { OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndAllShare, OpenTryForReadShare }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }
    public enum MeasurementValue { English, Metric }

    public sealed class Database : RXObject
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _next = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            var bt = new BlockTable(); BlockTableId = AddRoot(bt);
            var lt = new LayerTable(); LayerTableId = AddRoot(lt);
            var st = new TextStyleTable(); TextStyleTableId = AddRoot(st);
            var ltt = new LinetypeTable(); LinetypeTableId = AddRoot(ltt);
            var dst = new DimStyleTable(); DimStyleTableId = AddRoot(dst);
            var rat = new RegAppTable(); RegAppTableId = AddRoot(rat);
            var vt = new ViewTable(); ViewTableId = AddRoot(vt);
            var nod = new DBDictionary(); NamedObjectsDictionaryId = AddRoot(nod);
            LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
            GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            MLeaderStyleDictionaryId = nod.SetAt("ACAD_MLEADERSTYLE", new DBDictionary());
            PlotSettingsDictionaryId = nod.SetAt("ACAD_PLOTSETTINGS", new DBDictionary());

            Clayer = lt.Add(new LayerTableRecord { Name = "0" });
            ltt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            ltt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            ContinuousLinetype = ltt.Add(new LinetypeTableRecord { Name = "Continuous" });
            Celtype = ltt["ByLayer"];
            Textstyle = st.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            Dimstyle = dst.Add(new DimStyleTableRecord { Name = "Standard" });
            rat.Add(new RegAppTableRecord { Name = "ACAD" });
            var tsDict = (DBDictionary)Find(TableStyleDictionaryId.HandleValue);
            Tablestyle = tsDict.SetAt("Standard", new TableStyle { Name = "Standard" });
            var mlDict = (DBDictionary)Find(MLeaderStyleDictionaryId.HandleValue);
            MLeaderstyle = mlDict.SetAt("Standard", new MLeaderStyle { Name = "Standard" });

            var layouts = (DBDictionary)Find(LayoutDictionaryId.HandleValue);
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            var modelId = bt.Add(model);
            var paperId = bt.Add(paper);
            model.LayoutId = layouts.SetAt("Model", new Layout { LayoutName = "Model", BlockTableRecordId = modelId, TabOrder = 0, ModelType = true });
            paper.LayoutId = layouts.SetAt("Layout1", new Layout { LayoutName = "Layout1", BlockTableRecordId = paperId, TabOrder = 1 });
            CurrentSpaceId = modelId;
        }

        private ObjectId AddRoot(DBObject obj) => AddObject(obj, ObjectId.Null);

        // ---- object store ----

        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj.Database != null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Object is already in a database");
            var h = _kept ?? _next++;
            _kept = null;
            obj.Attach(this, h, owner);
            _objects[h] = obj;
            TransactionManager.TopTransaction?.RecordNew(obj);
            obj.OnAdded();
            Dirty = true;
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return obj.ObjectId;
        }

        private long? _kept;

        /// <summary>A drawing file names its entities' handles: the next object added keeps this one (if free),
        /// and objects without one are numbered above <paramref name="highest"/>.</summary>
        internal void KeepHandle(long handle, long highest)
        {
            _next = Math.Max(_next, highest + 1);
            _kept = handle > 0 && !Has(handle) ? handle : (long?)null;
        }

        internal bool Has(long handle) => _objects.ContainsKey(handle);
        internal DBObject Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;
        internal void Replace(long handle, DBObject obj) => _objects[handle] = obj;
        internal void Remove(long handle) => _objects.Remove(handle);
        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.Database != this || !Has(id.HandleValue)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid object id");
            var obj = Find(id.HandleValue);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) obj.IsWriteEnabled = true;
            return obj;
        }

        internal void RaiseModified(DBObject obj)
        {
            Dirty = true;
            ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        }

        internal void RaiseErased(DBObject obj, bool erased)
        {
            Dirty = true;
            ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
        }

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        // ---- ids and settings ----

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId ViewTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId MLeaderStyleDictionaryId { get; }
        public ObjectId PlotSettingsDictionaryId { get; }
        public ObjectId ContinuousLinetype { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public ObjectId MLeaderstyle { get; set; }
        public double Textsize { get; set; } = 2.5;
        public double Ltscale { get; set; } = 1;
        public double Celtscale { get; set; } = 1;
        public int Pdmode { get; set; }
        public double Pdsize { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        public bool TileMode { get; set; } = true;
        public Point3d Extmin { get; set; } = new Point3d(1e20, 1e20, 1e20);
        public Point3d Extmax { get; set; } = new Point3d(-1e20, -1e20, -1e20);
        public string Filename { get; internal set; } = "";
        public string OriginalFileName => Filename;
        public int ApproxNumObjects => _objects.Count;
        private static long _nextPointer = 0x10000;
        private readonly long _pointer = System.Threading.Interlocked.Increment(ref _nextPointer);
        /// <summary>Identifies this drawing for the life of the process.</summary>
        public IntPtr UnmanagedObject => new IntPtr(_pointer);
        /// <summary>Changed since it was read or saved.</summary>
        internal bool Dirty { get; set; }

        /// <summary>The entity extents of model space.</summary>
        public void UpdateExt(bool bestFit)
        {
            var ms = (BlockTableRecord)Find(SymbolUtilityServices.GetBlockModelSpaceId(this).HandleValue);
            Extents3d? ext = null;
            foreach (var id in ms.EntityIds)
            {
                if (!(Find(id.HandleValue) is Entity e) || e.IsErased) continue;
                var b = e.Bounds;
                if (b == null) continue;
                if (ext == null) ext = b.Value;
                else { var x = ext.Value; x.AddExtents(b.Value); ext = x; }
            }
            if (ext == null) return;
            Extmin = ext.Value.MinPoint;
            Extmax = ext.Value.MaxPoint;
        }

        /// <summary>Id of the object with this handle.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Has(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new Runtime.Exception(ErrorStatus.NullObjectId, "No object has handle " + objHandle);
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = Has(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Loads the named linetypes; the stand-in has no .lin reader, so each gets a plain record.</summary>
        public void LoadLineTypeFile(string lineTypeName, string fileName)
        {
            var ltt = (LinetypeTable)Find(LinetypeTableId.HandleValue);
            if (lineTypeName == "*") return;
            if (!ltt.Has(lineTypeName)) ltt.Add(new LinetypeTableRecord { Name = lineTypeName, AsciiDescription = fileName });
        }

        /// <summary>Leaves in the collection only the ids that nothing in the drawing refers to.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId>();
            foreach (var o in _objects.Values)
            {
                if (o.IsErased) continue;
                if (o is Entity e)
                {
                    used.Add(e.LayerId);
                    used.Add(e.LinetypeId);
                    if (e is BlockReference br) used.Add(br.BlockTableRecord);
                    if (e is DBText t) used.Add(t.TextStyleId);
                    if (e is MText m) used.Add(m.TextStyleId);
                }
            }
            used.Add(Clayer); used.Add(Textstyle); used.Add(Celtype);
            foreach (var id in ids.ToList())
            {
                var o = Find(id.HandleValue);
                if (used.Contains(id) || o is SymbolTableRecord r && (r.Name == "0" || r.Name == "Standard" || r.Name.StartsWith("*", StringComparison.Ordinal)))
                    ids.Remove(id);
            }
        }

        // ---- files in the stand-in format ----

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDwgFile(fileName, FileShare.Read, allowCPConversion, password);

        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            DrawingText.Read(this, fileName);
            Filename = fileName;
            Dirty = false;
        }

        public void CloseInput(bool closeFile) { }

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, null);

        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security)
        {
            DrawingText.Write(this, fileName);
            Filename = fileName;
            Dirty = false;
        }

        /// <summary>A new drawing holding copies of this one's model space entities.</summary>
        public Database Wblock()
        {
            var target = new Database(true, true);
            var ids = new ObjectIdCollection();
            var ms = (BlockTableRecord)Find(SymbolUtilityServices.GetBlockModelSpaceId(this).HandleValue);
            foreach (var id in ms.EntityIds) if (!Find(id.HandleValue).IsErased) ids.Add(id);
            WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(target), new IdMapping(), DuplicateRecordCloning.Ignore, false);
            return target;
        }

        /// <summary>A new drawing holding copies of the given entities, moved so the base point becomes the origin.</summary>
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var target = new Database(true, true);
            var msId = SymbolUtilityServices.GetBlockModelSpaceId(target);
            WblockCloneObjects(outObjIds, msId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
            if (basePoint != Point3d.Origin)
            {
                var ms = (BlockTableRecord)target.Find(msId.HandleValue);
                foreach (var e in ms.Entities) e.TransformBy(Matrix3d.Displacement(Point3d.Origin - basePoint));
            }
            return target;
        }

        /// <summary>Copies the objects into the owner of another (or this) drawing; layers and blocks they use come along.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var target = id.Database;
            var owner = target.Find(id.HandleValue);
            foreach (ObjectId source in identifiers)
            {
                var obj = Find(source.HandleValue);
                if (obj == null) continue;
                var copy = obj.CloneInto(target, mapping, cloning);
                switch (owner)
                {
                    case BlockTableRecord btr when copy is Entity e: btr.AppendEntity(e); break;
                    case DBDictionary dict when obj.OwnerId.IsValid && Find(obj.OwnerId.HandleValue) is DBDictionary srcDict:
                        dict.SetAt(srcDict.KeyOf(source), copy); break;
                    case SymbolTable table when copy is SymbolTableRecord rec:
                        if (table.Has(rec.Name)) { if (cloning == DuplicateRecordCloning.Ignore) { mapping.Set(source, table[rec.Name]); continue; } }
                        else table.Add(rec);
                        break;
                    default: target.AddObject(copy, id); break;
                }
                mapping.Set(source, copy.ObjectId);
            }
        }

        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)Find(BlockTableId.HandleValue);
            var btr = new BlockTableRecord { Name = blockName };
            var btrId = bt.Add(btr);
            var ms = (BlockTableRecord)dataBase.Find(SymbolUtilityServices.GetBlockModelSpaceId(dataBase).HandleValue);
            var ids = new ObjectIdCollection();
            foreach (var eid in ms.EntityIds) if (!dataBase.Find(eid.HandleValue).IsErased) ids.Add(eid);
            dataBase.WblockCloneObjects(ids, btrId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
            return btrId;
        }

        protected override void DeleteUnmanagedObject() => _objects.Clear();
    }

    /// <summary>Source id to copy id, kept while objects are copied between drawings.</summary>
    public class IdMapping : IDisposable, IEnumerable<IdPair>
    {
        private readonly Dictionary<ObjectId, ObjectId> _map = new Dictionary<ObjectId, ObjectId>();

        internal void Set(ObjectId from, ObjectId to) => _map[from] = to;
        internal bool TryGet(ObjectId from, out ObjectId to) => _map.TryGetValue(from, out to);

        public IdPair this[ObjectId key] => new IdPair(key, _map[key], true);
        public bool Contains(ObjectId key) => _map.ContainsKey(key);
        public IEnumerator<IdPair> GetEnumerator() => _map.Select(p => new IdPair(p.Key, p.Value, true)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }

        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary => true;
    }

    /// <summary>The host's services; Current is the running host's one.</summary>
    public abstract class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }

        public static HostApplicationServices Current { get; } = new Host();

        public virtual string FindFile(string fileName, Database database, FindFileHint hint) =>
            File.Exists(fileName) ? Path.GetFullPath(fileName) : throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);

        /// <summary>True once the user has pressed Esc; the stand-in has no keyboard, so never.</summary>
        public virtual bool UserBreak() => false;

        private sealed class Host : HostApplicationServices
        {
        }
    }

    public enum FindFileHint { Default, FontFile, CompiledShapeFile, TrueTypeFontFile, EmbeddedImageFile, XRefDrawing, PatternFile, ArxApplication, FontMapFile, UnderlayFile, DataLinkFile, PhotometricWebFile, MaterialMapFile, CloudOrProjectFile }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) =>
            ((BlockTable)db.Find(db.BlockTableId.HandleValue))[BlockTableRecord.ModelSpace];

        public static ObjectId GetBlockPaperSpaceId(Database db) =>
            ((BlockTable)db.Find(db.BlockTableId.HandleValue))[BlockTableRecord.PaperSpace];

        public static ObjectId GetLinetypeContinuousId(Database db) => db.ContinuousLinetype;
        public static ObjectId GetLinetypeByLayerId(Database db) => ((LinetypeTable)db.Find(db.LinetypeTableId.HandleValue))["ByLayer"];
        public static ObjectId GetLayerZeroId(Database db) => ((LayerTable)db.Find(db.LayerTableId.HandleValue))["0"];

        /// <summary>Throws when the name cannot be a symbol name.</summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny("<>/\\\":;?*=`".ToCharArray()) >= 0 || !allowVerticalBar && name.Contains("|"))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid symbol name: " + name);
        }

        public static bool IsSymbolNameValid(string name, bool allowVerticalBar)
        {
            try { ValidateSymbolName(name, allowVerticalBar); return true; }
            catch (Runtime.Exception) { return false; }
        }
    }
}
