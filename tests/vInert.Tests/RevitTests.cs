using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>The ribbon commands that read and mark the Revit model, on the Revit stand-in.</summary>
    public class RevitTests
    {
        /// <summary>An open supply pipe to a tee with a 1230 nozzle on each branch (feet), and the tag families.</summary>
        private const string Network = Project.Document + @"
systemtype 2 name=""Fire Protection Other""
pipetype 3 name=""Standard""
symbol 4 category=PipeFitting family=""Tee"" name=""Standard"" part=Tee
symbol 5 category=Sprinklers family=""OBNENIA Nozzle 1230"" name=""180""
param 5 ""Part Number""=""889062""
symbol 6 category=Tags family=""OBNENIA Pipe Tag"" name=""Standard""
symbol 7 category=Tags family=""OBNENIA Pipe Fitting Tag"" name=""Standard""
symbol 8 category=Tags family=""OBNENIA Nozzle Tag"" name=""Standard""
pipe 10 type=3 system=2 from=0,0,10 to=10,0,10 diameter=0.0833
instance 20 symbol=4 at=10,0,10 ports=""10,0,10>-1,0,0@0.0417; 10,0,10>0,1,0@0.0417; 10,0,10>0,-1,0@0.0417""
pipe 11 type=3 system=2 from=10,0,10 to=10,5,10 diameter=0.0833
pipe 12 type=3 system=2 from=10,0,10 to=10,-5,10 diameter=0.0833
instance 30 symbol=5 at=10,5,10 ports=""10,5,10>0,-1,0@0.0417""
instance 31 symbol=5 at=10,-5,10 ports=""10,-5,10>0,1,0@0.0417""
param 30 NozzleId=1 RoomPart=""Room 1|Main"" Discharge=0.0 ALL_MODEL_MANUFACTURER=""NCD 180"" ALL_MODEL_INSTANCE_COMMENTS=""""
param 31 NozzleId=2 RoomPart=""Room 1|Main"" Discharge=0.0 ALL_MODEL_MANUFACTURER=""NCD 180"" ALL_MODEL_INSTANCE_COMMENTS=""""
param 20 ALL_MODEL_INSTANCE_COMMENTS=""""
connect 10:1 20:0
connect 20:1 11:0
connect 20:2 12:0
connect 11:1 30:0
connect 12:1 31:0
pick 10 at=0,0,10
";

        private static Result Run(IExternalCommand command, UIApplication app)
        {
            string message = "";
            Result result = command.Execute(new ExternalCommandData(app), ref message, new ElementSet());
            try
            {
                ExternalEvent.RunPending(app);
            }
            catch (TypeInitializationException e) when (e.TypeName == "System.Windows.Window")
            {
                // The wizard page a job ends on is a WPF window, which cannot open here.
            }
            return result;
        }

        /// <summary>The project with the network traced into it (the nozzle pages the trace opens are windows, which cannot open here).</summary>
        private static UIApplication Traced()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            UIApplication app = Project.Open(Network);
            Assert.Equal(Result.Succeeded, Run(new cmd40_Trace(), app));
            return app;
        }

        [Fact]
        public void TheRibbonHasAButtonForEachCommandOfTheAddIn()
        {
            var ui = new UIControlledApplication();
            // The last step wraps the panel for language changes on WPF's dispatcher, which needs
            // Windows; the panel is built before it.
            Exception last = Record.Exception(() => Zenvizo.zenvizoRibbon.ZenvizoRibbon(ui));
            Assert.True(last == null || last.StackTrace.Contains("RibbonLocalization"), last?.ToString());

            var buttons = ui.GetRibbonPanels("vInert").Single().GetItems().Cast<PushButton>().ToList();
            Assert.Equal(configNameSpace.configCAA.ribbonItems.Keys, buttons.Select(b => b.Name));
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(cmd40_Trace).Assembly.GetType(b.ClassName)), b.ClassName));
        }

        [Fact]
        public void TheTraceTakesThePipeNetworkIntoTheProject()
        {
            Traced();
            Assert.Equal(6L, Project.Scalar("select count() from vikingRevitElements"));
            // After the container (0-1) and its manifold (1-2): the supply pipe, then a branch to each nozzle (m).
            Assert.Equal("2-3:3.048:-1 3-4:1.524:1 3-5:1.524:2",
                Project.Scalar("select group_concat(RP_ein||'-'||RP_aus||':'||Laenge||':'||Duesennr, ' ') from (select * from Rohrnetz where RP_ein>1 order by RP_ein, RP_aus)"));
        }

        [Fact]
        public void TheTagsNameTheNodesOfTheTracedNetwork()
        {
            UIApplication app = Traced();
            Assert.Equal(Result.Succeeded, Run(new cmdtag(), app));
            Document doc = app.ActiveUIDocument.Document;
            Assert.Equal(6, new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).GetElementCount());
            string Comment(long id) => doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString();
            Assert.Equal("Node #2", Comment(20));
            Assert.StartsWith("Node #3" + Environment.NewLine + "Nozzle #1", Comment(30));
            Assert.StartsWith("Node #4" + Environment.NewLine + "Nozzle #2", Comment(31));
        }
    }
}
