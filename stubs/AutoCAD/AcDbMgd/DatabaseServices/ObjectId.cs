// Stand-in for AutoCAD's ObjectId, Handle and ObjectIdCollection: an id names one object of one
// in-memory database by its handle.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }

        public long Value { get; }

        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
    }

    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal ObjectId(Database db, long handle) { Database = db; HandleValue = handle; }

        internal long HandleValue { get; }
        public Database Database { get; }

        public static ObjectId Null => default;

        public bool IsNull => Database == null || HandleValue == 0;
        public bool IsValid => !IsNull && Database.Has(HandleValue);
        public bool IsErased => IsValid && Database.Find(HandleValue).IsErased;
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => IsValid;
        public bool IsWellBehaved => IsValid;
        public Handle Handle => new Handle(HandleValue);
        public RXClass ObjectClass => IsValid ? Database.Find(HandleValue).GetRXClass() : null;
        public IntPtr OldIdPtr => new IntPtr(HandleValue);

        /// <summary>Opens the object in the top transaction, or directly when there is none.</summary>
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var top = Database.TransactionManager.TopTransaction;
            if (top != null) return top.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
            return Database.Open(this, mode, openErased);
        }

        [Obsolete("Use GetObject in a transaction.")]
        public DBObject Open(OpenMode mode) => GetObject(mode);
        [Obsolete("Use GetObject in a transaction.")]
        public DBObject Open(OpenMode mode, bool openErased) => GetObject(mode, openErased);

        public bool Equals(ObjectId other) => Database == other.Database && HandleValue == other.HandleValue || IsNull && other.IsNull;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => IsNull ? 0 : HandleValue.GetHashCode();
        public int CompareTo(ObjectId other) => HandleValue.CompareTo(other.HandleValue);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public static bool operator <(ObjectId a, ObjectId b) => a.HandleValue < b.HandleValue;
        public static bool operator >(ObjectId a, ObjectId b) => a.HandleValue > b.HandleValue;
        public override string ToString() => "(" + HandleValue.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public class ObjectIdCollection : Collection<ObjectId>, IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(new List<ObjectId>(ids)) { }

        public void Dispose() { }
    }
}
