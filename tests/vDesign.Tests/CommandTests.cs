using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace vDesign.Tests
{
    /// <summary>The ribbon's window-less commands, each on a hand-made document.</summary>
    public class CommandTests
    {
        /// <summary>Pipe 10 (2") with an open end at 10,0,10; an elbow 21 apart from it, its ports open.</summary>
        private const string PipeAndElbow = @"
view 1 name=""Level 1"" active
systemtype 2 name=""Fire Protection Other""
pipetype 3 name=""Standard""
symbol 4 category=PipeFitting family=""VPF Elbow"" name=""Standard"" part=Elbow
pipe 10 type=3 system=2 from=0,0,10 to=10,0,10 diameter=0.1667
instance 21 symbol=4 at=15,3,10 ports=""15,3,10>0,1,0@0.0833; 15,3,10>1,0,0@0.0833""
";

        [Fact]
        public void CoverageIsShownAndHiddenOnEverySprinklerThatHasIt()
        {
            UIApplication app = Documents.Open(@"
symbol 6 category=Sprinklers family=""VK Pendent"" name=""K5.6""
instance 30 symbol=6 at=0,0,9 ports=""0,0,9>0,0,1@0.0417""
instance 31 symbol=6 at=5,0,9 ports=""5,0,9>0,0,1@0.0417""
param 30 ShowCoverage=0
");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.showCoverage(), app, out _));
            Assert.Equal(1, app.Get<Element>(30).LookupParameter("ShowCoverage").AsInteger());
            Assert.Null(app.Get<Element>(31).LookupParameter("ShowCoverage"));

            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.hideCoverage(), app, out _));
            Assert.Equal(0, app.Get<Element>(30).LookupParameter("ShowCoverage").AsInteger());
        }

        [Fact]
        public void HangersTakeTheOuterDiameterOfTheirPipe()
        {
            UIApplication app = Documents.Open(@"
pipetype 3 name=""Standard""
symbol 7 category=PipeAccessory family=""VK Hgr Clevis"" name=""Standard""
symbol 8 category=PipeAccessory family=""Other Hanger"" name=""Standard""
pipe 10 type=3 from=0,0,10 to=20,0,10 diameter=0.1667
instance 40 symbol=7 at=5,0,10 points=13
refpoint 13 at=5,0,10 host=10
instance 41 symbol=8 at=8,0,10 points=14
refpoint 14 at=8,0,10 host=10
param 40 ND=0.1
param 41 ND=0.1
");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.cmdResizeHanger(), app, out _));
            Assert.Equal(0.1667, app.Get<Element>(40).LookupParameter("ND").AsDouble(), 4);
            Assert.Equal(0.1, app.Get<Element>(41).LookupParameter("ND").AsDouble(), 4);
        }

        [Fact]
        public void FittingIsTurnedAndMovedOntoTheOpenPipeEnd()
        {
            UIApplication app = Documents.Open(PipeAndElbow + "pick 10 at=9.9,0,10\npick 21 at=15,3,10");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.cmdFittingToPipe(), app, out string message));
            Connector end = app.Get<Pipe>(10).ConnectorManager.Connectors.Cast<Connector>().Single(c => c.Origin.X > 9);
            Assert.True(end.IsConnected, message);
            Connector port = end.AllRefs.Cast<Connector>().Single();
            Assert.Equal(21, port.Owner.Id.Value);
            Assert.True(port.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(-1, 0, 0), 1e-6));
            Assert.True(port.Origin.IsAlmostEqualTo(end.Origin, 1e-6));
        }

        [Fact]
        public void PipeIsMovedOntoTheFittingsOpenConnector()
        {
            UIApplication app = Documents.Open(PipeAndElbow + "pick 21 at=15,3,10\npick 10 at=9.9,0,10");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.cmdPipeToFitting(), app, out string message));
            Connector port = app.Get<FamilyInstance>(21).MEPModel.ConnectorManager.Connectors.Cast<Connector>().First(c => c.IsConnected);
            Connector end = port.AllRefs.Cast<Connector>().Single();
            Assert.Equal(10, end.Owner.Id.Value);
            Assert.True(end.Origin.IsAlmostEqualTo(port.Origin, 1e-6));
            Assert.True(end.CoordinateSystem.BasisZ.IsAlmostEqualTo(port.CoordinateSystem.BasisZ.Negate(), 1e-6));
            Assert.Equal(0.1667, app.Get<Pipe>(10).Diameter, 4);
        }

        [Fact]
        public void FittingToPipeRefusesAConnectedPipeEndAndStopsWhenNothingIsPicked()
        {
            UIApplication app = Documents.Open(PipeAndElbow + @"
instance 22 symbol=4 at=10,0,10 ports=""10,0,10>-1,0,0@0.0833; 10,0,10>0,1,0@0.0833""
connect 10:1 22:0
pick 10 at=9.9,0,10");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.cmdFittingToPipe(), app, out string message));
            Assert.Equal("That side of the pipe is already connected.", message);

            Assert.Equal(Result.Failed, Documents.Run(new UtilitiesLibrary.cmdFittingToPipe(), app, out message));
            Assert.Contains("cancelled", message);
            Assert.Empty(app.Doc().CommittedTransactions);
        }
    }
}
