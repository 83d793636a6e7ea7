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
        private readonly ICollection<ElementId> added;

        internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added = null)
        {
            Document = document;
            this.added = added ?? new List<ElementId>();
        }

        public Document GetDocument() => Document;
        internal Document Document { get; }

        public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>(added);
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
