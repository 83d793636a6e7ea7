// Stand-in for AutoCAD's transactions: objects opened for write are copied first, so an aborted
// (or undisposed-uncommitted) transaction puts them back and drops the objects it added. Commit of
// the outermost transaction reports each written object through Database.ObjectModified.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public class TransactionManager : RXObject
    {
        private readonly List<Transaction> _stack = new List<Transaction>();

        internal TransactionManager(Database db) { Database = db; }

        internal Database Database { get; }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public int NumberOfActiveTransactions => _stack.Count;

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            _stack.Add(tr);
            return tr;
        }

        public OpenCloseTransaction StartOpenCloseTransaction()
        {
            var tr = new OpenCloseTransaction(this);
            _stack.Add(tr);
            return tr;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) =>
            TopTransaction != null ? TopTransaction.GetObject(id, mode, openErased, forceOpenOnLockedLayer) : id.GetObject(mode, openErased);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);

        /// <summary>Screen refresh; the stand-in draws nothing.</summary>
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }

        internal void End(Transaction tr) => _stack.Remove(tr);

        internal Transaction ParentOf(Transaction tr)
        {
            var i = _stack.IndexOf(tr);
            return i > 0 ? _stack[i - 1] : null;
        }

    }

    public class Transaction : RXObject
    {
        private readonly TransactionManager _manager;
        /// <summary>Written objects: handle to the copy taken before the first write.</summary>
        private readonly Dictionary<long, DBObject> _before = new Dictionary<long, DBObject>();
        private readonly List<DBObject> _added = new List<DBObject>();
        private readonly List<DBObject> _written = new List<DBObject>();
        private bool _ended;

        internal Transaction(TransactionManager manager) { _manager = manager; }

        public TransactionManager TransactionManager => _manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_ended) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Transaction has ended");
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var db = id.Database;
            var obj = db.Open(id, OpenMode.ForRead, openErased);
            if (mode == OpenMode.ForWrite) MarkWritten(obj);
            return obj;
        }

        internal void MarkWritten(DBObject obj)
        {
            if (!_before.ContainsKey(obj.HandleValue) && !_added.Contains(obj))
            {
                _before[obj.HandleValue] = obj.Snapshot();
                _written.Add(obj);
            }
            obj.IsWriteEnabled = true;
        }

        internal void RecordNew(DBObject obj)
        {
            if (!_added.Contains(obj)) _added.Add(obj);
        }

        /// <summary>The object is in the database already (AppendEntity, SetAt, Add); this only ties it to the transaction.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) RecordNew(obj);
            else _added.Remove(obj);
        }

        public virtual void Commit()
        {
            if (_ended) return;
            _ended = true;
            var parent = _manager?.ParentOf(this);
            _manager?.End(this);
            if (parent != null)
            {
                // A nested commit hands its changes to the enclosing transaction.
                foreach (var p in _before) if (!parent._before.ContainsKey(p.Key)) parent._before[p.Key] = p.Value;
                parent._written.AddRange(_written);
                parent._added.AddRange(_added);
                return;
            }
            foreach (var o in _written)
            {
                o.IsWriteEnabled = false;
                if (!o.IsErased && o.Database != null) o.Database.RaiseModified(o);
            }
            foreach (var o in _added) o.IsWriteEnabled = false;
        }

        public virtual void Abort()
        {
            if (_ended) return;
            _ended = true;
            _manager?.End(this);
            foreach (var o in _added)
            {
                if (o.Database == null) continue;
                o.Database.Remove(o.HandleValue);
                if (o.OwnerId.IsValid) o.Database.Find(o.OwnerId.HandleValue)?.ForgetChild(o.ObjectId);
                o.Detach();
            }
            foreach (var p in _before)
            {
                var live = _written.Find(w => w.HandleValue == p.Key);
                live?.RestoreFrom(p.Value);
                if (live != null) live.IsWriteEnabled = false;
            }
        }

        protected override void DeleteUnmanagedObject()
        {
            if (!_ended) Abort();
        }
    }

    public class OpenCloseTransaction : Transaction
    {
        public OpenCloseTransaction() : base(null) { }
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }
}
