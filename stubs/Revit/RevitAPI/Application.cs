// Stand-in for Revit's application object. It opens a document from a file in the stand-in's own
// plain text format (see DocumentFile), since no Revit project file can be read here.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Application() { }

        public Creation.Application Create { get; } = new Creation.Application();

        public Document OpenDocumentFile(string modelPathName) => DocumentFile.Read(this, modelPathName);
    }
}
