using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class PickZoomRibbonTests
    {
        [Fact]
        public void PipePointPickTakesThePipeAndWhereItWasClicked()
        {
            // The user first clicks the sprinkler, which the pipe filter refuses, then pipe 11.
            var uidoc = new UIDocument(Documents.Open(Documents.BranchLine + "pick 30\npick 11 at=12,0,10\npick 10"));

            PickUtils.PointPickElement pick = PickUtils.PickPipePoint(uidoc);
            Assert.Equal(11, pick.element.Id.Value);
            Assert.Equal(new XYZ(12, 0, 10).ToString(), pick.pick_point.ToString());

            // Only the same pipe may be picked again, so pipe 10 is refused and the pick is cancelled.
            Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => PickUtils.PickPipePoint(uidoc, pick.element));
        }

        [Fact]
        public void SelectionFiltersTakeOnlyTheirElements()
        {
            Document doc = Documents.Open(Documents.BranchLine + "symbol 8 category=Sprinklers family=S name=S\ninstance 31 symbol=8 at=0,0,0 ports=\"0,0,0>0,0,1@0.04\"");

            Assert.True(new PickUtils.UnconnectedSprinklerFilter().AllowElement(doc.Get<Element>(31)));
            Assert.False(new PickUtils.UnconnectedSprinklerFilter().AllowElement(doc.Get<Element>(30)));
            Assert.True(new PickUtils.ConnectedSprinklerFilter().AllowElement(doc.Get<Element>(30)));
            Assert.True(new PickUtils.FittingAndEquipmentPickFilter().AllowElement(doc.Get<Element>(21)));
            Assert.False(new PickUtils.FittingAndEquipmentPickFilter().AllowElement(doc.Get<Element>(10)));
            Assert.True(new PickUtils.ReachablePipePickFilter(new List<ElementId>()).AllowElement(doc.Get<Element>(12)));
            Assert.False(new PickUtils.ReachablePipePickFilter(new List<ElementId> { new ElementId(10) }).AllowElement(doc.Get<Element>(12)));
            Assert.False(new PickUtils.AnyValidElement(new List<long>()).AllowElement(doc.Get<Element>(12)));
        }

        [Fact]
        public void HighlightZoomsToTheElementInRedAndRestoresTheView()
        {
            Document doc = Documents.Open(Documents.BranchLine);
            var uidoc = new UIDocument(doc);
            IList<XYZ> corners = uidoc.GetOpenUIViews()[0].GetZoomCorners();

            Zoom.ZoomInfo info = Zoom.highlightElement(doc, uidoc, 11);

            Assert.Equal(new[] { new XYZ(7.1, -3, 7), new XYZ(22.9, 3, 13) }.Select(p => p.ToString()), uidoc.GetOpenUIViews()[0].GetZoomCorners().Select(p => p.ToString()));
            Assert.Equal(new[] { new ElementId(11) }, uidoc.Selection.GetElementIds());
            Assert.NotEqual("", doc.ActiveView.GetElementOverrides(new ElementId(11)).ToString());

            Assert.Null(Zoom.highlightElement(doc, uidoc, 11, info));
            Assert.Equal("", doc.ActiveView.GetElementOverrides(new ElementId(11)).ToString());
            Assert.Equal(corners.Select(p => p.ToString()), uidoc.GetOpenUIViews()[0].GetZoomCorners().Select(p => p.ToString()));
            Assert.Null(Zoom.highlightElement(doc, uidoc, 999));
        }

        [Fact]
        public void RibbonTabIsHiddenWhileAFamilyIsEdited()
        {
            ComponentManager.Ribbon.Tabs.Add(new RibbonTab { Id = "FenmeRia.Tests" });
            RibbonTab tab = ComponentManager.Ribbon.FindTab("FenmeRia.Tests");

            Assert.False(Ribbon.configureRibbon(Documents.Open("document family=true"), null, "FenmeRia.Tests", null));
            Assert.False(tab.IsVisible);
            Assert.True(Ribbon.configureRibbon(Documents.Open("view 1 name=L1"), null, "FenmeRia.Tests", null));
            Assert.True(tab.IsVisible);
            Assert.False(Ribbon.configureRibbon(null, null, "FenmeRia.Tests", null));

            Ribbon.activateRibbon("FenmeRia.Tests");
            Assert.True(tab.IsActive);
        }
    }
}
