// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime classes that the add-in calls: the exception with
// its error status, the command attributes, the extension-application entry, and runtime class
// information (RXClass) taken from the .NET type of each database object.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable,
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        WasErased,
        NotOpenForWrite,
        NotInDatabase,
        NullObjectId,
        InvalidKey,
        NullPtr,
        NotImplementedYet,
        OutOfRange,
        InvalidIndex,
        InvalidLayer,
        LockViolation,
        FileNotFound,
        FilerError,
        DegenerateGeometry,
        NonCoplanarGeometry,
        InvalidDwgVersion,
        WrongDatabase,
        UserBreak,
        NoDatabase,
        InvalidExtents,
        RegappIdNotFound
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { ErrorStatus = errorStatus; }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }

        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPerspective = 8,
        NoMultiple = 16,
        NoTileMode = 32,
        NoPaperSpace = 64,
        NoOem = 256,
        Undefined = 512,
        InProgress = 1024,
        Defun = 2048,
        NoNewStack = 65536,
        NoInternalLock = 131072,
        DocReadLock = 524288,
        DocExclusiveLock = 1048576,
        Session = 2097152,
        Interruptible = 4194304,
        NoHistory = 8388608,
        NoUndoMarker = 16777216,
        NoBlockEditor = 33554432
    }

    /// <summary>Names a command; the host registers the method it marks under GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Names a type whose command methods the host registers; when an assembly has any,
    /// only those types are searched.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }

        public Type Type { get; }
    }

    /// <summary>The add-in's entry: the host calls Initialize on load and Terminate on unload.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            DeleteUnmanagedObject();
            GC.SuppressFinalize(this);
        }

        protected virtual void DeleteUnmanagedObject() { }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.Of(type);

        public virtual RXClass GetRXClass() => RXClass.Of(GetType());

        public virtual object Clone() => MemberwiseClone();
    }

    /// <summary>Runtime class of a database object: its name, DXF name and parent.</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();
        private static readonly Dictionary<string, string> DxfNames = new Dictionary<string, string>
        {
            ["Line"] = "LINE", ["Arc"] = "ARC", ["Circle"] = "CIRCLE", ["Ellipse"] = "ELLIPSE",
            ["Polyline"] = "LWPOLYLINE", ["Polyline2d"] = "POLYLINE", ["Polyline3d"] = "POLYLINE",
            ["PolygonMesh"] = "POLYLINE", ["PolyFaceMesh"] = "POLYLINE", ["Vertex2d"] = "VERTEX",
            ["PolylineVertex3d"] = "VERTEX", ["PolygonMeshVertex"] = "VERTEX", ["PolyFaceMeshVertex"] = "VERTEX",
            ["Spline"] = "SPLINE", ["DBText"] = "TEXT", ["MText"] = "MTEXT", ["DBPoint"] = "POINT",
            ["BlockReference"] = "INSERT", ["AttributeReference"] = "ATTRIB", ["AttributeDefinition"] = "ATTDEF",
            ["Hatch"] = "HATCH", ["Table"] = "ACAD_TABLE", ["Viewport"] = "VIEWPORT", ["Solid"] = "SOLID",
            ["Face"] = "3DFACE", ["Wipeout"] = "WIPEOUT", ["AlignedDimension"] = "DIMENSION",
            ["RotatedDimension"] = "DIMENSION", ["RadialDimension"] = "DIMENSION", ["MLeader"] = "MULTILEADER",
            ["Leader"] = "LEADER", ["Region"] = "REGION", ["Solid3d"] = "3DSOLID", ["Xline"] = "XLINE",
            ["Ray"] = "RAY", ["ProxyEntity"] = "ACAD_PROXY_ENTITY", ["ProxyObject"] = "ACAD_PROXY_OBJECT",
            ["Xrecord"] = "XRECORD", ["DBDictionary"] = "DICTIONARY", ["Layout"] = "LAYOUT",
            ["BlockTableRecord"] = "BLOCK_RECORD", ["LayerTableRecord"] = "LAYER", ["TextStyleTableRecord"] = "STYLE",
            ["LinetypeTableRecord"] = "LTYPE", ["DimStyleTableRecord"] = "DIMSTYLE", ["RegAppTableRecord"] = "APPID",
            ["ViewTableRecord"] = "VIEW", ["DrawOrderTable"] = "SORTENTSTABLE", ["MLeaderStyle"] = "MLEADERSTYLE",
            ["TableStyle"] = "TABLESTYLE", ["PlotSettings"] = "PLOTSETTINGS"
        };

        private RXClass(Type type)
        {
            Type = type;
            Name = "AcDb" + type.Name;
            DxfName = DxfNames.TryGetValue(type.Name, out var dxf) ? dxf : type.Name.ToUpperInvariant();
        }

        internal Type Type { get; }
        public string Name { get; }
        public string DxfName { get; }
        public RXClass MyParent => Type.BaseType == null || Type.BaseType == typeof(object) ? null : Of(Type.BaseType);

        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);

        internal static RXClass Of(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var c)) Classes[type] = c = new RXClass(type);
                return c;
            }
        }

        public override string ToString() => Name;
    }
}
