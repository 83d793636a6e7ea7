using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using configNameSpace;
using DorsaNor;
using RevitCmdNameSpace;
using TestSupport;
using vListData;
using Xunit;

namespace vList.Tests
{
    /// <summary>
    /// The model work that vList's windows ask of Revit: each goes to vListRequestHandler as a
    /// request, which runs in Revit's turn, on a project whose weld line ML-1 lists the traced pipes.
    /// </summary>
    public class RequestTests
    {
        /// <summary>A project on the traced network, its line ML-1 of pipes 10 and 12, as the create-lines page leaves it.</summary>
        static UIApplication Listed(string model = "")
        {
            Projects.New(TraceTests.Network + "param 10 ALL_MODEL_MARK=\"\"\nparam 12 ALL_MODEL_MARK=\"\"\n" + model);
            UIApplication ui = DalsaVia.appInfo.rt.uiapp;
            DalsaVia.appInfo.thisApp = new RevitTools();
            Projects.WeldLine(new[] { 120.0, 120.0 });
            SqlUtils.executeNonQuery("update WeldPieces set element_id = 10 where gid = 'P1'; update WeldPieces set element_id = 12 where gid = 'P2';");
            // The colour requests work on the document that the trace read.
            JALTATORData.doc = ui.Doc();
            // As a command does before it opens the pane: its handlers are made.
            DalsaVia.appInfo.thisApp.goToDockedPanel(new ExternalCommandData(ui), "cmdHome", vListDockedPannels.panel.panelId.Panel_Default);
            ExternalEvent.RunPending(ui);
            Screen.Shown.Clear();
            return ui;
        }

        /// <summary>vList's tag families as the installer puts them in the family folder, each with a type of its own name.</summary>
        static void TagFamilies()
        {
            foreach (string family in new[] { configRevit.vl_line_tag, configRevit.vl_stop_tag, configRevit.vl_pipe_tag, configRevit.vl_vertical_pipe_tag })
                File.WriteAllText(configRevit.zenvizoProgramDataRevitFamiliesYear + @"vList\models\" + family + ".rfa", $"symbol category=Tags name=\"{family}\"");
        }

        static List<IndependentTag> Tags(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();

        static Result Run(IExternalCommand command, UIApplication ui)
        {
            string message = "";
            Result result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            ExternalEvent.RunPending(ui);
            return result;
        }

        [Fact]
        public void NameTagsAndSizeTagsArePlacedOnTheListedPipesAndTakenOff()
        {
            TagFamilies();
            UIApplication ui = Listed();
            Document doc = ui.Doc();

            Assert.Equal(Result.Succeeded, Run(new cmdTagShowPipeNameTags(), ui));
            var tags = Tags(doc);
            Assert.Equal(new[] { 10L, 12L }, tags.Select(t => t.TaggedLocalElementId.Value).OrderBy(i => i));
            Assert.All(tags, t => Assert.Equal(configRevit.vl_line_tag, ((FamilySymbol)doc.GetElement(t.GetTypeId())).FamilyName));
            Assert.Equal("ML-1.1", doc.GetElement(new ElementId(10)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
            Assert.Equal(Result.Succeeded, Run(new cmdTagRemovePipeNameTags(), ui));
            Assert.Empty(Tags(doc));

            Assert.Equal(Result.Succeeded, Run(new cmdTagShowDimensionTags(), ui));
            Assert.Equal(configRevit.vl_pipe_tag, ((FamilySymbol)doc.GetElement(Assert.Single(Tags(doc), t => t.TaggedLocalElementId.Value == 10).GetTypeId())).FamilyName);
            Assert.Equal(Result.Succeeded, Run(new cmdRemoveTags(), ui));
            Assert.Empty(Tags(doc));
        }

        [Fact]
        public void ANameTypedOnAPipeInTheModelRenamesItsLineAndTheLinesOtherPipes()
        {
            TagFamilies();
            UIApplication ui = Listed();
            Document doc = ui.Doc();
            Run(new cmdTagShowPipeNameTags(), ui);

            // The user types the line's new name into the first pipe's tag, its Mark.
            using (var t = new Transaction(doc, "Mark"))
            {
                t.Start();
                doc.GetElement(new ElementId(10)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("ML-9");
                t.Commit();
            }
            var change = new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(doc);
            change.Modified.Add(new ElementId(10));
            DalsaVia.appInfo.thisApp.Application_DocumentChanged(null, change);
            ExternalEvent.RunPending(ui);

            Assert.Equal("ML-9", SqlUtils.executeScalar("select line_name from WeldLines"));
            Assert.Equal("ML-9.2", doc.GetElement(new ElementId(12)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        }

        [Fact]
        public void ShowMeZoomsToAndSelectsAnElementAndTheOtherRequestsClearOrTagWhatTheEditorLists()
        {
            TagFamilies();
            UIApplication ui = Listed("fillpattern 20 name=\"Solid fill\" solid\n");
            Document doc = ui.Doc();
            View view = doc.ActiveView;

            // A row double-clicked in the editor (helpers.Zoom.to) zooms to its pipe and selects it, uncoloured.
            vListCommands.showMe(12, 2);
            ExternalEvent.RunPending(ui);
            Assert.Equal(new[] { new ElementId(12) }, ui.ActiveUIDocument.Selection.GetElementIds());
            Assert.Null(view.Overrides.GetValueOrDefault(new ElementId(12)));

            // The create-lines page, done with a traced line: its colour comes off and the line is tagged.
            vListCommands.colorElements(new List<long> { 10, 12 }, 0, 0, 255);
            ExternalEvent.RunPending(ui);
            vListCommands.clearElementsCreateTags(new List<long> { 10, 12 }, new List<string> { "ML-1" });
            ExternalEvent.RunPending(ui);
            Assert.Empty(view.Overrides);
            Assert.Equal(2, Tags(doc).Count);

            // A request no window sends (clearElements) colours as colorElements does; the trace
            // map request does nothing in the model; an undo redraws the name tags.
            var handler = DalsaVia.appInfo.rt.Handler;
            handler.xRequest.Make(new xRequestObject(xRequestId.clearElements, "clearElements", new List<long> { 13 }, 0, 255, 0, true));
            handler.Execute(ui);
            Assert.Equal(new[] { 13L }, view.Overrides.Keys.Select(id => id.Value));
            handler.xRequest.Make(new xRequestObject(xRequestId.traceMapProcess, "traceMapProcess", null, null, null, null, null));
            handler.Execute(ui);
            foreach (IndependentTag tag in Tags(doc)) doc.Delete(tag.Id);
            vListCommands.RefreshTags();
            ExternalEvent.RunPending(ui);
            Assert.Equal(2, Tags(doc).Count);
            Assert.Empty(Screen.Shown);
        }

        [Fact]
        public void TheListedPipesOrTheOthersAreColouredAndTheColoursTakenOff()
        {
            UIApplication ui = Listed("fillpattern 20 name=\"Solid fill\" solid\n");
            View view = ui.Doc().ActiveView;
            // The command opens its window, which can't open here; the window's buttons send these.
            Run(new cmd_ShowListedPipes(), ui);

            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.ColorReachable, new Color(0, 0, 255), false));
            ExternalEvent.RunPending(ui);
            Assert.NotNull(view.Overrides.GetValueOrDefault(new ElementId(10)));
            Assert.NotNull(view.Overrides.GetValueOrDefault(new ElementId(12)));
            Assert.Null(view.Overrides.GetValueOrDefault(new ElementId(13)));
            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.ColorUnreachable, new Color(255, 0, 0), true));
            ExternalEvent.RunPending(ui);
            Assert.True(view.GetElementOverrides(new ElementId(13)).Halftone);
            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.RemoveAll, null, true));
            ExternalEvent.RunPending(ui);
            Assert.Empty(view.Overrides);
        }

        [Fact]
        public void AHangerIsPlacedOnThePickedPipeAndAPickedHangerStartsTheNextRun()
        {
            File.WriteAllText(configRevit.zenvizoProgramDataRevitFamiliesYear + @"vList\models\VL Hanger Clevis.rfa", "symbol category=PipeAccessory name=Standard");
            UIApplication ui = Listed("pick 10 at=5,0,10\n");
            Document doc = ui.Doc();
            // As the hanger pane is set: a rod of 1'6".
            HangerOptions.HangerLayoutType = HangerLayoutTypeE.SET_LENGTH;
            HangerOptions.RodLength = 1.5;
            HangerOptions.LastLine = null;

            // A hanger whose family is nowhere is not placed, and the user is told.
            vListCommands.processHangerPlacement("T-Tee", "VL Hanger Missing", "Standard");
            ExternalEvent.RunPending(ui);
            Assert.Contains(Screen.Shown, text => text.Contains("Unable to load or find Revit family"));
            Assert.Null(SqlUtils.executeScalar("select element_id from HangerLines", true));

            vListCommands.processHangerPlacement("T-Tee", "VL Hanger Clevis", "Standard");
            ExternalEvent.RunPending(ui);
            var hanger = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>(), h => h.Symbol.FamilyName == "VL Hanger Clevis");
            Assert.Equal(hanger.Id.Value, SqlUtils.executeScalar("select element_id from HangerLines"));

            HangerOptions.LastLine = null;
            doc.Picks.Enqueue((new List<ElementId> { hanger.Id }, null));
            vListCommands.manualPickHanger();
            ExternalEvent.RunPending(ui);
            Assert.Same(hanger, HangerOptions.LastElement);
            Assert.True(HangerOptions.LastPoint.IsAlmostEqualTo(new XYZ(5, 0, 10)), HangerOptions.LastPoint.ToString());
        }
    }
}
