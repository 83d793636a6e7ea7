// Stand-in for AutoCAD's TypedValue, ResultBuffer, DxfCode and Xrecord: tagged values, as kept in
// extended data and in Xrecords of named dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Invalid = -9999,
        Start = 0,
        Text = 1,
        BlockName = 2,
        AttributeTag = 2,
        ShapeName = 2,
        LayerName = 8,
        XCoordinate = 10,
        Real = 40,
        Int16 = 70,
        Int32 = 90,
        ExtendedDataAsciiString = 1000,
        ExtendedDataAscii = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003,
        ExtendedDataBinaryChunk = 1004,
        ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010,
        ExtendedDataWorldXCoordinate = 1011,
        ExtendedDataWorldXDisp = 1012,
        ExtendedDataWorldXDir = 1013,
        ExtendedDataReal = 1040,
        ExtendedDataDist = 1041,
        ExtendedDataScale = 1042,
        ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071
    }

    public struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }

        public short TypeCode { get; }
        public object Value { get; }

        public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
        public override bool Equals(object obj) => obj is TypedValue t && Equals(t);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }

        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        internal ResultBuffer Copy() => new ResultBuffer(_values.ToArray());
        public override string ToString() => string.Join(" ", _values.Select(v => v.ToString()));
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
        public bool XlateReferences { get; set; } = true;

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            Data = Data?.Copy();
        }
    }
}
