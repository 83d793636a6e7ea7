// Stand-in for Revit's site location, which a document carries, and for the application's
// document-changed event: the stand-in's site is Revit's default one, and a committed transaction
// tells which elements it added.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class SiteLocation
    {
        internal SiteLocation() { }

        public string PlaceName { get; set; } = "Boston, MA";
        public double Elevation { get; set; }
    }

    public class ProjectLocation
    {
        private readonly SiteLocation site = new SiteLocation();

        internal ProjectLocation() { }

        public SiteLocation GetSiteLocation() => site;
    }

    public partial class Document
    {
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();

        /// <summary>The ids added since the open transaction started.</summary>
        internal List<ElementId> AddedInTransaction { get; } = new List<ElementId>();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<DB.Events.DocumentChangedEventArgs> DocumentChanged;

        internal void RaiseDocumentChanged(DB.Events.DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }
}
