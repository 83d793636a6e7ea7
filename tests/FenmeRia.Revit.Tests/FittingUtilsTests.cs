using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class FittingUtilsTests
    {
        /// <summary>A 2" main with routing rules for tees and elbows, and a tap family loaded.</summary>
        private const string Main = @"
view 1 name=""Level 1"" active
systemtype 2 name=""Fire Protection Other""
pipetype 3 name=""Standard"" junction=tap
symbol 4 category=PipeFitting family=""VPF Elbow"" name=""Standard"" part=Elbow
symbol 5 category=PipeFitting family=""VPF Tee"" name=""Standard"" part=Tee
symbol 6 category=PipeFitting family=""VPF Weld Olet"" name=""Standard"" part=TapPerpendicular
rule 3 group=Elbows part=4
rule 3 group=Junctions part=5
rule 3 group=Junctions part=6 min=0.5
pipe 10 type=3 system=2 from=0,0,10 to=10,0,10 diameter=0.1667
pipe 11 type=3 system=2 from=10,0,10 to=10,10,10 diameter=0.1667
pipe 12 type=3 system=2 from=0,5,10 to=5,5,10 diameter=0.1667
";

        [Fact]
        public void TeeAtAPointSplitsTheMainAndLeavesTheBranchOpen()
        {
            Document doc = Documents.Open(Main);
            Pipe main = doc.Get<Pipe>(10);

            FamilyInstance tee = FittingUtils.createTeeAtPoint(doc, main, ElementId.InvalidElementId, new XYZ(4, 0, 10), new XYZ(0, -1, 0), 1.0 / 12);

            Assert.Equal("VPF Tee", tee.Symbol.FamilyName);
            Assert.Equal(new XYZ(4, 0, 10).ToString(), main.ConnectorManager.Connectors.Cast<Connector>().First().Origin.ToString());
            Connector[] ports = tee.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToArray();
            Assert.Equal(10, ConnectorUtilities.getNextConnector(ports[0]).Owner.Id.Value);
            var first = (Pipe)ConnectorUtilities.getNextConnector(ports[1]).Owner;
            Assert.Equal(4, ((LocationCurve)first.Location).Curve.Length, 9);
            Assert.False(ports[2].IsConnected);
            Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(Pipe)).GetElementCount());
        }

        [Fact]
        public void ElbowJoinsPipesWhoseEndsMeet()
        {
            Document doc = Documents.Open(Main);

            FamilyInstance elbow = FittingUtils.createElbow(doc, doc.Get<Pipe>(10), doc.Get<Pipe>(11));

            Assert.Equal("VPF Elbow", elbow.Symbol.FamilyName);
            Assert.Equal(new long[] { 10, 11 }, ConnectorUtilities.getAllConnectedElements(elbow).Select(e => e.Id.Value));
            Assert.Null(FittingUtils.createElbow(doc, doc.Get<Pipe>(10), doc.Get<Pipe>(12)));
        }

        [Fact]
        public void FlexTapKeepsThePipeTypesJunctionRules()
        {
            Document doc = Documents.Open(Main + "flexpipe 20 from=3,0,9 to=3,0,7 diameter=0.0833");
            RoutingPreferenceManager rpm = doc.Get<Pipe>(10).PipeType.RoutingPreferenceManager;

            FamilyInstance tap = FittingUtils.createFlexTap(doc, doc.Get<Pipe>(10), new XYZ(3, 0, 10), doc.Get<FlexPipe>(20));

            Assert.True(tap.isTap());
            Assert.Equal(new long[] { 5, 6 }, Enumerable.Range(0, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions))
                .Select(i => rpm.GetRule(RoutingPreferenceRuleGroupType.Junctions, i).MEPPartId.Value));
            Assert.Equal(new XYZ(3, 0, 10).ToString(), PipeUtils.GetRealTapLocation(tap).ToString());
        }

        [Fact]
        public void RoutingRulesAreMovedOutInOrderAndBackAgain()
        {
            Document doc = Documents.Open(Main);
            RoutingPreferenceManager rpm = doc.Get<PipeType>(3).RoutingPreferenceManager;

            List<RoutingPreferenceRule> backup = RPMUtils.BackupRPM(rpm, RoutingPreferenceRuleGroupType.Junctions);
            Assert.Equal(new long[] { 5, 6 }, backup.Select(r => r.MEPPartId.Value));
            Assert.Equal(0, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions));

            RPMUtils.RestoreRPM(rpm, backup, RoutingPreferenceRuleGroupType.Junctions);
            Assert.Equal(6, rpm.GetRule(RoutingPreferenceRuleGroupType.Junctions, 1).MEPPartId.Value);

            RPMUtils.ClearAllRules(rpm);
            Assert.Equal(0, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions) + rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows));
        }

        [Fact]
        public void PipeAttributesGiveTheSlopeAndJunctionKind()
        {
            Document doc = Documents.Open(Main + "pipe 13 type=3 from=0,0,0 to=8.660254,0,5 diameter=0.1667");

            var sloped = new PipeUtils.PipeAttributes(doc.Get<Pipe>(13));
            var level = new PipeUtils.PipeAttributes(doc.Get<Pipe>(10));

            Assert.Equal(-Math.PI / 6, sloped.angle, 6);
            Assert.Equal(10, sloped.old_length, 6);
            Assert.Equal(0, level.angle);
            Assert.True(level.use_taps);
            Assert.Equal(new XYZ(0, 0, 1).ToString(), level.normal_direction.ToString());
        }
    }
}
