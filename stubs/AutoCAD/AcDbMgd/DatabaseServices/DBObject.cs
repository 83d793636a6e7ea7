// Stand-in for AutoCAD's DBObject: an object of an in-memory drawing, with its owner, handle, extended
// data and extension dictionary. Copies taken before a write let an aborted transaction put it back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }

        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject) { Erased = erased; }

        public bool Erased { get; }
    }

    public abstract class DBObject : Drawable
    {
        private Database _db;
        /// <summary>Extended data by application name, in the order the applications were added.</summary>
        private List<KeyValuePair<string, List<TypedValue>>> _xdata = new List<KeyValuePair<string, List<TypedValue>>>();

        internal long HandleValue { get; private set; }

        internal void Attach(Database db, long handle, ObjectId owner)
        {
            _db = db;
            HandleValue = handle;
            OwnerId = owner;
        }

        internal void Detach()
        {
            _db = null;
            HandleValue = 0;
            OwnerId = ObjectId.Null;
        }

        /// <summary>Called when the object has just joined a database.</summary>
        internal virtual void OnAdded() { }

        /// <summary>Drops a child that an aborted transaction removed.</summary>
        internal virtual void ForgetChild(ObjectId child) { }

        public Database Database => _db;
        public ObjectId ObjectId => _db == null ? ObjectId.Null : new ObjectId(_db, HandleValue);
        public ObjectId OwnerId { get; set; }
        public ObjectId Id => ObjectId;
        public Handle Handle => new Handle(HandleValue);
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; } = true;
        public bool IsReadEnabled => true;
        public bool IsNewObject => _db == null;
        public bool IsAProxy => false;
        public bool IsTransactionResident => _db != null && _db.TransactionManager.TopTransaction != null;
        public IntPtr UnmanagedObject => new IntPtr(HandleValue);
        public ObjectId ExtensionDictionary { get; private set; }
        /// <summary>A field is kept in the object's extension dictionary under ACAD_FIELD.</summary>
        public bool HasFields => !ExtensionDictionary.IsNull && _db?.Find(ExtensionDictionary.HandleValue) is DBDictionary d && d.Contains("ACAD_FIELD");

        public void UpgradeOpen()
        {
            var top = _db?.TransactionManager.TopTransaction;
            if (top != null) top.MarkWritten(this);
            else IsWriteEnabled = true;
        }

        public void DowngradeOpen() => IsWriteEnabled = false;

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (IsErased == erasing) return;
            UpgradeOpen();
            IsErased = erasing;
            _db?.RaiseErased(this, erasing);
        }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (_db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            ExtensionDictionary = _db.AddObject(new DBDictionary(), ObjectId);
        }

        public void ReleaseExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull) return;
            _db?.Find(ExtensionDictionary.HandleValue)?.Erase();
            ExtensionDictionary = ObjectId.Null;
        }

        /// <summary>Exchanges ids (and handles) with another object of the same drawing.</summary>
        public void SwapIdWith(ObjectId otherId, bool swapXdata, bool swapExtDict)
        {
            if (otherId.Database != _db || _db == null) throw new Runtime.Exception(ErrorStatus.WrongDatabase);
            var otherObject = _db.Find(otherId.HandleValue);
            var (h, o) = (HandleValue, otherObject.HandleValue);
            HandleValue = o;
            otherObject.HandleValue = h;
            _db.Replace(o, this);
            _db.Replace(h, otherObject);
            if (swapXdata) (_xdata, otherObject._xdata) = (otherObject._xdata, _xdata);
            if (swapExtDict) (ExtensionDictionary, otherObject.ExtensionDictionary) = (otherObject.ExtensionDictionary, ExtensionDictionary);
            if (_db.Find(OwnerId.HandleValue) is BlockTableRecord a) a.SwapIds(h, o);
            else if (_db.Find(otherObject.OwnerId.HandleValue) is BlockTableRecord b) b.SwapIds(h, o);
        }

        // ---- extended data ----

        /// <summary>All extended data: for each application its name (1001) and then its values.</summary>
        public ResultBuffer XData
        {
            get
            {
                if (_xdata.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var app in _xdata)
                {
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
                    foreach (var v in app.Value) rb.Add(v);
                }
                return rb;
            }
            set
            {
                if (value == null) return;
                string app = null;
                var groups = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (var v in value)
                {
                    if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        app = Convert.ToString(v.Value);
                        groups.Add(new KeyValuePair<string, List<TypedValue>>(app, new List<TypedValue>()));
                    }
                    else if (app == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Extended data must start with an application name (1001)");
                    else groups[groups.Count - 1].Value.Add(v);
                }
                foreach (var g in groups)
                {
                    if (_db != null && !((RegAppTable)_db.Find(_db.RegAppTableId.HandleValue)).Has(g.Key))
                        throw new Runtime.Exception(ErrorStatus.InvalidInput, "Application " + g.Key + " is not registered (eRegappIdNotFound)");
                    var i = _xdata.FindIndex(p => string.Equals(p.Key, g.Key, StringComparison.OrdinalIgnoreCase));
                    if (g.Value.Count == 0) { if (i >= 0) _xdata.RemoveAt(i); }
                    else if (i >= 0) _xdata[i] = g;
                    else _xdata.Add(g);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var app = _xdata.FirstOrDefault(p => string.Equals(p.Key, applicationName, StringComparison.OrdinalIgnoreCase));
            if (app.Key == null) return null;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
            foreach (var v in app.Value) rb.Add(v);
            return rb;
        }

        // ---- copies ----

        /// <summary>A copy outside any database.</summary>
        public override object Clone()
        {
            var c = Snapshot();
            c.Detach();
            c.IsErased = false;
            c.ExtensionDictionary = ObjectId.Null;
            return c;
        }

        internal DBObject Snapshot()
        {
            var c = (DBObject)MemberwiseClone();
            c.DeepCopyFields();
            return c;
        }

        /// <summary>Gives the copy its own lists, so the original's changes don't reach it.</summary>
        protected virtual void DeepCopyFields()
        {
            _xdata = _xdata.Select(p => new KeyValuePair<string, List<TypedValue>>(p.Key, new List<TypedValue>(p.Value))).ToList();
        }

        /// <summary>Puts back every field from an earlier copy.</summary>
        internal void RestoreFrom(DBObject before)
        {
            for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(before));
        }

        /// <summary>A copy for another drawing; the layer and linetype it names are found or made there.</summary>
        internal virtual DBObject CloneInto(Database target, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            var c = (DBObject)Clone();
            c.TranslateInto(target, mapping);
            return c;
        }

        internal virtual void TranslateInto(Database target, IdMapping mapping) { }

        public override string ToString() => GetRXClass().DxfName + " " + Handle;
    }
}
