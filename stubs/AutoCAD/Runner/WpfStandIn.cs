// Part of the AutoCAD host stand-in's runner: a stand-in for WPF (PresentationCore,
// PresentationFramework and the other WPF assemblies), which Mono does not have. When the runtime
// asks for one of them, it is made on the spot from what the loaded code references: each type it
// names, with each member it calls. Nothing is drawn: a member does nothing and gives its type's
// default value, but a window can't open: making an object of a class the add-in derives from a WPF
// type (its windows and controls), Show and ShowDialog throw NotSupportedException, which the runner
// reports. The dispatcher is the one working part: there is one, work handed to it with BeginInvoke
// or InvokeAsync runs when the host goes idle (RunPosted), and Invoke runs it at once. Mono's own
// WindowsBase is partial (Freeze, for one, throws), so this answers for it too: the stand-in
// assemblies are written to a folder beside the runner that is searched before Mono's own. Where
// real WPF is present, none of this is used.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace AcadRunner
{
    public static class WpfStandIn
    {
        private const string DispatcherType = "System.Windows.Threading.Dispatcher";
        public const string Message = "WPF is not available on this machine (the host stand-in runs under Mono)";

        private static readonly HashSet<string> Targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PresentationCore", "PresentationFramework", "PresentationFramework.Aero", "PresentationFramework.Aero2",
            "PresentationUI", "ReachFramework", "WindowsBase", "System.Printing", "System.Windows.Controls.Ribbon",
            "UIAutomationTypes", "UIAutomationProvider", "UIAutomationClient", "WindowsFormsIntegration"
        };

        private static List<string> _files = new List<string>();
        private static Dictionary<string, AssemblyBuilder> _built;

        /// <summary>Where WPF is missing, makes the stand-in from the references of the given files, before any WPF assembly is loaded.</summary>
        public static void Install(IEnumerable<string> files)
        {
            _files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (Type.GetType("System.Windows.Media.Brush, PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false) != null) return;
            var folder = Path.Combine("wpf-standin", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            var full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(full);
            _built = new Builder(_files, full).Build();
#pragma warning disable CS0618 // the plain way to add a folder to this domain's search
            AppDomain.CurrentDomain.AppendPrivatePath(folder);
#pragma warning restore CS0618
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(full, true); } catch (IOException) { } };
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        /// <summary>The WPF assemblies made so far (empty where real WPF is present).</summary>
        public static IReadOnlyCollection<string> Made => _built?.Keys.ToList() ?? new List<string>();

        private static readonly Queue<(Delegate Work, object[] Args)> Posted = new Queue<(Delegate, object[])>();
        private static readonly Dictionary<Type, object> Shared = new Dictionary<Type, object>();

        /// <summary>The one object of a stand-in type (the dispatcher).</summary>
        public static object One(Type type)
        {
            lock (Shared)
            {
                if (!Shared.TryGetValue(type, out var o)) Shared[type] = o = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                return o;
            }
        }

        /// <summary>A dispatcher call: the delegate among the arguments, with those after it, runs now or when the host goes idle.</summary>
        public static void Post(object[] args, bool later)
        {
            var at = Array.FindIndex(args, a => a is Delegate);
            if (at < 0) return;
            var rest = args.Skip(at + 1).ToArray();
            if (rest.Length == 1 && rest[0] is object[] many) rest = many;
            var work = (Delegate)args[at];
            if (!later) { work.DynamicInvoke(work.Method.GetParameters().Length == 0 ? null : rest); return; }
            lock (Posted) Posted.Enqueue((work, rest));
        }

        /// <summary>Runs the work handed to the dispatcher (and what that work hands on); says how many ran.</summary>
        public static int RunPosted()
        {
            var n = 0;
            while (n < 10000)
            {
                (Delegate Work, object[] Args) next;
                lock (Posted) { if (Posted.Count == 0) break; next = Posted.Dequeue(); }
                n++;
                try { next.Work.DynamicInvoke(next.Work.Method.GetParameters().Length == 0 ? null : next.Args); }
                catch (TargetInvocationException ex) { Console.WriteLine($"[runner] dispatcher work failed: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}"); }
            }
            return n;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            var name = new AssemblyName(e.Name).Name;
            if (!Targets.Contains(name)) return null;
            return _built != null && _built.TryGetValue(name, out var a) ? a : null;
        }

        private sealed class TypeEntry
        {
            public string Assembly, Namespace, Name, Key;
            public TypeEntry Outer;
            public int Arity;
            public bool ValueType, Interface, Delegate, Derived;
            public readonly List<(MetadataReader Reader, MemberReference Member)> Members = new List<(MetadataReader, MemberReference)>();
            public TypeBuilder Builder;
            public GenericTypeParameterBuilder[] Generics = new GenericTypeParameterBuilder[0];
            public int Depth => Outer == null ? 0 : Outer.Depth + 1;
            public string FullName => Outer == null ? (Namespace.Length > 0 ? Namespace + "." : "") + Name : Outer.FullName + "+" + Name;
        }

        private sealed class Builder
        {
            private readonly List<string> _files;
            private readonly string _folder;
            private readonly Dictionary<string, TypeEntry> _types = new Dictionary<string, TypeEntry>();
            private readonly Dictionary<(MetadataReader, TypeReferenceHandle), TypeEntry> _byHandle = new Dictionary<(MetadataReader, TypeReferenceHandle), TypeEntry>();
            private readonly List<PEReader> _open = new List<PEReader>();

            public Builder(List<string> files, string folder) { _files = files; _folder = folder; }

            public Dictionary<string, AssemblyBuilder> Build()
            {
                try
                {
                    foreach (var f in _files) Scan(f);
                    return Emit();
                }
                finally
                {
                    foreach (var pe in _open) pe.Dispose();
                }
            }

            // ---- what the code references ----

            private TypeEntry Entry(MetadataReader md, TypeReferenceHandle h)
            {
                if (_byHandle.TryGetValue((md, h), out var known)) return known;
                var tr = md.GetTypeReference(h);
                TypeEntry outer = null;
                string asm = null;
                if (tr.ResolutionScope.Kind == HandleKind.AssemblyReference)
                    asm = md.GetString(md.GetAssemblyReference((AssemblyReferenceHandle)tr.ResolutionScope).Name);
                else if (tr.ResolutionScope.Kind == HandleKind.TypeReference)
                {
                    outer = Entry(md, (TypeReferenceHandle)tr.ResolutionScope);
                    asm = outer?.Assembly;
                }
                TypeEntry entry = null;
                if (asm != null && Targets.Contains(asm))
                {
                    var name = md.GetString(tr.Name);
                    var ns = md.GetString(tr.Namespace);
                    var key = asm + ":" + (outer != null ? outer.Key + "+" : ns + ".") + name;
                    if (!_types.TryGetValue(key, out entry))
                    {
                        var tick = name.IndexOf('`');
                        _types[key] = entry = new TypeEntry
                        {
                            Assembly = asm, Namespace = ns, Name = name, Key = key, Outer = outer,
                            Arity = tick > 0 ? int.Parse(name.Substring(tick + 1)) : 0
                        };
                    }
                }
                _byHandle[(md, h)] = entry;
                return entry;
            }

            private void Scan(string file)
            {
                PEReader pe;
                try { pe = new PEReader(File.OpenRead(file)); if (!pe.HasMetadata) { pe.Dispose(); return; } }
                catch (Exception) { return; }
                _open.Add(pe);
                var md = pe.GetMetadataReader();
                var kinds = new KindProvider(this, md);
                foreach (var h in md.TypeReferences) Entry(md, h);
                foreach (var h in md.TypeDefinitions)
                {
                    var td = md.GetTypeDefinition(h);
                    if (!td.BaseType.IsNil && Head(md, td.BaseType, kinds) is TypeEntry b) b.Derived = true;
                    foreach (var ih in td.GetInterfaceImplementations())
                    {
                        var itf = md.GetInterfaceImplementation(ih).Interface;
                        if (Head(md, itf, kinds) is TypeEntry e) e.Interface = true;
                    }
                }
                foreach (var h in md.MethodDefinitions) Try(() => md.GetMethodDefinition(h).DecodeSignature(kinds, null));
                foreach (var h in md.FieldDefinitions) Try(() => md.GetFieldDefinition(h).DecodeSignature(kinds, null));
                foreach (var h in md.PropertyDefinitions) Try(() => md.GetPropertyDefinition(h).DecodeSignature(kinds, null));
                for (int i = 1; i <= md.GetTableRowCount(TableIndex.StandAloneSig); i++)
                {
                    var sig = md.GetStandaloneSignature(MetadataTokens.StandaloneSignatureHandle(i));
                    Try(() => { if (sig.GetKind() == StandaloneSignatureKind.LocalVariables) sig.DecodeLocalSignature(kinds, null); else sig.DecodeMethodSignature(kinds, null); });
                }
                for (int i = 1; i <= md.GetTableRowCount(TableIndex.TypeSpec); i++)
                    Try(() => md.GetTypeSpecification(MetadataTokens.TypeSpecificationHandle(i)).DecodeSignature(kinds, null));
                foreach (var h in md.MemberReferences)
                {
                    var mr = md.GetMemberReference(h);
                    var owner = Head(md, mr.Parent, kinds);
                    Try(() => { if (mr.GetKind() == MemberReferenceKind.Method) mr.DecodeMethodSignature(kinds, null); else mr.DecodeFieldSignature(kinds, null); });
                    if (owner == null) continue;
                    owner.Members.Add((md, mr));
                    if (md.GetString(mr.Name) == ".ctor" && mr.GetKind() == MemberReferenceKind.Method)
                    {
                        var sig = mr.DecodeMethodSignature(kinds, null);
                        if (sig.ParameterTypes.Length == 2 && Equals(sig.ParameterTypes[0], "object") && Equals(sig.ParameterTypes[1], "nint")) owner.Delegate = true;
                    }
                }
            }

            private static void Try(Action a)
            {
                try { a(); }
                catch (BadImageFormatException) { }
            }

            /// <summary>The stand-in type a handle names (a generic instance names its generic type).</summary>
            private TypeEntry Head(MetadataReader md, EntityHandle h, KindProvider kinds)
            {
                if (h.Kind == HandleKind.TypeReference) return Entry(md, (TypeReferenceHandle)h);
                if (h.Kind == HandleKind.TypeSpecification)
                    return md.GetTypeSpecification((TypeSpecificationHandle)h).DecodeSignature(kinds, null) as TypeEntry;
                return null;
            }

            /// <summary>Notes which referenced types are value types; returns the entry (or a marker) for each type.</summary>
            private sealed class KindProvider : ISignatureTypeProvider<object, object>
            {
                private readonly Builder _b;
                private readonly MetadataReader _md;

                public KindProvider(Builder b, MetadataReader md) { _b = b; _md = md; }

                public object GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode == PrimitiveTypeCode.Object ? "object" : typeCode == PrimitiveTypeCode.IntPtr ? "nint" : typeCode.ToString();
                public object GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => "def";

                public object GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
                {
                    var e = _b.Entry(reader, handle);
                    if (e != null && rawTypeKind == (byte)SignatureTypeKind.ValueType) e.ValueType = true;
                    return (object)e ?? "ref";
                }

                public object GetTypeFromSpecification(MetadataReader reader, object genericContext, TypeSpecificationHandle handle, byte rawTypeKind) =>
                    reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);

                public object GetSZArrayType(object elementType) => "array";
                public object GetArrayType(object elementType, ArrayShape shape) => "array";
                public object GetByReferenceType(object elementType) => "byref";
                public object GetPointerType(object elementType) => "pointer";
                public object GetGenericInstantiation(object genericType, ImmutableArray<object> typeArguments) => genericType;
                public object GetGenericMethodParameter(object genericContext, int index) => "!!";
                public object GetGenericTypeParameter(object genericContext, int index) => "!";
                public object GetFunctionPointerType(MethodSignature<object> signature) => "fnptr";
                public object GetModifiedType(object modifier, object unmodifiedType, bool isRequired) => unmodifiedType;
                public object GetPinnedType(object elementType) => elementType;
            }

            // ---- the stand-in assemblies ----

            private Dictionary<string, AssemblyBuilder> Emit()
            {
                var assemblies = new Dictionary<string, AssemblyBuilder>(StringComparer.OrdinalIgnoreCase);
                var modules = new Dictionary<string, ModuleBuilder>(StringComparer.OrdinalIgnoreCase);
                foreach (var asm in _types.Values.Select(t => t.Assembly).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(asm) { Version = new Version(4, 0, 0, 0) }, AssemblyBuilderAccess.RunAndSave, _folder);
                    assemblies[asm] = ab;
                    modules[asm] = ab.DefineDynamicModule(asm, asm + ".dll");
                }
                var ordered = _types.Values.OrderBy(t => t.Depth).ToList();
                foreach (var t in ordered)
                {
                    var isEnum = t.ValueType && t.Members.Count == 0 && !t.Interface;
                    var attrs = t.Outer == null ? TypeAttributes.Public : TypeAttributes.NestedPublic;
                    Type parent;
                    if (t.Interface) { attrs |= TypeAttributes.Interface | TypeAttributes.Abstract; parent = null; }
                    else if (t.Delegate) { attrs |= TypeAttributes.Sealed; parent = typeof(MulticastDelegate); }
                    else if (isEnum) { attrs |= TypeAttributes.Sealed; parent = typeof(Enum); }
                    else if (t.ValueType) { attrs |= TypeAttributes.Sealed | TypeAttributes.SequentialLayout; parent = typeof(ValueType); }
                    else parent = typeof(object);
                    t.Builder = t.Outer == null
                        ? modules[t.Assembly].DefineType(t.FullName, attrs, parent)
                        : t.Outer.Builder.DefineNestedType(t.Name, attrs, parent);
                    if (t.Arity > 0) t.Generics = t.Builder.DefineGenericParameters(Enumerable.Range(0, t.Arity).Select(i => "T" + i).ToArray());
                    if (isEnum) t.Builder.DefineField("value__", typeof(int), FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RTSpecialName);
                }
                foreach (var t in ordered) DefineMembers(t);
                // Every class may be disposed (a using block around a drawing context, say); that does nothing.
                foreach (var t in ordered.Where(t => !t.Interface && !t.ValueType && !t.Delegate))
                {
                    t.Builder.AddInterfaceImplementation(typeof(IDisposable));
                    var dispose = t.Builder.DefineMethod("System.IDisposable.Dispose", MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.NewSlot
                        | MethodAttributes.Virtual | MethodAttributes.Final, typeof(void), Type.EmptyTypes);
                    dispose.GetILGenerator().Emit(OpCodes.Ret);
                    t.Builder.DefineMethodOverride(dispose, typeof(IDisposable).GetMethod(nameof(IDisposable.Dispose)));
                }
                foreach (var t in ordered)
                {
                    try { t.Builder.CreateType(); }
                    catch (Exception ex) { Console.Error.WriteLine($"[wpf stand-in] {t.FullName}: {ex.Message}"); }
                }
                foreach (var p in assemblies) p.Value.Save(p.Key + ".dll");
                return assemblies;
            }

            private void DefineMembers(TypeEntry t)
            {
                var seen = new HashSet<string>();
                var ctx = new TypeContext { TypeParams = t.Generics };
                if (t.Delegate)
                {
                    var ctor = t.Builder.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                        CallingConventions.Standard, new[] { typeof(object), typeof(IntPtr) });
                    ctor.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
                    var invoke = t.Members.FirstOrDefault(m => m.Reader.GetString(m.Member.Name) == "Invoke");
                    MethodSignature<Type> sig = default;
                    var hasSig = invoke.Reader != null && TryDecode(invoke.Reader, invoke.Member, ctx, out sig);
                    var mb = t.Builder.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual,
                        hasSig ? sig.ReturnType : typeof(void), hasSig ? sig.ParameterTypes.ToArray() : Type.EmptyTypes);
                    mb.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
                    return;
                }
                foreach (var (md, mr) in t.Members)
                {
                    var name = md.GetString(mr.Name);
                    try
                    {
                        if (mr.GetKind() == MemberReferenceKind.Field)
                        {
                            var ft = mr.DecodeFieldSignature(new TypeProvider(this), ctx);
                            if (seen.Add("F:" + name)) t.Builder.DefineField(name, ft, FieldAttributes.Public | FieldAttributes.Static);
                            continue;
                        }
                        var header = md.GetBlobReader(mr.Signature).ReadSignatureHeader();
                        if (name == ".ctor")
                        {
                            if (!TryDecode(md, mr, ctx, out var cs)) continue;
                            if (!seen.Add("C:" + string.Join(",", cs.ParameterTypes.Select(p => p.ToString())))) continue;
                            var cb = t.Builder.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                                CallingConventions.Standard, cs.ParameterTypes.ToArray());
                            if (t.Derived) Throw(cb.GetILGenerator()); else cb.GetILGenerator().Emit(OpCodes.Ret);
                            continue;
                        }
                        // The key is worked out first (method type parameters as object), so each member is made once.
                        if (!TryDecode(md, mr, ctx, out var probe)) continue;
                        var key = (header.IsInstance ? "I:" : "S:") + name + "`" + probe.GenericParameterCount + "(" + string.Join(",", probe.ParameterTypes.Select(p => p.ToString())) + ")";
                        if (!seen.Add(key)) continue;
                        var attrs = MethodAttributes.Public | MethodAttributes.HideBySig;
                        if (!header.IsInstance) attrs |= MethodAttributes.Static;
                        else if (t.Interface) attrs |= MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot;
                        if (name.StartsWith("get_", StringComparison.Ordinal) || name.StartsWith("set_", StringComparison.Ordinal)
                            || name.StartsWith("add_", StringComparison.Ordinal) || name.StartsWith("remove_", StringComparison.Ordinal))
                            attrs |= MethodAttributes.SpecialName;
                        var mb = t.Builder.DefineMethod(name, attrs, header.IsInstance ? CallingConventions.HasThis : CallingConventions.Standard);
                        var ms = probe;
                        if (header.IsGeneric)
                        {
                            var mctx = new TypeContext { TypeParams = t.Generics, MethodParams = mb.DefineGenericParameters(Enumerable.Range(0, GenericCount(md, mr)).Select(i => "M" + i).ToArray()) };
                            if (!TryDecode(md, mr, mctx, out ms)) ms = probe;
                        }
                        mb.SetReturnType(ms.ReturnType);
                        mb.SetParameters(ms.ParameterTypes.ToArray());
                        if (t.Interface) continue;
                        var il = mb.GetILGenerator();
                        if (name == "Show" || name == "ShowDialog") Throw(il);
                        else if (NameOf(ms.ReturnType) == DispatcherType)
                        {
                            il.Emit(OpCodes.Ldtoken, ms.ReturnType);
                            il.Emit(OpCodes.Call, typeof(Type).GetMethod(nameof(Type.GetTypeFromHandle)));
                            il.Emit(OpCodes.Call, typeof(WpfStandIn).GetMethod(nameof(One)));
                            il.Emit(OpCodes.Castclass, ms.ReturnType);
                            il.Emit(OpCodes.Ret);
                        }
                        else if (t.FullName == DispatcherType && (name == "BeginInvoke" || name == "InvokeAsync" || name == "Invoke"))
                        {
                            var ps = ms.ParameterTypes;
                            il.Emit(OpCodes.Ldc_I4, ps.Length);
                            il.Emit(OpCodes.Newarr, typeof(object));
                            for (int i = 0; i < ps.Length; i++)
                            {
                                if (ps[i].IsByRef) continue;
                                il.Emit(OpCodes.Dup);
                                il.Emit(OpCodes.Ldc_I4, i);
                                il.Emit(OpCodes.Ldarg, i + (header.IsInstance ? 1 : 0));
                                if (ps[i].IsValueType || ps[i].IsGenericParameter) il.Emit(OpCodes.Box, ps[i]);
                                il.Emit(OpCodes.Stelem_Ref);
                            }
                            il.Emit(name == "Invoke" ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1);
                            il.Emit(OpCodes.Call, typeof(WpfStandIn).GetMethod(nameof(Post)));
                            Default(il, ms.ReturnType);
                        }
                        else if (ms.ReturnType is TypeBuilder made && _types.Values.FirstOrDefault(e => e.Builder == made) is TypeEntry r
                                 && !r.Interface && !r.ValueType && !r.Delegate && !r.Derived)
                        {
                            // An object of a stand-in class comes back as an empty object of it, so that code can go on with it.
                            il.Emit(OpCodes.Ldtoken, made);
                            il.Emit(OpCodes.Call, typeof(Type).GetMethod(nameof(Type.GetTypeFromHandle)));
                            il.Emit(OpCodes.Call, typeof(System.Runtime.Serialization.FormatterServices).GetMethod(nameof(System.Runtime.Serialization.FormatterServices.GetUninitializedObject)));
                            il.Emit(OpCodes.Castclass, made);
                            il.Emit(OpCodes.Ret);
                        }
                        else Default(il, ms.ReturnType);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[wpf stand-in] {t.FullName}.{name}: {ex.Message}");
                    }
                }
            }

            private static int GenericCount(MetadataReader md, MemberReference mr)
            {
                var r = md.GetBlobReader(mr.Signature);
                r.ReadSignatureHeader();
                return r.ReadCompressedInteger();
            }

            private bool TryDecode(MetadataReader md, MemberReference mr, TypeContext ctx, out MethodSignature<Type> sig)
            {
                try { sig = mr.DecodeMethodSignature(new TypeProvider(this), ctx); return true; }
                catch (Exception) { sig = default; return false; }
            }

            private static void Throw(ILGenerator il)
            {
                il.Emit(OpCodes.Ldstr, Message);
                il.Emit(OpCodes.Newobj, typeof(NotSupportedException).GetConstructor(new[] { typeof(string) }));
                il.Emit(OpCodes.Throw);
            }

            private static string NameOf(Type type)
            {
                try { return type.FullName; }
                catch (NotSupportedException) { return null; }
            }

            private static void Default(ILGenerator il, Type type)
            {
                if (type != typeof(void))
                {
                    var local = il.DeclareLocal(type);
                    il.Emit(OpCodes.Ldloca, local);
                    il.Emit(OpCodes.Initobj, type);
                    il.Emit(OpCodes.Ldloc, local);
                }
                il.Emit(OpCodes.Ret);
            }

            private sealed class TypeContext
            {
                public Type[] TypeParams = Type.EmptyTypes;
                public Type[] MethodParams = Type.EmptyTypes;
            }

            /// <summary>Turns signature types into runtime types: stand-in types, or the real ones of other assemblies.</summary>
            private sealed class TypeProvider : ISignatureTypeProvider<Type, TypeContext>
            {
                private readonly Builder _b;

                public TypeProvider(Builder b) { _b = b; }

                public Type GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode switch
                {
                    PrimitiveTypeCode.Boolean => typeof(bool), PrimitiveTypeCode.Byte => typeof(byte), PrimitiveTypeCode.SByte => typeof(sbyte),
                    PrimitiveTypeCode.Char => typeof(char), PrimitiveTypeCode.Int16 => typeof(short), PrimitiveTypeCode.UInt16 => typeof(ushort),
                    PrimitiveTypeCode.Int32 => typeof(int), PrimitiveTypeCode.UInt32 => typeof(uint), PrimitiveTypeCode.Int64 => typeof(long),
                    PrimitiveTypeCode.UInt64 => typeof(ulong), PrimitiveTypeCode.Single => typeof(float), PrimitiveTypeCode.Double => typeof(double),
                    PrimitiveTypeCode.IntPtr => typeof(IntPtr), PrimitiveTypeCode.UIntPtr => typeof(UIntPtr), PrimitiveTypeCode.String => typeof(string),
                    PrimitiveTypeCode.Object => typeof(object), PrimitiveTypeCode.TypedReference => typeof(TypedReference), _ => typeof(void)
                };

                public Type GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => typeof(object);

                public Type GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
                {
                    var e = _b.Entry(reader, handle);
                    if (e != null) return e.Builder;
                    var tr = reader.GetTypeReference(handle);
                    var names = new List<string> { reader.GetString(tr.Name) };
                    var scope = tr.ResolutionScope;
                    while (scope.Kind == HandleKind.TypeReference)
                    {
                        var o = reader.GetTypeReference((TypeReferenceHandle)scope);
                        names.Insert(0, reader.GetString(o.Name));
                        tr = o;
                        scope = o.ResolutionScope;
                    }
                    var ns = reader.GetString(tr.Namespace);
                    var full = (ns.Length > 0 ? ns + "." : "") + string.Join("+", names);
                    var asm = scope.Kind == HandleKind.AssemblyReference ? reader.GetAssemblyReference((AssemblyReferenceHandle)scope).GetAssemblyName().FullName : null;
                    return (asm != null ? Type.GetType(full + ", " + asm, false) : null) ?? Type.GetType(full, false) ?? typeof(object);
                }

                public Type GetTypeFromSpecification(MetadataReader reader, TypeContext genericContext, TypeSpecificationHandle handle, byte rawTypeKind) =>
                    reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);

                public Type GetSZArrayType(Type elementType) => elementType.MakeArrayType();
                public Type GetArrayType(Type elementType, ArrayShape shape) => elementType.MakeArrayType(shape.Rank);
                public Type GetByReferenceType(Type elementType) => elementType.MakeByRefType();
                public Type GetPointerType(Type elementType) => elementType.MakePointerType();
                public Type GetGenericInstantiation(Type genericType, ImmutableArray<Type> typeArguments) =>
                    genericType.IsGenericTypeDefinition || genericType is TypeBuilder ? genericType.MakeGenericType(typeArguments.ToArray()) : genericType;
                public Type GetGenericMethodParameter(TypeContext genericContext, int index) =>
                    genericContext != null && index < genericContext.MethodParams.Length ? genericContext.MethodParams[index] : typeof(object);
                public Type GetGenericTypeParameter(TypeContext genericContext, int index) =>
                    genericContext != null && index < genericContext.TypeParams.Length ? genericContext.TypeParams[index] : typeof(object);
                public Type GetFunctionPointerType(MethodSignature<Type> signature) => typeof(IntPtr);
                public Type GetModifiedType(Type modifier, Type unmodifiedType, bool isRequired) => unmodifiedType;
                public Type GetPinnedType(Type elementType) => elementType;
            }
        }
    }
}
