using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using configNameSpace;

// WPF sets the process DPI-aware through Windows as it loads, unless the program says not to.
[assembly: System.Windows.Media.DisableDpiAwareness]

namespace vDesign.Tests
{
    /// <summary>Stand-in documents for the tests, and the command data Revit would hand a command.</summary>
    internal static class Documents
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vDesign.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        [ModuleInitializer]
        internal static void Init()
        {
            // The test host is the entry assembly; this one, which says so, takes its place (the
            // runtime here is newer than the target and has the call).
            typeof(Assembly).GetMethod("SetEntryAssembly")?.Invoke(null, new object[] { typeof(Documents).Assembly });
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            configRevit.zenvizoProgramDataRevit = Folder;
        }

        /// <summary>A fresh application with the document open, as its active one.</summary>
        public static UIApplication Open(string text)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            var app = new Application();
            app.OpenDocumentFile(path);
            return new UIApplication(app);
        }

        public static Result Run(IExternalCommand command, UIApplication app, out string message)
        {
            message = "";
            return command.Execute(new ExternalCommandData(app), ref message, new ElementSet());
        }

        public static Document Doc(this UIApplication app) => app.ActiveUIDocument.Document;

        public static T Get<T>(this UIApplication app, long id) where T : Element => (T)app.Doc().GetElement(new ElementId(id));
    }
}
