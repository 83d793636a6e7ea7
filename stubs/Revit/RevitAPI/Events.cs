// Stand-in for Revit's document events (Autodesk.Revit.DB.Events): what an add-in is told when a
// document closes or a transaction changed it.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public partial class DocumentChangedEventArgs : EventArgs
    {
        internal DocumentChangedEventArgs(Document document) { Document = document; }

        public Document GetDocument() => Document;
        internal Document Document { get; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The id of an add-in, from its manifest.</summary>
    public class AddInId
    {
        private readonly Guid guid;

        public AddInId(Guid val) { guid = val; }

        public Guid GetGUID() => guid;
    }
}
