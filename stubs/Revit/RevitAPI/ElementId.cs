// Stand-in for Revit's ElementId and LinkElementId: an element's number in its document. Ids
// compare by value, so they work as dictionary keys and with == as callers expect.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameterId) : this((long)parameterId) { }
        public ElementId(BuiltInCategory categoryId) : this((long)categoryId) { }

        public long Value { get; }

        /// <summary>The id as the 32-bit number older Revit versions used.</summary>
        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>An element seen from the host document: here always one of its own, so no linked element.</summary>
    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }

        public ElementId HostElementId { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }
}
