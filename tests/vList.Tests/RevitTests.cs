using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using RevitTraceInterface;
using vListData;
using Xunit;

namespace vList.Tests
{
    /// <summary>vList in Revit: its ribbon, and the commands that work on the model without a window.</summary>
    public class RevitTests
    {
        static Result Run(IExternalCommand command, UIApplication ui)
        {
            string message = "";
            Result result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            // Revit then runs the requests the command raised.
            ExternalEvent.RunPending(ui);
            return result;
        }

        [Fact]
        public void TheRibbonHasTheVListButtonsTheTagPulldownAndTheInformationPanel()
        {
            var ui = new UIControlledApplication();
            // OnStartup registers the pane, whose page is WPF and can't be made here, before it builds the ribbon.
            Exception start = Record.Exception(() => new RevitTools().OnStartup(ui));
            Assert.Contains("VikingDockableDialog", start?.ToString());
            // The last step wraps the panels for language changes on WPF's dispatcher, which needs
            // Windows; every panel is built before it.
            Exception last = Record.Exception(() => Zenvizo.vikingRibbon.VikingRibbon(ui));
            Assert.True(last == null || last.StackTrace.Contains("RibbonLocalization"), last?.ToString());

            List<RibbonPanel> panels = ui.GetRibbonPanels("vList");
            Assert.Equal(new[] { "vList", "Information" }, panels.Select(p => p.Name));
            var items = panels[0].GetItems();
            var tag = Assert.IsType<PulldownButton>(items.Single(i => i.Name == "tag"));
            var buttons = items.OfType<PushButton>().Concat(tag.GetItems().OfType<PushButton>()).ToList();
            Assert.Equal(15, buttons.Count);
            var assembly = typeof(RevitTools).Assembly;
            Assert.All(buttons.Concat(panels[1].GetItems().SelectMany(i => i is PulldownButton p ? p.GetItems().Cast<RibbonItem>() : new[] { i }).OfType<PushButton>()), b =>
            {
                Type command = assembly.GetType(b.ClassName);
                Assert.True(command != null && typeof(IExternalCommand).IsAssignableFrom(command) && !command.IsAbstract, b.ClassName);
            });
        }

        [Fact]
        public void AStopIsAddedToThePickedPipeAndTakenOffAgainAndTheTraceEndsAtIt()
        {
            Projects.New(TraceTests.Network + "pick 12 at=15,0,10\npick 12 at=15,0,10\npick 12 at=15,0,10\npick 10 at=0.1,0,10\npick 12 at=19.9,0,10\n");
            UIApplication ui = DalsaVia.appInfo.rt.uiapp;
            DalsaVia.appInfo.thisApp = new RevitTools();
            Assert.Equal(Result.Succeeded, Run(new cmdStop(), ui));
            Assert.Equal(12L, SqlUtils.executeScalar("select element_id from stops"));
            Assert.Equal(Result.Succeeded, Run(new cmdStop(), ui));
            Assert.Null(SqlUtils.executeScalar("select element_id from stops", true));

            Assert.Equal(Result.Succeeded, Run(new cmdStop(), ui));
            vList.helpers.fileManager.saveProject();
            Run(new cmdStockListLine(), ui);
            var pieces = Interface.paths.Values.SelectMany(p => p.Pieces).Select(p => p.ElementId).ToList();
            // Without the stop this line is listed whole (TraceTests); the stop ends it before the end picked.
            Assert.DoesNotContain(12L, pieces);
            Assert.Empty(Interface.paths);
        }

        [Fact]
        public void ResizeGivesEachHangerOnAPipeThePipesDiameter()
        {
            UIApplication ui = Setup.Revit("pipetype 3 name=\"Sch10\"\nsymbol 7 category=PipeAccessory family=\"VK Hgr Clevis\" name=\"Standard\"\n" +
                "symbol 8 category=PipeAccessory family=\"Other Clevis\" name=\"Standard\"\npipe 10 type=3 from=0,0,10 to=20,0,10 diameter=0.1667\n" +
                "instance 40 symbol=7 at=5,0,10 points=13\nrefpoint 13 at=5,0,10 host=10\nparam 40 ND=0.1\n" +
                "instance 41 symbol=8 at=9,0,10 points=14\nrefpoint 14 at=9,0,10 host=10\nparam 41 ND=0.1\n");
            Assert.Equal(Result.Succeeded, Run(new cmdResizeHanger(), ui));
            Assert.Equal(0.1667, ui.Doc().GetElement(new ElementId(40)).LookupParameter("ND").AsDouble(), 4);
            // Only vList's own hanger families are resized.
            Assert.Equal(0.1, ui.Doc().GetElement(new ElementId(41)).LookupParameter("ND").AsDouble(), 4);
        }
    }
}
