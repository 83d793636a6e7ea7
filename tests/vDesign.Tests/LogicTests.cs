using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;
using xUtiltiesLibrary;
using xUtiltiesLibrary.xPipeManager;
using ZaldeTia.UtilitiesLibrary.armovers;
using ZaldeTia.UtilitiesLibrary.CutsNCouplings;
using ZaldeTia.UtilitiesLibrary.xDownstreamPipe;
using ZaldeTia.UtilitiesLibrary.xHealPipe;
using ZaldeTia.UtilitiesLibrary.xPipesAtPeak;
using ZaldeTia.UtilitiesLibrary.xTagSize;

namespace vDesign.Tests
{
    /// <summary>The logic behind the tool windows, run as Revit runs it once the window has asked.</summary>
    public class LogicTests
    {
        private const string Types = @"
view 1 name=""Level 1"" active
systemtype 2 name=""Fire Protection Other""
pipetype 3 name=""Standard""
symbol 4 category=PipeFitting family=""VPF Elbow"" name=""Standard"" part=Elbow
symbol 5 category=PipeFitting family=""VPF Tee"" name=""Standard"" part=Tee
";

        private static List<Connector> Ports(Element e) =>
            (e is MEPCurve c ? c.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager).Connectors.Cast<Connector>().ToList();

        /// <summary>Every pipe of the document as "start>end".</summary>
        private static List<string> Runs(UIApplication app) => new FilteredElementCollector(app.Doc()).OfClass(typeof(Pipe))
            .Select(p => ((LocationCurve)p.Location).Curve).Select(c => c.GetEndPoint(0) + ">" + c.GetEndPoint(1)).ToList();

        [Fact]
        public void SprinklerIsTeedIntoThePipeAboveIt()
        {
            UIApplication app = Documents.Open(Types + @"
symbol 6 category=Sprinklers family=""VK Pendent"" name=""K5.6""
pipe 10 type=3 system=2 from=0,0,10 to=20,0,10 diameter=0.1667
instance 30 symbol=6 at=5,0,9 ports=""5,0,9>0,0,1@0.0417""
pick 30
pick 10 at=5,0,10");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.sprinkler2Tee(), app, out _));
            Connector head = Ports(app.Get<Element>(30)).Single();
            var tee = (FamilyInstance)head.AllRefs.Cast<Connector>().Single().Owner;
            Assert.Equal(PartType.Tee, ((MechanicalFitting)tee.MEPModel).PartType);
            Assert.Equal(3, Ports(tee).Count(c => c.IsConnected));
            Assert.Equal(5, app.Get<Pipe>(10).Location is LocationCurve lc ? lc.Curve.GetEndPoint(0).X : 0, 6);
        }

        [Fact]
        public void SidewallFacingAwayFromThePipeIsTurnedBackToItsTee()
        {
            UIApplication app = Documents.Open(Types + @"
symbol 6 category=Sprinklers family=""VK Sidewall"" name=""K5.6""
pipe 10 type=3 system=2 from=0,0,10 to=20,0,10 diameter=0.1667
instance 30 symbol=6 at=5,2,10 ports=""5,2,10>0,1,0@0.0417""
pick 30
pick 10 at=5,0,10");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.sprinkler2Tee(), app, out _));
            Connector head = Ports(app.Get<Element>(30)).Single();
            Assert.True(head.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, -1, 0), 1e-6), head.CoordinateSystem.BasisZ.ToString());
            Assert.True(head.IsConnected);
        }

        [Fact]
        public void SprinklerIsMovedOntoTheOpenPipeEndAndConnected()
        {
            UIApplication app = Documents.Open(Types + @"
symbol 6 category=Sprinklers family=""VK Sidewall"" name=""K5.6""
pipe 10 type=3 system=2 from=0,0,10 to=5,0,10 diameter=0.0833
instance 30 symbol=6 at=8,2,9 ports=""8,2,9>-1,0,0@0.0417""
pick 30 at=8,2,9
pick 10 at=5,0,10");
            Assert.Equal(Result.Succeeded, Documents.Run(new UtilitiesLibrary.connectSprinkler(), app, out _));
            Connector head = Ports(app.Get<Element>(30)).Single();
            Assert.True(head.IsConnectedTo(Ports(app.Get<Element>(10)).Single(c => c.Origin.X > 4)));
            Assert.True(head.Origin.IsAlmostEqualTo(new XYZ(5, 0, 10), 1e-6));
        }

        [Fact]
        public void RiserNippleJoinsTheBranchLineToTheMainBelow()
        {
            UIApplication app = Documents.Open(Types + @"
pipe 10 type=3 system=2 from=0,0,10 to=20,0,10 diameter=0.3333
pipe 20 type=3 system=2 from=8,-10,12 to=8,-1,12 diameter=0.0833
pick 10 at=8,0,10
pick 20 at=8,-1,12");
            Assert.Equal(0, new ZaldeTia.UtilitiesLibrary.riserNipple.RiserNipple().process(1.0 / 12, app));

            Pipe branch = app.Get<Pipe>(20);
            Connector branchEnd = Ports(branch).Single(c => c.Origin.Y > -5);
            Assert.True(branchEnd.Origin.IsAlmostEqualTo(new XYZ(8, 0, 12), 1e-6));
            var elbow = (FamilyInstance)branchEnd.AllRefs.Cast<Connector>().Single().Owner;
            Pipe nipple = (Pipe)Ports(elbow).Select(c => c.AllRefs.Cast<Connector>().Single().Owner).Single(o => o.Id != branch.Id);
            Assert.Equal(1.0 / 12, nipple.Diameter, 6);
            Assert.Equal(2, nipple.Location is LocationCurve lc ? lc.Curve.Length : 0, 6);
            var tee = (FamilyInstance)Ports(nipple).Single(c => c.Origin.Z < 11).AllRefs.Cast<Connector>().Single().Owner;
            Assert.Equal(PartType.Tee, ((MechanicalFitting)tee.MEPModel).PartType);
            Assert.All(Ports(tee), c => Assert.True(c.IsConnected));
        }

        [Fact]
        public void RiserNippleRefusesAFittingAndStopsWhenNothingElseIsPicked()
        {
            // The user clicks the tee, which is no pipe, then cancels.
            UIApplication app = Documents.Open(Types + @"
pipe 10 type=3 system=2 from=0,0,10 to=20,0,10 diameter=0.3333
instance 21 symbol=5 at=25,0,10 ports=""25,0,10>-1,0,0@0.1667""
pick 21");
            Assert.Equal(1, new ZaldeTia.UtilitiesLibrary.riserNipple.RiserNipple().process(1.0 / 12, app));
            Assert.Empty(app.Doc().CommittedTransactions);
        }

        [Fact]
        public void SlopedPipesAreExtendedToTheirPeakAndJoinedByAnElbow()
        {
            PipesAtPeakOptions.SeekIntercept = true;
            PipesAtPeakOptions.InterceptMode = InterceptMode.EXTEND;
            PipesAtPeakOptions.UseNipple = false;
            UIApplication app = Documents.Open(Types + @"
pipe 10 type=3 system=2 from=0,0,10 to=4,0,10.4 diameter=0.1667
pipe 11 type=3 system=2 from=6,0,10.4 to=10,0,10 diameter=0.1667
pick 10 at=4,0,10.4
pick 11 at=6,0,10.4");
            Assert.Equal(1, PipesAtPeakCommand.Process(app));
            Connector a = Ports(app.Get<Pipe>(10)).Single(c => c.Origin.X > 1);
            Assert.True(a.Origin.IsAlmostEqualTo(new XYZ(5, 0, 10.5), 1e-6));
            Connector elbowPort = a.AllRefs.Cast<Connector>().Single();
            Assert.Contains(Ports(elbowPort.Owner), c => c.AllRefs.Cast<Connector>().Any(o => o.Owner.Id.Value == 11));
        }

        [Fact]
        public void FixedLengthNippleIsCentredUnderThePeak()
        {
            PipesAtPeakOptions.SeekIntercept = PipesAtPeakOptions.UseNipple = PipesAtPeakOptions.UseFixedLengthNipple = true;
            PipesAtPeakOptions.InterceptMode = InterceptMode.EXTEND;
            PipesAtPeakOptions.NippleLength = 6;
            UIApplication app = Documents.Open(Types + @"
pipe 10 type=3 system=2 from=0,0,10 to=0,8,10.8 diameter=0.1667
pipe 11 type=3 system=2 from=0,12,10.8 to=0,20,10 diameter=0.1667
pick 10 at=0,8,10.8
pick 11 at=0,12,10.8");
            Assert.Equal(1, PipesAtPeakCommand.Process(app));
            Curve nipple = new FilteredElementCollector(app.Doc()).OfClass(typeof(Pipe)).Where(p => p.Id.Value > 11)
                .Select(p => ((LocationCurve)p.Location).Curve).Single();
            Assert.Equal(0.5, nipple.Length, 2);
            XYZ middle = (nipple.GetEndPoint(0) + nipple.GetEndPoint(1)) * 0.5;
            Assert.True(middle.IsAlmostEqualTo(new XYZ(0, 10, 11), 0.03), middle.ToString());
        }

        [Fact]
        public void CouplingsArePutAtEachPipeJointOfAFitting()
        {
            UIApplication app = Documents.Open(Types + @"
symbol 9 category=PipeFitting family=""VPF Coupling"" name=""Standard"" part=Union
pipe 10 type=3 system=2 from=0,0,10 to=10,0,10 diameter=0.1667
instance 21 symbol=4 at=10,0,10 ports=""10,0,10>-1,0,0@0.0833; 10,0,10>0,1,0@0.0833""
pipe 11 type=3 system=2 from=10,0,10 to=10,10,10 diameter=0.1667
connect 10:1 21:0
connect 21:1 11:0
pick 21");
            var options = new ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions
            { cut_type = ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.CREATECOUPLINGS };
            new ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings().process(options, app);

            Assert.All(Ports(app.Get<Element>(21)), port =>
                Assert.Equal(PartType.Union, ((MechanicalFitting)((FamilyInstance)port.AllRefs.Cast<Connector>().Single().Owner).MEPModel).PartType));
        }

        [Fact]
        public void TagFamilyTakesTheNewBaseTextSize()
        {
            UIApplication app = Documents.Open(@"
symbol 7 category=PipeFitting family=""VK Pipe Tag"" name=""Size""
symbol 8 category=PipeFitting family=""VK Pipe Tag"" name=""Size and Elevation""
param 7 ""Text Size""=0.0078125
param 8 ""Text Size""=0.0078125
");
            TagSizeOptions.TagFamily = app.Get<FamilySymbol>(7);
            TagSizeOptions.TextSize = .125;
            Assert.Equal(0, TagSizeCommand.Process(app));
            Assert.Equal(.125 / 12, app.Get<Element>(7).LookupParameter("Text Size").AsDouble(), 9);
            Assert.Equal(.125 / 12, app.Get<Element>(8).LookupParameter("Text Size").AsDouble(), 9);
        }

        [Fact]
        public void CollinearPipesWithOpenEndsCloseTogetherAreHealedIntoOne()
        {
            HealPipeOptions.HealType = HealType.ALL;
            HealPipeOptions.MaxDistance = 4;
            UIApplication app = Documents.Open(Types + @"
pipe 10 type=3 system=2 from=0,0,10 to=5,0,10 diameter=0.1667
pipe 11 type=3 system=2 from=5.2,0,10 to=10,0,10 diameter=0.1667
pipe 12 type=3 system=2 from=12,0,10 to=20,0,10 diameter=0.1667
");
            Assert.Equal(1, HealPipeCommand.Process(app));
            var pipes = new FilteredElementCollector(app.Doc()).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            Assert.Equal(2, pipes.Count);
            Assert.Contains(pipes, p => ((LocationCurve)p.Location).Curve.Length > 9.99);
        }

        [Fact]
        public void ParallelPipesOffsetSidewaysAreNotHealed()
        {
            HealPipeOptions.HealType = HealType.ALL;
            HealPipeOptions.MaxDistance = 4;
            UIApplication app = Documents.Open(Types + @"
pipe 10 type=3 system=2 from=0,0,10 to=5,0,10 diameter=0.1667
pipe 11 type=3 system=2 from=5.1,0.2,10 to=10,0.2,10 diameter=0.1667
");
            Assert.Equal(1, HealPipeCommand.Process(app));
            Assert.Equal(new[] { "0,0,10>5,0,10", "5.1,0.2,10>10,0.2,10" }, Runs(app).OrderBy(r => r, StringComparer.Ordinal));
        }

        [Fact]
        public void DownstreamSelectionFollowsThePipeRunFromThePickedEnd()
        {
            DownstreamPipeOptions.AddToSelection = false;
            UIApplication app = Documents.Open(Types + @"
symbol 6 category=Sprinklers family=""VK Sidewall"" name=""K5.6""
pipe 10 type=3 system=2 from=0,0,10 to=9.9,0,10 diameter=0.1667
instance 20 symbol=5 at=10,0,10 ports=""9.9,0,10>-1,0,0@0.0833; 10.1,0,10>1,0,0@0.0833; 10,0.1,10>0,1,0@0.0417""
pipe 11 type=3 system=2 from=10.1,0,10 to=19.9,0,10 diameter=0.1667
instance 30 symbol=6 at=10,0.1,10 ports=""10,0.1,10>0,-1,0@0.0417""
connect 10:1 20:0
connect 20:1 11:0
connect 20:2 30:0
pick 10 at=2,0,10
pick 10 at=8,0,10");
            DownstreamPipe.Process(app);
            var selected = app.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value).ToList();
            Assert.Contains(11L, selected);
            Assert.Contains(20L, selected);
        }

        /// <summary>
        /// A max-coverage layout of a 30 by 25 rectangle, picked corner to corner in an imperial
        /// document (as the add-in sets before any tool window), with 15 ft maximum spacing.
        /// </summary>
        static UIApplication LayoutRectangle(double maxAreaPerHead)
        {
            utilsNameSpace.convertMetricImperial.setImperialMetric(true, true);
            UIApplication app = Documents.Open(@"
view 1 name=""Level 1"" active
param 1 PLAN_VIEW_LEVEL=""Level 1""
symbol 6 category=Sprinklers family=""VK Pendent"" name=""K5.6""
pick 1 at=0,0,0
pick 1 at=30,25,0");
            DrawManager.init(app.ActiveUIDocument, app.Doc());
            DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.Rectangle;
            DrawManager.drawOptions.coverageType = DrawOptions.eType.MaxAreaCoverage;
            DrawManager.drawOptions.max_aoc_spk = app.Get<FamilySymbol>(6);
            (DrawManager.drawOptions.max_aoc_raw, DrawManager.drawOptions.max_aoc_spacing_raw, DrawManager.drawOptions.max_aoc_height_raw) = (maxAreaPerHead, 15, 9);
            return app;
        }

        [Fact]
        public void LayoutEstimateSpacesSprinklersEvenlyOverThePickedRectangle()
        {
            // The next layout's pick is cancelled.
            UIApplication app = LayoutRectangle(100);

            Assert.True(DrawManager.specifyProtectedLocation());
            Assert.Equal(8, DrawManager.drawSprinklers());
            SummaryRow row = DrawManager.commitChanges().Single();
            Assert.Equal((8, 15, 6.25, 93.75), (row.sprinklers, row.branch, row.spk_spac, row.actual_aoc));
            var heads = new FilteredElementCollector(app.Doc()).OfClass(typeof(FamilyInstance)).Select(e => ((LocationPoint)e.Location).Point).ToList();
            Assert.Contains(new XYZ(7.5, 3.125, 9).ToString(), heads.Select(h => h.ToString()));
            Assert.Contains(new XYZ(22.5, 21.875, 9).ToString(), heads.Select(h => h.ToString()));

            Assert.False(DrawManager.specifyProtectedLocation());
        }

        [Fact]
        public void LayoutEstimateKeepsSprinklerSpacingWithinTheMaximumSpacing()
        {
            // 400 ft² per head over 15 ft rows would allow 26.7 ft along a row; 15 ft is the most.
            LayoutRectangle(400);

            Assert.True(DrawManager.specifyProtectedLocation());
            Assert.Equal(4, DrawManager.drawSprinklers());
            Assert.Equal(12.5, DrawManager.commitChanges().Single().spk_spac);
        }

        [Fact]
        public void ArmoverRisesCrossesAndDropsToEachPendentBelowTheBranch()
        {
            // Sprinkler 32 hangs above the branch, where a pendent can't be reached: it is left out.
            UIApplication app = Documents.Open(Types + @"
symbol 6 category=Sprinklers family=""VK Pendent"" name=""K5.6""
symbol 9 category=PipeFitting family=""VPF Coupling"" name=""Standard"" part=Union
pipe 10 type=3 system=2 from=0,0,10 to=20,0,10 diameter=0.1667
instance 30 symbol=6 at=5,3,9 ports=""5,3,9>0,0,1@0.0417""
instance 31 symbol=6 at=12,3,9 ports=""12,3,9>0,0,1@0.0417""
instance 32 symbol=6 at=8,3,11 ports=""8,3,11>0,0,1@0.0417""
pick 30,31,32
pick 10 at=1,0,10");
            var options = new ArmoverUtilities.ArmoverOptions
            { layoutType = ArmoverLayoutType.ARMOVER, sprinklerType = ArmoverSprinklerType.PENDENT, armover_offset = 1, arm_diam = 1.0 / 12 };
            Assert.Equal(0, new Armover().process(options, app));

            Assert.Subset(Runs(app).ToHashSet(), new HashSet<string> { "0,0,10>5,0,10", "5,0,10>12,0,10", "12,0,10>20,0,10",
                "5,0,10>5,0,11", "5,0,11>5,3,11", "5,3,11>5,3,9", "12,0,10>12,0,11", "12,0,11>12,3,11", "12,3,11>12,3,9" });
            Assert.True(Ports(app.Get<Element>(30)).Single().IsConnected);
            Assert.True(Ports(app.Get<Element>(31)).Single().IsConnected);
            Assert.False(Ports(app.Get<Element>(32)).Single().IsConnected);
        }

        [Fact]
        public void ArmoverWithNoTeeAdjustmentStillMovesATeeTooCloseToTheLast()
        {
            UIApplication app = Documents.Open(Types + @"
symbol 6 category=Sprinklers family=""VK Pendent"" name=""K5.6""
symbol 9 category=PipeFitting family=""VPF Coupling"" name=""Standard"" part=Union
pipe 10 type=3 system=2 from=0,0,10 to=20,0,10 diameter=0.1667
instance 30 symbol=6 at=5,3,9 ports=""5,3,9>0,0,1@0.0417""
instance 31 symbol=6 at=5.2,3,9 ports=""5.2,3,9>0,0,1@0.0417""
pick 30,31
pick 10 at=1,0,10");
            var options = new ArmoverUtilities.ArmoverOptions
            { layoutType = ArmoverLayoutType.ARMOVER, sprinklerType = ArmoverSprinklerType.PENDENT, armover_offset = 1, arm_diam = 1.0 / 12, tee_adjust = 0 };
            var run = Task.Run(() => new Armover().process(options, app));
            Assert.True(run.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(0, run.Result);
        }

        [Fact]
        public void LongRunIsCutIntoMaximumLengthsFromThePickedEnd()
        {
            // Measured from the start, then from the end of the pipe.
            foreach (var (pick, runs) in new[] { ("1,0,10", "0,0,10>21,0,10 21,0,10>42,0,10 42,0,10>50,0,10"), ("49,0,10", "0,0,10>8,0,10 29,0,10>50,0,10 8,0,10>29,0,10") })
            {
                UIApplication app = Documents.Open(Types + @"
symbol 9 category=PipeFitting family=""VPF Coupling"" name=""Standard"" part=Union
pipe 10 type=3 system=2 from=0,0,10 to=50,0,10 diameter=0.1667
pick 10 at=" + pick);
                Assert.Equal(0, new CutsNCouplings().process(new CutsNCouplings.CutsNCouplingsOptions { cut_type = CutsNCouplings.CouplingCommandType.CUT }, app));

                Assert.Equal(runs, string.Join(" ", Runs(app).OrderBy(r => r, StringComparer.Ordinal)));
                var couplings = new FilteredElementCollector(app.Doc()).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
                Assert.Equal(2, couplings.Count);
                Assert.All(couplings, f => Assert.Equal(2, Ports(f).Count(c => c.IsConnected)));
            }
        }

        [Fact]
        public void PipeTypeIsMadeFromTheUsersPipeFileWithItsFittings()
        {
            // The user's .vpipe file in the pipe manager's folder (relative here, where that
            // Windows path is a plain name), and two fitting families in the family folder.
            string folder = @"C:\ProgramData\Viking\config\pipes\" + PipeData.UserName;
            Directory.CreateDirectory(@"C:\ProgramData\Viking\config\pipes");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "Threaded.vpipe");
            File.WriteAllText(file, @"{""GUID"":""" + Guid.NewGuid() + @""",""Name"":""VK Threaded"",""Data"":[{""PipeSchedule"":""Schedule 40"",""MinSize"":""1/2\"""",""MaxSize"":""2\"""",""OutletType"":""POL"",""FittingType"":""Threaded""}]}");
            File.WriteAllText(configNameSpace.configRevit.zenvizoProgramDataRevitFamiliesYear + @"Pipe\models\VPF Threaded Elbow.rfa", "symbol category=PipeFitting name=Standard part=Elbow");
            File.WriteAllText(configNameSpace.configRevit.zenvizoProgramDataRevitFamiliesYear + @"PipeV2\models\VPF POL.rfa", "symbol category=PipeFitting name=Standard part=TapPerpendicular");
            UIApplication app = Documents.Open(Types);
            string done = null;
            try
            {
                // The manager window binds its lists, which reads the files, and sends the chosen type.
                _ = new ProxyPipeData();
                Assert.Contains(PipeData.PipeTypes, t => t.Name == "VK Threaded");
                PipeCommand.CreatePipe(app.Doc(), PipeData.PipeTypeData, onComplete: m => done = m);
            }
            finally { File.Delete(file); }

            Assert.Equal(string.Format(ZenbeRel.res.Str("Pipe type {0} has been created!"), "VK Threaded"), done);
            RoutingPreferenceManager rpm = new FilteredElementCollector(app.Doc()).OfClass(typeof(PipeType)).Cast<PipeType>().Single(t => t.Name == "VK Threaded").RoutingPreferenceManager;
            Assert.Equal("Steel, Carbon - VK Schedule 40", app.Doc().GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, 0).MEPPartId).Name);
            Assert.Equal("VPF Threaded Elbow", ((FamilySymbol)app.Doc().GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId)).FamilyName);
            Assert.Equal("VPF POL", ((FamilySymbol)app.Doc().GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Junctions, 0).MEPPartId)).FamilyName);
            // The cross family is not in the folder, so its rule is left out.
            Assert.Equal(0, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Crosses));
        }

        [Fact]
        public void ShowMeAskedBeforeTheHandlerIsThereIsAskedAgainOnceItIs()
        {
            var rt = new RevitCmdNameSpace.RevitInfo();
            RevitNameSpaceUT.RevitUT.init(null, rt);
            RevitNameSpaceUT.RevitUT.showMe(30, 0);

            rt.Handler = new RevitCmdNameSpace.RequestHandler();
            rt.ExEvent = ExternalEvent.Create(rt.Handler);
            RevitNameSpaceUT.RevitUT.showMe(30, 0);
            Assert.Equal(RevitCmdNameSpace.RequestId.showMe, rt.Handler.Request.Take()?.requestId);
        }
    }
}
