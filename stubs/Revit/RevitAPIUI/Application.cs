// Stand-in for Revit's add-in entry points and UI application: the interfaces an add-in
// implements, the data a command gets, and the active document with its open views.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        internal UIApplication(ApplicationServices.Application application, Document document)
        {
            Application = application;
            ActiveUIDocument = document == null ? null : new UIDocument(document);
        }

        /// <summary>The UI of the application, on the document it opened first.</summary>
        public UIApplication(ApplicationServices.Application application) : this(application, application.ActiveDocument) { }

        public UIDocument ActiveUIDocument { get; }
        public ApplicationServices.Application Application { get; }
        public AddInId ActiveAddInId { get; } = new AddInId(new System.Guid("6c1a6e4e-3f1d-4c8e-9a55-0d2b1f6a9c01"));

        /// <summary>The started add-in's host side, whose panes this application shows.</summary>
        internal UIControlledApplication Host { get; set; }

        public event System.EventHandler<Events.ViewActivatingEventArgs> ViewActivating;

        public DockablePane GetDockablePane(DockablePaneId id) =>
            Host != null && Host.Panes.TryGetValue(id, out DockablePane pane) ? pane : throw new Exceptions.InvalidOperationException("No dockable pane is registered with this id.");

        /// <summary>The user switches to another view: ViewActivating, then the host's ViewActivated.</summary>
        internal void ActivateView(View view)
        {
            View previous = view.Document.ActiveView;
            ViewActivating?.Invoke(this, new Events.ViewActivatingEventArgs(previous, view));
            view.Document.ActiveView = view;
            Host?.ActivateView(this, previous, view);
        }
    }

    public partial class UIDocument
    {
        private readonly List<UIView> views;

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
            views = new FilteredElementCollector(document).OfClass(typeof(View)).Select(v => new UIView((View)v)).ToList();
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView => Document.ActiveView;

        /// <summary>The type the user was handed to place, last.</summary>
        internal ElementType PlacementRequest { get; private set; }

        /// <summary>Hands the type to the user to place, after the command; the stand-in notes it.</summary>
        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            PlacementRequest = elementType;
            System.Console.WriteLine("[place] " + elementType.Name + " (" + elementType.Id + ") is handed to the user to place");
        }

        public IList<UIView> GetOpenUIViews() => views.ToList();
    }

    /// <summary>A view window; it is zoomed to show everything in the document until told otherwise.</summary>
    public class UIView
    {
        private XYZ min, max;

        internal UIView(View view)
        {
            ViewId = view.Id;
            var boxes = new FilteredElementCollector(view.Document).Select(e => e.get_BoundingBox(view)).Where(b => b != null).ToList();
            min = boxes.Count == 0 ? XYZ.Zero : new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
            max = boxes.Count == 0 ? XYZ.Zero : new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
        }

        public ElementId ViewId { get; }

        public IList<XYZ> GetZoomCorners() => new List<XYZ> { min, max };

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            min = viewCorner1;
            max = viewCorner2;
        }
    }
}
