using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using vCalcData;

namespace vCalc.Tests
{
    /// <summary>The add-in's jobs in the Revit stand-in, on a hand-made model and a project opened beside it.</summary>
    public class RevitTests
    {
        /// <summary>
        /// The model of Projects.Network: a supply (20) and a 2" pipe (10) to a tee (21), a 2" pipe
        /// (11) to sprinkler 30 and a 1" pipe (12) to sprinkler 31; pipe 40 stands apart.
        /// </summary>
        const string Model = @"
view 1 name=""Level 1"" active
fillpattern 7 name=""Solid fill"" solid
systemtype 2 name=""Fire Protection Wet""
pipetype 3 name=""Standard""
symbol 4 category=PipeFitting family=""VPF Tee"" name=""Standard"" part=Tee
symbol 5 category=PipeAccessory family=""VK Supply"" name=""Supply""
symbol 6 category=Sprinklers family=""VK Pendent"" name=""K5.6""
instance 20 symbol=5 at=0,0,10 ports=""0,0,10>1,0,0@0.1667""
pipe 10 type=3 system=2 from=0,0,10 to=10,0,10 diameter=0.1667
instance 21 symbol=4 at=10,0,10 ports=""10,0,10>-1,0,0@0.1667; 10,0,10>1,0,0@0.1667; 10,0,10>0,1,0@0.0833""
pipe 11 type=3 system=2 from=10,0,10 to=20,0,10 diameter=0.1667
pipe 12 type=3 system=2 from=10,0,10 to=10,10,10 diameter=0.0833
instance 30 symbol=6 at=20,0,10 ports=""20,0,10>-1,0,0@0.0417""
instance 31 symbol=6 at=10,10,10 ports=""10,10,10>0,-1,0@0.0417""
pipe 40 type=3 system=2 from=50,0,10 to=60,0,10 diameter=0.1667
connect 20:0 10:0
connect 10:1 21:0
connect 21:1 11:0
connect 21:2 12:0
connect 11:1 30:0
connect 12:1 31:0
";

        static ExternalCommandData Session(string picks = "")
        {
            ExternalCommandData data = Projects.Revit(Model + picks);
            DalsaVia.appInfo.rt.commandData = data;
            return data;
        }

        static Result Run(IExternalCommand command, ExternalCommandData data)
        {
            string message = "";
            return command.Execute(data, ref message, new ElementSet());
        }

        static Document Doc(ExternalCommandData data) => data.Application.ActiveUIDocument.Document;

        [Fact]
        public void TheStartBuildsARibbonWhoseButtonsRunCommandsOfTheAddIn()
        {
            var ui = new UIControlledApplication();
            // The ribbon's last step wraps the panel for language changes on WPF's dispatcher, which
            // needs Windows, and the start stops there; the panel is built before it.
            Exception last = Record.Exception(() => new vCalc.RevitTools().OnStartup(ui));
            Assert.True(last == null || last.StackTrace.Contains("RibbonLocalization"), last?.ToString());

            var buttons = ui.GetRibbonPanels(configNameSpace.configHA.title).SelectMany(p => p.GetItems())
                .SelectMany(i => i is PulldownButton p ? p.GetItems().Cast<RibbonItem>() : new[] { i }).OfType<PushButton>().ToList();
            Assert.Equal(configNameSpace.configHA.vCalcItems.Count - 1 + configNameSpace.configHA.tagOptions.Count, buttons.Count);
            var assembly = typeof(vCalc.RevitTools).Assembly;
            foreach (PushButton b in buttons)
            {
                Assert.Equal(assembly.Location, b.AssemblyName);
                Type command = assembly.GetType(b.ClassName);
                Assert.True(command != null && typeof(IExternalCommand).IsAssignableFrom(command), b.ClassName);
            }
        }

        [Fact]
        public void TheTraceWritesThePipesAndNamesTheNodesFromTheSupply()
        {
            Projects.Open("update src set node=20, static_pressure=80, residual_pressure=60, residual_flow=1000");
            ExternalCommandData data = Session();

            Assert.Equal(Result.Succeeded, Run(new Zenvizo.cmdV04_Trace(), data));
            // Revit runs the request when the command is done; the mapping page it ends on is a window.
            Assert.Equal(1, ExternalEvent.RunPending(data.Application));
            Assert.Equal(new[] { "Pipe:Standard", "VPF Tee:Standard" },
                SqlUtils.read("select family_name || ':' || type_name from mappings order by id").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // The mapping page's Next.
            HACommands.setComponentsCreatePipe();

            var pipes = SqlUtils.read("select start, \"end\", pipe_length, size_id from pipes order by id").Rows.Cast<DataRow>()
                .Select(r => $"{r[0]}-{r[1]} {r[2]} {r[3]}");
            Assert.Equal(new[] { "20-21 10 4", "21-30 10 4", "21-31 10 1" }, pipes);
            var names = SqlUtils.read("select node, node_name, sprinkler from node_names order by node").Rows.Cast<DataRow>()
                .Select(r => $"{r[0]} {r[1]} {r[2]}");
            // Nodes and sprinklers are numbered apart, each from 1.
            Assert.Equal(new[] { "20 N1 0", "21 N2 0", "30 S1 1", "31 S2 1" }, names);
        }

        [Fact]
        public void AnInsertedSupplyBecomesTheProjectsSupplyAndACancelLeavesNoListenerBehind()
        {
            Projects.Open();
            // One supply is placed, then Esc; a second placement is cancelled before a click.
            ExternalCommandData data = Session("pick 0 at=30,0,10\npick 0\npick 0\n");
            DalsaVia.appInfo.thisApp = new vCalc.RevitTools();

            // The wizard it ends on is a window.
            Exception window = Record.Exception(() => HACommands.insertSupplyActual("insertSource", "VK Supply"));
            Assert.Contains("vWizard..ctor", window?.StackTrace ?? "");
            long placed = (long)SqlUtils.executeScalar("select node from src", true);
            Assert.Equal(30, ((LocationPoint)Doc(data).GetElement(new ElementId(placed)).Location).Point.X);
            Assert.Equal("SRC", table.nodeNames.checkForExisting((int)placed));

            Assert.Null(HACommands.insertOneFamilyInToRevitActual(configNameSpace.configHA.VHA, "VK Supply", ""));
            Assert.Null(typeof(Autodesk.Revit.ApplicationServices.Application).GetField("DocumentChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(data.Application.Application));
        }

        [Fact]
        public void APickedSupplyWhoseNodeNameAndPressureHaveNoValueTakesTheNextSupplyName()
        {
            Projects.Open();
            ExternalCommandData data = Session("param 20 \"Node Name\"=\"\"\nparam 20 \"Static Pressure\"=\"\"\nparam 20 \"Supply Name\"=\"Main\"\npick 20\n");
            foreach (string name in new[] { "Node Name", "Static Pressure" })
                Doc(data).GetElement(new ElementId(20)).LookupParameter(name).Set((string)null);
            DalsaVia.appInfo.thisApp = new vCalc.RevitTools();

            // The wizard it ends on is a window, which the pick reports as a message.
            HACommands.selectSupplyActual("selectSupply");
            Assert.Equal("SRC", table.nodeNames.checkForExisting(20));
            Assert.Equal("Main", SqlUtils.executeScalar("select supply_name from src", true));
        }

        [Fact]
        public void ACancelledSprinklerPickLeavesNoNewDesignArea()
        {
            Projects.Open(Projects.Network);
            Session();

            HACommands.pickDesignAreaSprinklersActual("pickDesignArea,", null);
            Assert.Equal(1L, SqlUtils.executeScalar("select count(*) from design_areas", true));
        }

        [Fact]
        public void AStopEndsTheTraceAndPickingItAgainRemovesIt()
        {
            Projects.Open("update src set node=20");
            ExternalCommandData data = Session("pick 12\npick 12\n");

            Assert.Equal(Result.Succeeded, Run(new Zenvizo.cmdv150_Stop(), data));
            Assert.Equal(new long[] { 12 }, table.vikingStopElements.getStopElements());
            var trace = new RevitTraceUtils.PipeTrace(Doc(data).GetElement(new ElementId(20)));
            Assert.DoesNotContain(trace.sections, s => s.end_elementId == 31);

            Assert.Equal(Result.Succeeded, Run(new Zenvizo.cmdv150_Stop(), data));
            Assert.Empty(table.vikingStopElements.getStopElements());
            Assert.Equal(Result.Cancelled, Run(new Zenvizo.cmdv150_Stop(), data));
        }

        [Fact]
        public void ReachablePipesAreColouredAndTheRestOnRequest()
        {
            Projects.Open(Projects.Network);
            ExternalCommandData data = Session();
            View view = Doc(data).ActiveView;
            var reach = new ReachablePipes.ReachablePipes(Doc(data).GetElement(new ElementId(20)));
            var red = new Color(255, 0, 0);

            reach.ColorReachable(red, true);
            Assert.Equal(new long[] { 10, 11, 12, 20, 21, 30, 31 }, view.Overrides.Keys.Select(id => id.Value).OrderBy(i => i));

            reach.RemoveColorAll();
            reach.ColorUnreachable(red, false);
            Assert.Equal(new long[] { 40 }, view.Overrides.Where(o => o.Value.ProjectionLineColor?.Red == 255).Select(o => o.Key.Value));
        }

        [Fact]
        public void FlowingPipesAreThoseWithFlowInTheDesignArea()
        {
            Projects.Open(Projects.Network, "insert into pipes_results (pipes_id, design_area_id, real_flow) values (1, 1, 20), (2, 1, 20), (3, 1, 0)");
            ExternalCommandData data = Session();
            View view = Doc(data).ActiveView;

            new ReachablePipes.ReachablePipes(Doc(data).GetElement(new ElementId(20))).ColorFlowing(new Color(0, 0, 255), false);

            var coloured = view.Overrides.Keys.Select(id => id.Value).ToHashSet();
            Assert.Contains(11L, coloured);
            Assert.DoesNotContain(12L, coloured);
        }

        [Fact]
        public void PickedNodesBecomeSignificantAndLoseItAgain()
        {
            Projects.Open(Projects.Network);
            // Node 21 is picked, then Esc; the sprinkler 30 can't be picked while it isn't significant.
            Assert.Equal(Result.Succeeded, Run(new Zenvizo.cmd65_makeSignificant(), Session("pick 21\n")));
            Assert.Equal(new long[] { 21 }, table.nodeNames.GetSignificantNodes());

            Assert.Equal(Result.Succeeded, Run(new Zenvizo.cmd66_removeSignificant(), Session("pick 30\npick 21\n")));
            Assert.Empty(table.nodeNames.GetSignificantNodes());
        }

        [Fact]
        public void ADesignAreaTakesTheSprinklersInsideTheRegionOnTheViewsLevel()
        {
            Projects.Open(Projects.Network);
            ExternalCommandData data = Session("pick 50\n");
            Document doc = Doc(data);
            var level = doc.Add(new Level(doc, "Level 1", 0), 60);
            var other = doc.Add(new Level(doc, "Level 2", 20), 61);
            doc.ActiveView.LevelId = level.Id;
            doc.GetElement(new ElementId(30)).LevelId = level.Id;
            doc.GetElement(new ElementId(31)).LevelId = level.Id;
            var square = new List<Curve>
            {
                Line.CreateBound(new XYZ(15, -5, 0), new XYZ(25, -5, 0)), Line.CreateBound(new XYZ(25, -5, 0), new XYZ(25, 5, 0)),
                Line.CreateBound(new XYZ(25, 5, 0), new XYZ(15, 5, 0)), Line.CreateBound(new XYZ(15, 5, 0), new XYZ(15, -5, 0)),
            };
            doc.Add(new FilledRegion(doc, doc.ActiveView.Id, new[] { CurveLoop.Create(square) }) { Name = "Detail Filled Region" }, 50);
            // A third sprinkler inside the region but on the other level.
            var upper = doc.Add(new FamilyInstance(doc, (FamilySymbol)doc.GetElement(new ElementId(6)), new XYZ(20, 2, 30)), 32);
            upper.LevelId = other.Id;
            vCalc.Page05_Area.defaultName = "Area B";
            vCalc.Page05_Area.defaultMinFlow = 15;

            // The calculation that a change starts ends in a window of messages: calculations are
            // switched off, as the program's own setting does.
            vCalc.Calculations.hydraulicCalculation.setDisableCalcsNoEvent(true);
            try
            {
                // The wizard that shows the new design area is a window, its last step.
                Exception window = Record.Exception(() => new DesignAreaExtraction.DesignAreaExtraction().getNewFromExistingElement());
                Assert.Contains("vWizard..ctor", window?.StackTrace ?? "");
            }
            finally
            {
                vCalc.Calculations.hydraulicCalculation.setDisableCalcsNoEvent(false);
            }

            Assert.Equal(100, DesignAreaExtraction.DesignAreaExtraction.ret.area, 6);
            Assert.Equal(new long[] { 30 }, DesignAreaExtraction.DesignAreaExtraction.ret.sprinklers.Select(s => s.Id.Value));
            long area = (long)SqlUtils.executeScalar("select id from design_areas where name='Area B' and filled_region_id=50", true);
            Assert.Equal("30 15", SqlUtils.read("select node, min_flow from sprinklers where design_area_id=" + area).Rows.Cast<DataRow>().Select(r => $"{r[0]} {r[1]}").Single());
        }

        [Fact]
        public void ADrawnRegionBecomesADesignAreaWhateverRevitsLanguage()
        {
            Projects.Open(Projects.Network);
            ExternalCommandData data = Session();
            Document doc = Doc(data);
            var level = doc.Add(new Level(doc, "Level 1", 0), 60);
            doc.ActiveView.LevelId = level.Id;
            doc.GetElement(new ElementId(30)).LevelId = level.Id;
            new DesignAreaExtraction.DesignAreaExtraction().createNewElement();

            // The user draws the region around sprinkler 30 and finishes the sketch in a German Revit.
            var square = CurveLoop.Create(new List<Curve> { Line.CreateBound(new XYZ(15, -5, 0), new XYZ(25, -5, 0)), Line.CreateBound(new XYZ(25, -5, 0), new XYZ(25, 5, 0)),
                Line.CreateBound(new XYZ(25, 5, 0), new XYZ(15, 5, 0)), Line.CreateBound(new XYZ(15, 5, 0), new XYZ(15, -5, 0)) });
            using (var finish = new Transaction(doc, "Skizze beenden"))
            {
                finish.Start();
                FilledRegion.Create(doc, ElementId.InvalidElementId, doc.ActiveView.Id, new[] { square });
                finish.Commit();
            }
            vCalc.Calculations.hydraulicCalculation.setDisableCalcsNoEvent(true);
            try
            {
                var idling = (EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>)typeof(UIApplication).GetField("Idling", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(data.Application);
                // Revit's next idle; the wizard that shows the new design area is a window.
                Exception window = Record.Exception(() => idling(data.Application, new Autodesk.Revit.UI.Events.IdlingEventArgs()));
                Assert.Contains("vWizard..ctor", window?.StackTrace ?? "");
            }
            finally
            {
                vCalc.Calculations.hydraulicCalculation.setDisableCalcsNoEvent(false);
            }
            Assert.Equal("30", SqlUtils.executeScalar("select group_concat(node) from sprinklers where design_area_id=(select max(id) from design_areas)", true).ToString());
        }
    }
}
