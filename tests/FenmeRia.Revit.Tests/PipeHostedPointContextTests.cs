using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class PipeHostedPointContextTests
    {
        /// <summary>A hanger whose adaptive point sits on pipe 10's centerline, 7 ft along it.</summary>
        private const string Hanger = @"
view 1 name=""Level 1"" active
pipetype 3 name=Standard
symbol 4 category=GenericModel family=""VK Hgr Clevis"" name=Standard
pipe 10 type=3 from=0,0,10 to=10,0,10 diameter=0.1667
instance 40 symbol=4 at=7,0,10 points=41
refpoint 41 at=7,0,10 host=10
";

        [Fact]
        public void HangerFollowsTheCutToThePipePieceUnderIt()
        {
            Document doc = Documents.Open(Hanger);
            Pipe pipe = doc.Get<Pipe>(10);

            var context = PipeHostedPointContext.CaptureAndDetach(doc, new[] { pipe });
            ElementId first = PlumbingUtils.BreakCurve(doc, pipe.Id, new XYZ(8, 0, 10));
            context.RegisterSplit(pipe.Id, first);
            context.Restore();

            var point = doc.Get<ReferencePoint>(41);
            Assert.Equal(first, ((PointOnEdge)point.GetPointElementReference()).GetEdgeReference().ElementId);
            Assert.Equal(new XYZ(7, 0, 10).ToString(), point.Position.ToString());
            Assert.Contains(new ElementId(41), GetElementId.getDependentElements(doc.GetElement(first)));
        }

        [Fact]
        public void CutIsRefusedWhenTheHangerWouldHangInAGap()
        {
            Document doc = Documents.Open(Hanger);
            Pipe pipe = doc.Get<Pipe>(10);

            var context = PipeHostedPointContext.CaptureAndDetach(doc, new[] { pipe });
            ElementId first = PlumbingUtils.BreakCurve(doc, pipe.Id, new XYZ(5, 0, 10));
            ((LocationCurve)pipe.Location).Curve = Line.CreateBound(new XYZ(7.5, 0, 10), new XYZ(10, 0, 10));
            context.RegisterSplit(pipe.Id, first);

            var error = Assert.Throws<InvalidOperationException>(() => context.Restore());
            Assert.Contains("coupling gap", error.Message);
            Assert.Throws<InvalidOperationException>(() => context.RegisterSplit(new ElementId(99), first));
        }
    }
}
