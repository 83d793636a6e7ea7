// The Revit stand-in's runner. It plays Revit's part and no more: it starts an add-in
// (IExternalApplication.OnStartup) and prints the result and the ribbon it registered, or runs a
// command (IExternalCommand.Execute) on a document read from the stand-in's plain format and prints
// the result and the lines of the document that the command changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// WPF, which add-ins name, would otherwise set the process DPI-aware through Windows as it loads.
[assembly: System.Windows.Media.DisableDpiAwareness]

namespace RevitRunner
{
    internal static class Program
    {
        private const string Usage =
@"usage:
  RevitRunner start <add-in.dll> <application class>
      loads the add-in, calls OnStartup and prints the result and the ribbon it registered
  RevitRunner run <add-in.dll> <command class | ribbon button> <document file> [<application class>]
      starts the application first when one is named (a ribbon button is found on its ribbon),
      runs the command on the document and prints the result and what the command changed
The document file is the stand-in's plain format (stubs/Revit/RevitAPI/DocumentFile.cs).";

        private static int Main(string[] args)
        {
            // The Windows Desktop assemblies carry Windows machine code beside their IL; the runtime
            // must run their IL, so the runner starts itself again with that code switched off.
            if (Environment.GetEnvironmentVariable("DOTNET_ReadyToRun") != "0")
            {
                var start = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
                if (!Path.GetFileNameWithoutExtension(Environment.ProcessPath).Equals("RevitRunner", StringComparison.OrdinalIgnoreCase))
                    start.ArgumentList.Add(typeof(Program).Assembly.Location);
                foreach (string arg in args) start.ArgumentList.Add(arg);
                start.Environment["DOTNET_ReadyToRun"] = "0";
                using var child = System.Diagnostics.Process.Start(start);
                child.WaitForExit();
                return child.ExitCode;
            }
            try
            {
                if (args.Length == 3 && args[0] == "start") return Start(args[1], args[2], out _);
                if ((args.Length == 4 || args.Length == 5) && args[0] == "run") return Run(args[1], args[2], args[3], args.Length == 5 ? args[4] : null);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is FormatException || e is InvalidCastException)
            {
                Console.WriteLine(e.Message);
                return 2;
            }
            Console.WriteLine(Usage);
            return args.Length == 0 ? 0 : 2;
        }

        private static object Create(string assemblyPath, string className)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            Type type = assembly.GetType(className) ?? throw new ArgumentException("No class " + className + " in " + assemblyPath);
            return Activator.CreateInstance(type);
        }

        private static int Start(string assemblyPath, string className, out UIControlledApplication ui)
        {
            ui = new UIControlledApplication();
            var application = (IExternalApplication)Create(assemblyPath, className);
            Result result;
            try
            {
                result = application.OnStartup(ui);
            }
            catch (Exception thrown)
            {
                // Revit reports an add-in whose start throws, and leaves it unloaded.
                Exception e = thrown;
                for (; e.InnerException != null && (e is TypeInitializationException || e is TargetInvocationException); e = e.InnerException) { }
                Console.WriteLine("OnStartup threw " + e.GetType().FullName + ": " + e.Message.Split('\n')[0].Trim());
                // A library the add-in calls may have thrown (a type of WPF that can't start here): then the add-in's call is named.
                List<string> frames = AddInFrames(e).Take(3).ToList();
                if (frames.Count == 0) frames = AddInFrames(thrown).Take(3).ToList();
                Console.WriteLine("  in " + string.Join(" <- ", frames));
                result = Result.Failed;
            }
            Console.WriteLine("OnStartup: " + result);
            foreach (var tab in ui.Tabs)
            {
                Console.WriteLine("tab " + tab.Key);
                foreach (Autodesk.Revit.UI.RibbonPanel panel in tab.Value)
                {
                    Console.WriteLine("  panel " + panel.Name);
                    foreach (RibbonItem item in panel.GetItems()) Print(item, "    ");
                }
            }
            return result == Result.Succeeded ? 0 : 1;
        }

        /// <summary>Where in the add-in's own code (not .NET's or Windows') the exception came from, innermost first.</summary>
        private static IEnumerable<string> AddInFrames(Exception e) =>
            new System.Diagnostics.StackTrace(e).GetFrames().Select(f => f.GetMethod()).Where(m => m?.DeclaringType != null)
                .Where(m => !m.DeclaringType.Assembly.GetName().Name.StartsWith("System") && !m.DeclaringType.Assembly.GetName().Name.StartsWith("Microsoft"))
                .Where(m => !m.DeclaringType.Assembly.GetName().Name.StartsWith("Presentation") && m.DeclaringType.Assembly.GetName().Name != "WindowsBase")
                .Select(m => m.DeclaringType.FullName + "." + m.Name);

        private static void Print(RibbonItem item, string indent)
        {
            string command = item is PushButton b ? " -> " + b.ClassName + " (" + Path.GetFileName(b.AssemblyName) + ")" : "";
            Console.WriteLine(indent + item.GetType().Name + " " + item.Name + " \"" + item.ItemText + "\"" + command);
            IEnumerable<RibbonItem> children = item is PulldownButton p ? p.GetItems() : item is RadioButtonGroup g ? g.GetItems() : Enumerable.Empty<RibbonItem>();
            foreach (RibbonItem child in children) Print(child, indent + "  ");
        }

        private static int Run(string assemblyPath, string command, string documentPath, string applicationClass)
        {
            UIControlledApplication ui = null;
            if (applicationClass != null && Start(assemblyPath, applicationClass, out ui) != 0) return 1;
            PushButton button = ui?.Tabs.Values.SelectMany(panels => panels).SelectMany(p => p.GetItems())
                .SelectMany(i => i is PulldownButton p ? p.GetItems().Prepend(i as PushButton) : new[] { i as PushButton })
                .FirstOrDefault(b => b != null && (b.Name == command || b.ItemText == command));
            var externalCommand = (IExternalCommand)(button != null ? Create(button.AssemblyName, button.ClassName) : Create(assemblyPath, command));

            var app = new Autodesk.Revit.ApplicationServices.Application();
            Document doc = app.OpenDocumentFile(documentPath);
            var uiApp = new UIApplication(app, doc);
            List<string> before = DocumentFile.Write(doc);
            string message = "";
            Result result;
            try
            {
                result = externalCommand.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            }
            catch (Exception e)
            {
                Console.WriteLine("Execute threw " + e.GetType().FullName + ": " + e.Message);
                result = Result.Failed;
            }
            Console.WriteLine("Execute: " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
            try
            {
                // Revit goes idle: the external events the command raised run their handlers.
                int handled = ExternalEvent.RunPending(uiApp);
                if (handled > 0) Console.WriteLine("external events run: " + handled);
            }
            catch (Exception e)
            {
                Console.WriteLine("An external event threw " + e.GetType().FullName + ": " + e.Message.Split('\n')[0].Trim());
            }
            foreach (string name in doc.CommittedTransactions) Console.WriteLine("transaction \"" + name + "\" committed");
            List<string> after = DocumentFile.Write(doc);
            foreach (string line in Except(before, after)) Console.WriteLine("- " + line);
            foreach (string line in Except(after, before)) Console.WriteLine("+ " + line);
            ICollection<ElementId> selected = uiApp.ActiveUIDocument.Selection.GetElementIds();
            if (selected.Count > 0) Console.WriteLine("selected " + string.Join(",", selected));
            return result == Result.Succeeded ? 0 : 1;
        }

        /// <summary>The lines of a not in b, counting repeats.</summary>
        private static List<string> Except(List<string> a, List<string> b)
        {
            var left = b.GroupBy(l => l).ToDictionary(g => g.Key, g => g.Count());
            var result = new List<string>();
            foreach (string line in a)
            {
                if (left.TryGetValue(line, out int n) && n > 0) left[line] = n - 1;
                else result.Add(line);
            }
            return result;
        }
    }
}
