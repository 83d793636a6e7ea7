// Stand-in for AutoCAD's DBDictionary (named objects by key), and the dictionary-held objects the
// add-in reaches: layouts, draw order, table and multileader styles, plot settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }

        public string Key { get; }
        public ObjectId Value { get; }
        public ObjectId m_value => Value;
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        private int IndexOf(string key) => _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public int Count => _entries.Count(e => !e.Value.IsErased);
        public bool TreatElementsAsHard { get; set; }

        public bool Contains(string key)
        {
            var i = IndexOf(key);
            return i >= 0 && !_entries[i].Value.IsErased;
        }

        public bool Contains(ObjectId id) => _entries.Any(e => e.Value == id && !id.IsErased);

        public ObjectId GetAt(string key)
        {
            var i = IndexOf(key);
            if (i < 0 || _entries[i].Value.IsErased) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
            return _entries[i].Value;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            UpgradeOpen();
            var i = IndexOf(searchKey);
            if (i >= 0)
            {
                var old = _entries[i].Value;
                if (old.IsValid && !old.IsErased) Database.Find(old.HandleValue).Erase();
                _entries.RemoveAt(i);
            }
            var id = newValue.Database == Database ? newValue.ObjectId : Database.AddObject(newValue, ObjectId);
            newValue.OwnerId = ObjectId;
            _entries.Add(new DBDictionaryEntry(searchKey, id));
            return id;
        }

        public ObjectId Remove(string key)
        {
            var i = IndexOf(key);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
            UpgradeOpen();
            var id = _entries[i].Value;
            _entries.RemoveAt(i);
            return id;
        }

        public void Remove(ObjectId id)
        {
            UpgradeOpen();
            _entries.RemoveAll(e => e.Value == id);
        }

        public void SetName(string oldName, string newName)
        {
            var i = IndexOf(oldName);
            if (i < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, oldName);
            if (IndexOf(newName) >= 0) throw new Runtime.Exception(ErrorStatus.DuplicateKey, newName);
            UpgradeOpen();
            _entries[i] = new DBDictionaryEntry(newName, _entries[i].Value);
        }

        internal string KeyOf(ObjectId id) => _entries.FirstOrDefault(e => e.Value == id).Key;

        internal override void ForgetChild(ObjectId child) => _entries.RemoveAll(e => e.Value == child);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => _entries.Where(e => !e.Value.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            _entries = new List<DBDictionaryEntry>(_entries);
        }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }

        public string PlotSettingsName { get; set; } = "";
        public bool ModelType { get; set; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotRotation PlotRotation { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public Extents2d PlotWindowArea { get; internal set; }
        public bool PlotCentered { get; internal set; }
        public bool ScaleLineweights { get; set; }
        public bool PrintLineweights { get; set; } = true;
        public bool PlotPlotStyles { get; set; } = true;
        public Point2d PlotOrigin { get; internal set; }
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.ScaleToFit;
        public bool UseStandardScale { get; internal set; } = true;
        public Point2d PlotPaperSize { get; internal set; } = new Point2d(420, 297);
        public Extents2d PlotPaperMargins { get; internal set; }
        public bool ShowPlotStyles { get; set; }
        public bool PlotTransparency { get; set; }

        public void CopyFrom(DBObject other)
        {
            if (!(other is PlotSettings p)) return;
            PlotConfigurationName = p.PlotConfigurationName;
            CanonicalMediaName = p.CanonicalMediaName;
            CurrentStyleSheet = p.CurrentStyleSheet;
            PlotRotation = p.PlotRotation;
            PlotPaperUnits = p.PlotPaperUnits;
            PlotType = p.PlotType;
            PlotWindowArea = p.PlotWindowArea;
            PlotCentered = p.PlotCentered;
            CustomPrintScale = p.CustomPrintScale;
            StdScaleType = p.StdScaleType;
            UseStandardScale = p.UseStandardScale;
            PlotPaperSize = p.PlotPaperSize;
            PlotPaperMargins = p.PlotPaperMargins;
        }
    }

    public enum PlotRotation { Degrees000, Degrees090, Degrees180, Degrees270 }
    public enum PlotPaperUnit { Inches, Millimeters, Pixels }
    public enum PlotType { Display, Extents, Limits, View, Window, Layout }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }

        public double Numerator { get; }
        public double Denominator { get; }
        public double Scale => Numerator / Denominator;
    }

    public class Layout : PlotSettings
    {
        public Layout() : base(false) { }

        public string LayoutName { get; set; } = "";
        public ObjectId BlockTableRecordId { get; set; }
        public int TabOrder { get; set; }
        public bool TabSelected { get; set; }
        public Extents2d Limits { get; set; } = new Extents2d(0, 0, 420, 297);
        public Extents3d Extents { get; set; }

        public ObjectIdCollection GetViewports()
        {
            var ids = new ObjectIdCollection();
            if (Database?.Find(BlockTableRecordId.HandleValue) is BlockTableRecord btr)
                foreach (var vp in btr.Entities.OfType<Viewport>()) ids.Add(vp.ObjectId);
            return ids;
        }

        public void Initialize() { }
    }

    /// <summary>Reorders the entities of one block (the draw order).</summary>
    public class DrawOrderTable : DBObject
    {
        internal ObjectId BlockId { get; set; }

        private BlockTableRecord Block => (BlockTableRecord)Database.Find(BlockId.HandleValue);

        public void MoveToTop(ObjectIdCollection ids) => Move(ids, true);
        public void MoveToBottom(ObjectIdCollection ids) => Move(ids, false);

        private void Move(ObjectIdCollection ids, bool top)
        {
            var btr = Block;
            btr.UpgradeOpen();
            btr.Reorder(ids.Cast<ObjectId>().ToList(), top);
        }

        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) => new ObjectIdCollection(Block.EntityIds.ToArray());
    }

    public class MLeaderStyle : DBObject
    {
        public string Name { get; set; } = "";
        public double ArrowSize { get; set; } = 2.5;
        public double TextHeight { get; set; } = 2.5;
        public double LandingGap { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public double Scale { get; set; } = 1;
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 2;
        public ObjectId ArrowSymbolId { get; set; }
        public Colors.Color TextColor { get; set; }
        public Colors.Color LeaderLineColor { get; set; }
        public TextAttachmentType TextAttachmentType { get; set; }

        public void SetTextAttachmentType(TextAttachmentType type, LeaderDirectionType leaderDirection) => TextAttachmentType = type;
        public ObjectId PostMLeaderStyleToDb(Database db, string styleName)
        {
            Name = styleName;
            var dict = (DBDictionary)db.Find(db.MLeaderStyleDictionaryId.HandleValue);
            return dict.SetAt(styleName, this);
        }
    }

    public class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        internal Dictionary<string, ObjectId> TextStyles { get; } = new Dictionary<string, ObjectId>();

        public void SetTextStyle(ObjectId id, string cellStyle) => TextStyles[cellStyle ?? ""] = id;
        public ObjectId PostTableStyleToDatabase(Database db, string styleName)
        {
            Name = styleName;
            var dict = (DBDictionary)db.Find(db.TableStyleDictionaryId.HandleValue);
            return dict.SetAt(styleName, this);
        }
    }

    /// <summary>The layouts of the working drawing.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);

        private static DBDictionary Layouts(Database db) => (DBDictionary)db.Find(db.LayoutDictionaryId.HandleValue);

        // Each drawing keeps its own current layout.
        private readonly Dictionary<Database, string> _current = new Dictionary<Database, string>();

        public string CurrentLayout
        {
            get => _current.TryGetValue(Db, out var name) ? name : "Model";
            set
            {
                if (!LayoutExists(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, value);
                _current[Db] = value;
                var db = Db;
                var lay = (Layout)db.Find(Layouts(db).GetAt(value).HandleValue);
                db.CurrentSpaceId = lay.BlockTableRecordId;
                db.TileMode = lay.ModelType;
            }
        }

        public int LayoutCount => Layouts(Db).Count;

        public bool LayoutExists(string name) => Layouts(Db).Contains(name);

        public ObjectId GetLayoutId(string name) => Layouts(Db).Contains(name) ? Layouts(Db).GetAt(name) : ObjectId.Null;

        public ObjectId CreateLayout(string newName)
        {
            var db = Db;
            if (LayoutExists(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, newName);
            var bt = (BlockTable)db.Find(db.BlockTableId.HandleValue);
            var n = 0;
            while (bt.Has("*Paper_Space" + n)) n++;
            var btr = new BlockTableRecord { Name = "*Paper_Space" + n };
            var btrId = bt.Add(btr);
            var dict = Layouts(db);
            var lay = new Layout { LayoutName = newName, BlockTableRecordId = btrId, TabOrder = dict.Count };
            btr.LayoutId = dict.SetAt(newName, lay);
            return btr.LayoutId;
        }

        public void DeleteLayout(string name)
        {
            var db = Db;
            var dict = Layouts(db);
            var id = dict.GetAt(name);
            var lay = (Layout)db.Find(id.HandleValue);
            if (lay.ModelType) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Model cannot be deleted");
            db.Find(lay.BlockTableRecordId.HandleValue)?.Erase();
            lay.Erase();
            dict.Remove(name);
            if (string.Equals(CurrentLayout, name, StringComparison.OrdinalIgnoreCase)) _current[db] = "Model";
        }

        public void RenameLayout(string oldName, string newName)
        {
            var db = Db;
            var dict = Layouts(db);
            var lay = (Layout)db.Find(dict.GetAt(oldName).HandleValue);
            dict.SetName(oldName, newName);
            lay.LayoutName = newName;
            if (string.Equals(CurrentLayout, oldName, StringComparison.OrdinalIgnoreCase)) _current[db] = newName;
        }
    }
}
