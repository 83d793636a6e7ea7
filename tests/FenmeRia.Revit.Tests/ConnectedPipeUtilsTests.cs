using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using BelsaVia;
using Xunit;
using static FenmeRia.ConnectedPipeUtils;

namespace FenmeRia.Revit.Tests
{
    public class ConnectedPipeUtilsTests
    {
        [Fact]
        public void PathBetweenTwoPipesRunsThroughTheFittingsAndGathersSprinklers()
        {
            Document doc = Documents.Open(Documents.BranchLine);
            var from = new PickUtils.PointPickElement { element = doc.Get<Pipe>(10), pick_point = new XYZ(1, 0, 10) };
            var to = new PickUtils.PointPickElement { element = doc.Get<Pipe>(12), pick_point = new XYZ(20, 0, 6) };

            Pathway path = getPathBetween(from, to, new HashSet<long>(), new HashSet<long>());

            Assert.Equal(new long[] { 10, 20, 11, 21, 12 }, path.Path);
            Assert.Equal(30, Assert.Single(path.ExtraConnectedElements).Id());
        }

        [Fact]
        public void PathIsNullWhenTheWayIsAvoided()
        {
            Document doc = Documents.Open(Documents.BranchLine);
            var from = new PickUtils.PointPickElement { element = doc.Get<Pipe>(10), pick_point = new XYZ(1, 0, 10) };
            var to = new PickUtils.PointPickElement { element = doc.Get<Pipe>(12), pick_point = new XYZ(20, 0, 6) };

            Assert.Null(getPathBetween(from, to, new HashSet<long> { 21 }, new HashSet<long>()));
        }

        [Fact]
        public void ConnectedPipesAreFoundAcrossFittings()
        {
            Document doc = Documents.Open(Documents.BranchLine);

            Assert.Equal(new long[] { 10, 11, 12 }, getAllConnectedPipes(doc.Get<Pipe>(12)).Select(p => p.Id.Value).OrderBy(v => v));
            Assert.Equal(new long[] { 10, 11, 12, 20, 21, 30 }, getAllConnectedElementsDict(doc.Get<Pipe>(10)).Keys.OrderBy(v => v));
        }

        [Fact]
        public void TeeFedThroughItsBranchIsAMechanicalTee()
        {
            Document doc = Documents.Open(Documents.BranchLine);
            var tee = new ConnectedElementGroup(doc.Get<FamilyInstance>(20));
            Assert.Equal(FabFittings.eFittings.RED_TEE, tee.Type);

            tee.SetDiameters(new ConnectedElementGroup(doc.Get<FamilyInstance>(30)));

            Assert.Equal(DiameterData.D3, tee.FittingInfo.Inlet);
            Assert.Equal(0.0834, tee.FittingInfo.Diameters[DiameterData.D3], 4);
            Assert.Equal(0.1666, tee.FittingInfo.Diameters[DiameterData.D1], 4);
            Assert.Equal(FabFittings.eFittings.MECH_TEE, tee.Type);
        }

        [Fact]
        public void RunInletOfATeeTakesTheFirstSlot()
        {
            Document doc = Documents.Open(Documents.BranchLine);
            var tee = new ConnectedElementGroup(doc.Get<FamilyInstance>(20));

            tee.SetDiameters(new ConnectedElementGroup(doc.Get<Pipe>(11)));

            Assert.Equal(DiameterData.D1, tee.FittingInfo.Inlet);
            Assert.Equal(DiameterData.D3, tee.FittingInfo.OrientationLocation);
        }

        [Theory]
        [InlineData("19.9,0,10>-1,0,0@0.0833; 20,0,9.9>0,0,-1@0.0833", FabFittings.eFittings.ELBOW_90)]
        [InlineData("19.9,0,10>-1,0,0@0.0833; 20,0,9.9>0,0,-1@0.0417", FabFittings.eFittings.RED_90)]
        [InlineData("19.9,0,10>-1,0,0@0.0833; 20.07,0.07,10>0.7071068,0.7071068,0@0.0833", FabFittings.eFittings.ELBOW_45)]
        [InlineData("19.9,0,10>-1,0,0@0.0833; 20.07,0.07,10>0.5,0.8660254,0@0.0833", FabFittings.eFittings.IRR_ELBOW)]
        public void ElbowsAreNamedByTheirBend(string ports, FabFittings.eFittings expected)
        {
            Document doc = Documents.Open("symbol 4 category=PipeFitting family=E name=S part=Elbow\ninstance 21 symbol=4 at=20,0,10 ports=\"" + ports + "\"");

            Assert.Equal(expected, new ConnectedElementGroup(doc.Get<FamilyInstance>(21)).Type);
        }

        [Fact]
        public void PathsToPipesRecordTheFittingsWalkedAndTheDeadEnds()
        {
            Document doc = Documents.Open(Documents.BranchLine);

            ConsumedPipe consumed = getPathsToPipes(doc.Get<Pipe>(11), null);

            Assert.Equal(new long[] { 10, 12 }, consumed.ConnectedIds.OrderBy(v => v));
            Assert.Equal(new long[] { 20, 30 }, consumed.ConsumedIds[10]);
            Assert.Equal(new long[] { 21 }, consumed.ConsumedIds[12]);
            Assert.Empty(consumed.NonPipeConsumed);
        }
    }
}
