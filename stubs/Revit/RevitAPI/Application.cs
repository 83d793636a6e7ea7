// Stand-in for Revit's application object. It opens a document from a file in the stand-in's own
// plain text format (see DocumentFile), since no Revit project file can be read here.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Application() { }

        public Creation.Application Create { get; } = new Creation.Application();

        public Document OpenDocumentFile(string modelPathName)
        {
            Document document = DocumentFile.Read(this, modelPathName);
            ActiveDocument ??= document;
            return document;
        }

        /// <summary>The document opened first, which the UI shows.</summary>
        internal Document ActiveDocument { get; private set; }

        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string VersionNumber => "20" + typeof(Application).Assembly.GetName().Version.Major;
        public string VersionBuild => VersionNumber + ".0.0";
        public LanguageType Language => LanguageType.English_USA;
    }

    public enum LanguageType { Unknown = -1, English_USA = 0, German = 1, Spanish = 2, French = 3, Italian = 4, Dutch = 5, English_GB = 15 }

    /// <summary>The application as an add-in sees it while it starts: its version, language and document events.</summary>
    public partial class ControlledApplication
    {
        internal ControlledApplication() { }

        public string VersionNumber => new Application().VersionNumber;
        public LanguageType Language => LanguageType.English_USA;

        public event System.EventHandler<DB.Events.DocumentClosingEventArgs> DocumentClosing;
        public event System.EventHandler<DB.Events.DocumentChangedEventArgs> DocumentChanged;
    }
}
