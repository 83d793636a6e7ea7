// Stand-in for the document events of Revit's controlled application that the project's code
// hooks besides closing and changes: a document opened, and a document being saved under a new name.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class DocumentSavingAsEventArgs : EventArgs
    {
        internal DocumentSavingAsEventArgs(Document document, string pathName)
        {
            Document = document;
            PathName = pathName;
        }

        public Document Document { get; }
        public string PathName { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public event EventHandler<DB.Events.DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DB.Events.DocumentSavingAsEventArgs> DocumentSavingAs;

        /// <summary>What Revit does once it has opened a document.</summary>
        internal void RaiseDocumentOpened(DB.Document document) => DocumentOpened?.Invoke(this, new DB.Events.DocumentOpenedEventArgs(document));
    }
}
