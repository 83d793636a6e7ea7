using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using BelsaVia;
using Xunit;
using static FenmeRia.ConnectorUtilities;

namespace FenmeRia.Revit.Tests
{
    public class ConnectorUtilitiesTests
    {
        private const string Sprinklers = @"
symbol 8 category=Sprinklers family=""VK Sprinkler"" name=""K5.6""
symbol 7 category=PipeFitting family=""VPF Coupling"" name=""Standard"" part=Union
instance 31 symbol=8 at=0,0,0 ports=""0,0,0.1>0,0,1@0.0417""
instance 32 symbol=8 at=5,0,0 ports=""5,0,-0.1>0,0,-1@0.0417""
instance 33 symbol=8 at=9,0,0 ports=""9.1,0,0>1,0,0@0.0417""
instance 24 symbol=7 at=0,12,0 ports=""-0.05,12,0>-1,0,0@0.0833; 0.05,12,0>1,0,0@0.0833""
";

        [Fact]
        public void SystemWalkReachesEveryConnectedElementOnce()
        {
            Document doc = Documents.Open(Documents.BranchLine);

            Assert.Equal(new long[] { 10, 11, 12, 20, 21, 30 }, extractSystemElementIds(doc.Get<Pipe>(12)).Select(id => id.Value).OrderBy(v => v));
            Assert.Equal(new long[] { 10, 11, 30 }, getAllConnectedElements(doc.Get<FamilyInstance>(20)).Select(e => e.Id.Value).OrderBy(v => v));
        }

        [Fact]
        public void FreePipeEndsAreFoundNearestFirst()
        {
            Document doc = Documents.Open(Documents.BranchLine);

            Connector free = getClosestValidUnconnectedPipeConnector(doc.Get<Pipe>(12), new XYZ(20, 0, 9));
            Assert.Equal(new XYZ(20, 0, 5).ToString(), free.Origin.ToString());
            Assert.False(hasValidUnconnectedPipeConnector(doc.Get<Pipe>(11)));
            Assert.True(isConnectorSetEmpty(doc.Get<Pipe>(11), true));
            Assert.False(isConnectorSetEmpty(doc.Get<Pipe>(11)));
            Assert.Null(getUnconnectedSprinklerConnector(doc.Get<FamilyInstance>(30)));
            Assert.True(isConnectorSetEmpty(doc.Get<Element>(2)));
        }

        [Fact]
        public void SprinklerOrientationFollowsItsConnector()
        {
            Document doc = Documents.Open(Sprinklers);
            var pendent = doc.Get<FamilyInstance>(31);
            var upright = doc.Get<FamilyInstance>(32);
            var sidewall = doc.Get<FamilyInstance>(33);

            Assert.True(isPendent(pendent) && !isUpright(pendent) && !isHorizontal(pendent));
            Assert.True(isUpright(upright) && !isPendent(upright));
            Assert.True(isHorizontal(sidewall));
            Assert.Same(getSprinklerConnector(pendent), getUnconnectedSprinklerConnector(pendent));
        }

        [Fact]
        public void DistanceAlongAConnectorEndsWhereAnotherPortsAxisCrossesIt()
        {
            Document doc = Documents.Open(Documents.BranchLine + Sprinklers);

            ConnectorDistance elbow = getAnyConnectorDistance(doc.Port(21, 0));
            Assert.True(elbow.intersected);
            Assert.Equal(0.1, elbow.length, 9);
            Assert.Equal(0.1, elbow.z_diff, 9);

            ConnectorDistance coupling = getAnyConnectorDistance(doc.Port(24, 0));
            Assert.False(coupling.intersected);
            Assert.Equal(0.1, coupling.length, 9);
            Assert.Equal(-1, getAnyConnectorDistance(doc.Port(24, 0), false).length);

            Assert.Equal(0.1, getDefiniteConnectorDistance(doc.Port(21, 0), doc.Port(21, 1)), 9);
            Assert.Equal(0.1, getDefiniteConnectorDistance(doc.Port(24, 0), doc.Port(24, 1)), 9);
            Assert.Equal(new XYZ(20, 0, 10).ToString(), getElementCenterByConnector(doc.Get<FamilyInstance>(21)).ToString());
        }

        [Fact]
        public void FittingSetsClassifyTheFittingAndItsOutlets()
        {
            Document doc = Documents.Open(Documents.BranchLine + Sprinklers);

            ConnectionSet tee = getCustomConnectorSet(doc.Get<FamilyInstance>(20), doc.Port(20, 0));
            Assert.Equal(Fittings.SystemComponent.Tee, tee.type);
            Assert.Equal(2, tee.all_end_connectors.Count);
            Assert.Null(tee.getOppositeConnector());

            ConnectionSet elbow = getCustomConnectorSet(doc.Get<FamilyInstance>(21), doc.Port(21, 0));
            Assert.Equal(Fittings.SystemComponent.Elbow, elbow.type);
            Assert.Equal(1, elbow.getOppositeConnector().Id);

            Assert.Equal(Fittings.SystemComponent.Sprinkler, getCustomConnectorSet(doc.Get<FamilyInstance>(30)).type);
            Assert.Equal(Fittings.SystemComponent.Union, getCustomConnectorSet(doc.Get<FamilyInstance>(24)).type);
        }

        [Fact]
        public void ElbowWithOpposedEndsIsAReturnBend()
        {
            Document doc = Documents.Open("symbol 4 category=PipeFitting family=E name=S part=Elbow\ninstance 21 symbol=4 at=0,0,0 ports=\"0,0.1,0>0,1,0@0.08; 0,-0.1,0>0,-1,0@0.08\"");

            Assert.Equal(Fittings.SystemComponent.Elbow180, getCustomConnectorSet(doc.Get<FamilyInstance>(21)).type);
        }

        [Fact]
        public void MovingAConnectorBringsItsElementAndJoinsIt()
        {
            Document doc = Documents.Open(Documents.BranchLine + Sprinklers);
            Connector target = doc.Port(12, 1);
            Connector mover = doc.Port(31, 0);

            moveAndConnectConnector(doc, target, mover);

            Assert.True(mover.IsConnectedTo(target));
            Assert.Equal(target.Origin.ToString(), mover.Origin.ToString());
            Assert.Equal(new XYZ(20, 0, 4.9).ToString(), ((LocationPoint)doc.Get<FamilyInstance>(31).Location).Point.ToString());

            moveAndConnectConnector(doc, doc.Port(32, 0), target);
            Assert.False(doc.Port(32, 0).IsConnected);
        }
    }
}
