// The AutoCAD host stand-in's runner: plays AutoCAD's part for one add-in and no more. It opens a
// drawing (the stand-in's plain text format) or an empty one, loads the add-in, registers its
// commands as AutoCAD does (the types named by CommandClass attributes, or every type when there
// are none), calls IExtensionApplication.Initialize, lists what was registered (commands, ribbon
// tabs, palettes, overrules), then runs one command with the given answers to its prompts and
// prints what the command added, changed or erased in the drawing. Message boxes are printed and
// answered from the same answers (MessageBoxes.cs).
//
//   mono AcadRunner.exe <add-in.dll> [--drawing <file>] [--run <COMMAND>] [--answer <text>]...
//                       [--answers <file, one answer a line>] [--pick #handle,#handle] [--save <file>]
//                       [--profile <folder>]
// --profile makes <folder> the user's application-data folder, where add-ins keep their settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadRunner
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The WPF stand-in is made before anything loads a WPF assembly.
            if (args.Length > 0 && !args[0].StartsWith("-", StringComparison.Ordinal))
            {
                var addIn = Path.GetFullPath(args[0]);
                var here = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                WpfStandIn.Install(Directory.GetFiles(Path.GetDirectoryName(addIn), "*.dll").Append(addIn)
                    .Concat(Directory.GetFiles(here, "*.dll")).Append(typeof(Program).Assembly.Location));
            }
            return Run(args);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 0 || args[0].StartsWith("-", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("usage: AcadRunner <add-in.dll> [--drawing <file>] [--run <COMMAND>] [--answer <text>]... [--answers <file>] [--pick #h,#h] [--save <file>] [--profile <folder>]");
                return 2;
            }
            var addIn = Path.GetFullPath(args[0]);
            string drawing = null, run = null, save = null, pick = null;
            var answers = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i])
                {
                    case "--drawing": drawing = Next(); break;
                    case "--run": run = Next(); break;
                    case "--answer": answers.Add(Next()); break;
                    case "--answers": answers.AddRange(File.ReadAllLines(Next(), Encoding.UTF8)); break;
                    case "--pick": pick = Next(); break;
                    case "--save": save = Next(); break;
                    case "--profile":
                        // Where Environment.SpecialFolder.ApplicationData points (Unix: XDG_CONFIG_HOME; Windows: APPDATA).
                        var profile = Path.GetFullPath(Next());
                        Directory.CreateDirectory(profile);
                        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile);
                        Environment.SetEnvironmentVariable("APPDATA", profile);
                        break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            MessageBoxes.Install();
            // AutoCAD starts with a drawing open; the add-in is loaded into it.
            var doc = drawing != null ? CoreApp.DocumentManager.Open(drawing) : CoreApp.DocumentManager.Add("");
            Console.WriteLine($"AutoCAD stand-in R{CoreApp.Version}: drawing {doc.Name}, {Entities(doc.Database).Count} entities");
            Section("entities");
            foreach (var e in Entities(doc.Database)) Console.WriteLine($"  {e.Handle,-5} {DrawingText.Describe(e)}");

            var host = new Host(addIn);
            if (!host.Load()) return 1;
            host.Initialize();
            host.Report();
            Idle();

            var code = 0;
            if (run != null)
            {
                if (pick != null) doc.Editor.SetImpliedSelection(pick.Split(',').Select(h => Id(doc.Database, h)).ToArray());
                var before = Snapshot(doc.Database);
                foreach (var a in answers) doc.Editor.Answers.Enqueue(a);
                Section("command " + run);
                code = RunCommand(doc, run) ? 0 : 3;
                // Strings the command sent to the command line run next, as AutoCAD would run them.
                while (CoreApp.DocumentManager.TryDequeue(out var target, out var text))
                {
                    var words = text.Replace("\u0003", "").Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    foreach (var w in words.Skip(1).Reverse()) Prepend(target.Editor.Answers, w);
                    RunCommand(target, words[0]);
                }
                Idle();
                if (doc.Editor.Answers.Count > 0) Console.WriteLine($"\n[runner] {doc.Editor.Answers.Count} answer(s) were not asked for");
                Changes(before, Snapshot(doc.Database));
            }
            if (save != null)
            {
                doc.Database.SaveAs(save, DwgVersion.Current);
                Console.WriteLine("[runner] drawing saved to " + save);
            }
            host.Terminate();
            return code;
        }

        private static void Section(string title) => Console.WriteLine("\n== " + title);

        private static void Prepend(Queue<string> q, string value)
        {
            var rest = q.ToList();
            q.Clear();
            q.Enqueue(value);
            foreach (var r in rest) q.Enqueue(r);
        }

        private static ObjectId Id(Database db, string h) =>
            db.TryGetObjectId(new Handle(long.Parse(h.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture)), out var id) ? id : ObjectId.Null;

        /// <summary>Runs one command as the host does (the lock the add-in may veto comes first) and says how it ended.</summary>
        private static bool RunCommand(Document doc, string name)
        {
            Console.WriteLine($"Command: {name}");
            var outcome = CommandTable.Run(doc, name, out var failure);
            Console.WriteLine();
            switch (outcome)
            {
                case CommandOutcome.Ran: Console.WriteLine($"[runner] {name} ran"); return true;
                case CommandOutcome.Refused: Console.WriteLine($"[runner] {name} was refused: the add-in vetoed the document lock"); return false;
                case CommandOutcome.Cancelled: Console.WriteLine($"[runner] {name} was cancelled"); return false;
                case CommandOutcome.Failed: Console.WriteLine($"[runner] {name} failed: {failure?.GetType().Name}: {failure?.Message}"); return false;
                default: Console.WriteLine($"[runner] {name} is not a registered command"); return false;
            }
        }

        /// <summary>The host going idle: queued dispatcher work runs, then the Idle handlers, a few rounds while there is work.</summary>
        private static void Idle()
        {
            for (int round = 0; round < 5; round++)
            {
                try { Pump(); }
                catch (System.Exception ex) { Console.WriteLine("[runner] dispatcher: " + ex.Message); }
                var had = CoreApp.IdleHandlerCount;
                try { CoreApp.RaiseIdle(); }
                catch (System.Exception ex) { Console.WriteLine("[runner] an Idle handler failed: " + ex.GetType().Name + ": " + ex.Message); }
                if (had == 0) Thread.Sleep(200);
            }
        }

        /// <summary>Runs what was posted to this thread's dispatcher (the WPF stand-in's, or real WPF's).</summary>
        private static void Pump()
        {
            WpfStandIn.RunPosted();
            if (WpfStandIn.Made.Count == 0) PumpDispatcher();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PumpDispatcher()
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Windows.Threading.DispatcherOperationCallback(f => { ((System.Windows.Threading.DispatcherFrame)f).Continue = false; return null; }), frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        private static List<Entity> Entities(Database db) =>
            db.AllObjects.OfType<Entity>().Where(e => !e.IsErased && db.Find(e.OwnerId.HandleValue) is BlockTableRecord).ToList();

        /// <summary>Every entity, layer, block and dictionary record of the drawing, as one line each, by handle.</summary>
        private static Dictionary<long, string> Snapshot(Database db)
        {
            var map = new Dictionary<long, string>();
            foreach (var o in db.AllObjects.Where(o => !o.IsErased))
            {
                string line = o switch
                {
                    Entity e when db.Find(e.OwnerId.HandleValue) is BlockTableRecord b => (b.IsLayout ? "" : "[block " + b.Name + "] ") + DrawingText.Describe(e),
                    LayerTableRecord l => "LAYER " + l.Name + " color=" + l.Color.ColorIndex + (l.IsOff ? " off" : "") + (l.IsFrozen ? " frozen" : "") + (l.IsLocked ? " locked" : ""),
                    BlockTableRecord b when !b.IsLayout => "BLOCK " + b.Name,
                    TextStyleTableRecord s => "STYLE " + s.Name + " " + s.FileName,
                    Xrecord x when db.Find(x.OwnerId.HandleValue) is DBDictionary d => "XRECORD " + DictionaryPath(db, d) + "/" + d.KeyOf(x.ObjectId) + " " + Short(x.Data),
                    _ => null
                };
                if (line != null) map[o.HandleValue] = line;
            }
            return map;
        }

        private static string DictionaryPath(Database db, DBDictionary d)
        {
            var parts = new List<string>();
            for (var cur = d; cur != null && db.Find(cur.OwnerId.HandleValue) is DBDictionary owner; cur = owner)
                parts.Insert(0, owner.KeyOf(cur.ObjectId));
            return string.Join("/", parts);
        }

        private static string Short(ResultBuffer rb)
        {
            var s = rb == null ? "" : string.Join(" ", rb.AsArray().Select(v => Convert.ToString(v.Value, CultureInfo.InvariantCulture)));
            return s.Length > 160 ? s.Substring(0, 160) + "…" : s;
        }

        private static void Changes(Dictionary<long, string> before, Dictionary<long, string> after)
        {
            Section("drawing changes");
            var n = 0;
            foreach (var p in after.OrderBy(p => p.Key))
            {
                if (!before.TryGetValue(p.Key, out var old)) { Console.WriteLine($"  + {p.Key,-5:X} {p.Value}"); n++; }
                else if (old != p.Value) { Console.WriteLine($"  ~ {p.Key,-5:X} {p.Value}"); n++; }
            }
            foreach (var p in before.Where(p => !after.ContainsKey(p.Key)).OrderBy(p => p.Key)) { Console.WriteLine($"  - {p.Key,-5:X} {p.Value}"); n++; }
            if (n == 0) Console.WriteLine("  (none)");
        }

        /// <summary>The host's side of one add-in: its assembly, commands and extension application.</summary>
        private sealed class Host
        {
            private readonly string _path;
            private Assembly _assembly;
            private readonly List<IExtensionApplication> _apps = new List<IExtensionApplication>();
            private int _classes;

            public Host(string path) { _path = path; }

            public bool Load()
            {
                try
                {
                    _assembly = Assembly.LoadFrom(_path);
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine($"[runner] cannot load {_path}: {ex.Message}");
                    return false;
                }
                Section("load " + _assembly.GetName().Name);
                var named = _assembly.GetCustomAttributes(typeof(CommandClassAttribute), false).Cast<CommandClassAttribute>().Select(a => a.Type).ToList();
                // With CommandClass attributes only those types are searched, as AutoCAD does.
                var types = named.Count > 0 ? named : Types(_assembly);
                Console.WriteLine(named.Count > 0 ? $"{named.Count} CommandClass attribute(s): only those types are searched" : "no CommandClass attribute: every type is searched");
                foreach (var t in types)
                {
                    var found = false;
                    foreach (var m in Methods(t))
                    {
                        object[] attrs;
                        try { attrs = m.GetCustomAttributes(typeof(CommandMethodAttribute), false); }
                        catch (System.Exception ex) { Console.WriteLine($"[runner] {t.FullName}.{m.Name}: {ex.Message}"); continue; }
                        foreach (CommandMethodAttribute a in attrs)
                        {
                            try { CommandTable.Add(new CommandEntry(a.GlobalName, m, a.Flags)); found = true; }
                            catch (Autodesk.AutoCAD.Runtime.Exception ex) { Console.WriteLine($"[runner] {t.FullName}.{m.Name}: {ex.Message}"); }
                        }
                    }
                    if (found) _classes++;
                }
                return true;
            }

            private static IEnumerable<Type> Types(Assembly a)
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException ex)
                {
                    foreach (var e in ex.LoaderExceptions.Where(e => e != null).Select(e => e.Message).Distinct().Take(5)) Console.WriteLine("[runner] type not loaded: " + e);
                    return ex.Types.Where(t => t != null);
                }
            }

            private static IEnumerable<MethodInfo> Methods(Type t)
            {
                try { return t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch (System.Exception ex) { Console.WriteLine($"[runner] {t.FullName}: {ex.Message}"); return Enumerable.Empty<MethodInfo>(); }
            }

            public void Initialize()
            {
                Section("initialize");
                foreach (var t in Types(_assembly).Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    try
                    {
                        var app = (IExtensionApplication)Activator.CreateInstance(t);
                        _apps.Add(app);
                        app.Initialize();
                        Console.WriteLine($"\n[runner] {t.FullName}.Initialize returned");
                    }
                    catch (System.Exception ex)
                    {
                        var inner = ex is TargetInvocationException tie ? tie.InnerException : ex;
                        Console.WriteLine($"\n[runner] {t.FullName}.Initialize failed: {inner?.GetType().Name}: {inner?.Message}");
                    }
                }
            }

            public void Report()
            {
                var all = CommandTable.All.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
                Section($"commands: {all.Count} from {_classes} classes");
                for (int i = 0; i < all.Count; i += 4) Console.WriteLine("  " + string.Join("  ", all.Skip(i).Take(4).Select(c => c.Name.PadRight(26))));
                var tabs = ComponentManager.Ribbon.Tabs.ToList();
                Section($"ribbon tabs: {tabs.Count}");
                foreach (var tab in tabs)
                    Console.WriteLine($"  {tab.Id} \"{tab.Title}\"{(tab.IsVisible ? "" : " (hidden)")}: " + string.Join(" | ", tab.Panels.Select(p => p.Source?.Title)));
                Section($"palette sets: {PaletteSet.Made.Count}");
                foreach (var p in PaletteSet.Made) Console.WriteLine($"  {p.Name} ({p.ToolId}): " + string.Join(", ", p.Palettes.Select(x => x.Name)));
                var rules = Overrule.Registered;
                Section($"overrules: {rules.Count}");
                foreach (var (c, o) in rules) Console.WriteLine($"  {o.GetType().Name} on {c.Name}");
                Section("tray items: " + Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems.Count);
                if (WpfStandIn.Made.Count > 0) Console.WriteLine($"\n[runner] WPF stand-in made for: {string.Join(", ", WpfStandIn.Made)} (windows cannot open here)");
            }

            public void Terminate()
            {
                foreach (var app in _apps)
                {
                    try { app.Terminate(); }
                    catch (System.Exception ex) { Console.WriteLine($"[runner] Terminate failed: {ex.Message}"); }
                }
            }
        }
    }
}
