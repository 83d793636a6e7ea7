// Stand-in for Revit's application-level events and their arguments: the controlled application
// (the application an add-in sees at start-up, with its document events) and the document events
// that the project's code hooks. The runner raises DocumentOpened when it opens a document.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown = -1, English_USA = 0, German = 1, Spanish = 2, French = 3, Italian = 4 }

    public partial class ControlledApplication
    {
        internal ControlledApplication() { }

        public string VersionNumber => "2026";
        public string VersionName => "Autodesk Revit 2026";
        public LanguageType Language => LanguageType.English_USA;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        internal void RaiseDocumentOpened(Document document) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
    }

    public partial class Application
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class DocumentSavingAsEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavingAsEventArgs(Document document, string pathName) { Document = document; PathName = pathName; }

        public Document Document { get; }
        public string PathName { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        internal DocumentChangedEventArgs(Document document) { Document = document; }

        public Document GetDocument() => document;
        private Document document => Document;
        internal Document Document { get; }
    }
}
