using TestSupport;
using vList.helpers;
using vListData;
using Xunit;

namespace vList.Tests
{
    /// <summary>The editor's jobs on a project, run as its windows run them.</summary>
    public class JobTests
    {
        static object Scalar(string sql) => SqlUtils.executeScalar(sql, true);

        [Fact]
        public void AnOlderProjectIsUpgradedWhenItOpensAndKeepsItsLines()
        {
            Projects.New();
            fileManager.close(true, true);
            // A project as an older program left it: the template's first form, with a line.
            string old = Databases.Create("old.vlist");
            File.Copy(configNameSpace.config_vList.vikingStockListingData + "empty.vdb", old, true);
            Databases.Execute(old, "insert into WeldLines (gid, line_name) values ('L1', 'ML-7');insert into WeldPieces (gid, line_gid, piece_id, diameter_id, length) values ('P1', 'L1', 1, 7, 120);");
            Assert.DoesNotContain("saved_at_utc", Databases.Columns(old, "project"));

            Assert.Equal(0, fileManager.openProject(true, old));
            Assert.Contains("saved_at_utc", SqlUtils.columnNames("project"));
            Assert.Contains("makeon_start", SqlUtils.columnNames("ThreadPieces"));
            Assert.Contains("map_loose_parts", SqlUtils.tableNames());
            Assert.Equal("ML-7", Scalar("select line_name from WeldLines"));
            Assert.True(File.Exists(old + ".schema_update_backup"));
        }

        [Fact]
        public void TheUsersComponentsAreMergedIntoTheProjectWhenItOpens()
        {
            string project = Projects.New();
            fileManager.close(true, true);
            Databases.Execute(configNameSpace.config_vList.UserComponentPath,
                "insert or replace into components (gid, subcategory_gid, name) values ('T-Cap', 'T-Out', 'Cap');" +
                "insert or replace into deleted_gids (gid, table_name) values ('T-Tee', 'components');");

            Assert.Equal(0, fileManager.openProject(true, project));
            Assert.Equal("Cap", Scalar("select name from components where gid='T-Cap'"));
            Assert.Null(Scalar("select name from components where gid='T-Tee'"));
            Databases.Execute(configNameSpace.config_vList.UserComponentPath, "delete from deleted_gids; delete from components where gid='T-Cap';");
        }

        [Fact]
        public void ATabIsCopiedOrCutToANewProject()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0 });
            SqlUtils.executeNonQuery("insert into ThreadLines (gid, line_name) values ('T1', 'BL-1');insert into LooseParts (gid, qty, description) values ('LP1', 2, 'Cap');");
            string copy = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N") + " weld.vlist");

            CopyTab.split(new List<string> { "Weld" }, true, copy);
            Assert.Equal("ML-1", Databases.Scalar(copy, "select group_concat(line_name) from WeldLines"));
            Assert.Equal(0L, Databases.Scalar(copy, "select count(*) from ThreadLines"));
            Assert.Equal(0L, Databases.Scalar(copy, "select count(*) from LooseParts"));
            // Cut: the weld tab leaves the open project, the rest stays.
            Assert.Equal(0L, Scalar("select count(*) from WeldLines"));
            Assert.Equal("BL-1", Scalar("select line_name from ThreadLines"));
        }

        [Fact]
        public void BulkChangeGivesEveryPieceOfAPipeTheNewPipe()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0, 120.0, 60.0 });
            SqlUtils.executeNonQuery("update WeldPieces set pipe_type_gid = 'T-Other' where gid = 'P3';");
            // The row the bulk edit page hands on: the piece whose pipe is changed, as it lists it.
            System.Data.DataRow row = SqlUtils.read("select p.*, c.name as pipe_name from WeldPieces p join components c on c.gid = p.pipe_type_gid where p.gid = 'P1'").Rows[0];
            var change = new BulkChange.BulkChangeInfo(row, "pipe_name", "", table.weldOutlet.TableName) { newComponentGid = "T-Pipe40" };
            new BulkChange(change);
            Assert.Equal("P1:T-Pipe40,P2:T-Pipe40,P3:T-Other", Scalar("select group_concat(gid || ':' || pipe_type_gid) from (select * from WeldPieces order by gid)"));
        }

        [Fact]
        public void AutoSplitCutsAPieceLongerThanThePipeStockAndKeepsTheCutsInPlace()
        {
            Projects.New();
            Projects.WeldLine(new[] { 400.0, 100.0 });
            // The coupling that joins the cut pieces is asked for once per pipe type.
            Wizard.Answer = (page, args) => { table.config.FitSub = "T-Coup"; table.config.FitCom = "T-Coupling"; };
            Assert.Equal(1, AutoSplitWeld.Process(Guid.NewGuid().ToString()));
            Wizard.Answer = null;
            Assert.Equal(vListWizard.vWizard.eWizardPage.p80_PickACoupling, Wizard.Opened.Last());
            Assert.Equal("1:252.0,2:148.0,3:100.0", Scalar("select group_concat(piece_id || ':' || length) from (select * from WeldPieces where deleted_at is null order by piece_id)"));
            Assert.Equal(-1, AutoSplitWeld.Process(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void AutoSplitKeepsAnOutletAtThePipeStartAndTheOutletsFollowTheirPieces()
        {
            Projects.New();
            Projects.WeldLine(new[] { 400.0, 100.0 }, (1, 0), (2, 60));
            Wizard.Answer = (page, args) => { table.config.FitSub = "T-Coup"; table.config.FitCom = "T-Coupling"; };
            Assert.Equal(1, AutoSplitWeld.Process(Guid.NewGuid().ToString()));
            Wizard.Answer = null;
            Assert.Equal("1:0.0,3:60.0", Scalar("select group_concat(piece_id || ':' || run_length) from (select * from WeldOutLets where deleted_at is null and component_gid = 'T-Tee' order by piece_id)"));
        }

        [Fact]
        public void AutoSplitOfAThreadLineKeepsItsPiecesInOrder()
        {
            Projects.New();
            // A note left empty, as the takeoff import leaves it, and a piece after the long one.
            SqlUtils.executeNonQuery("insert into ThreadLines (gid, line_name) values ('T1', 'BL-1');" +
                "insert into ThreadPieces (gid, line_gid, piece_id, diameter_id, end_prep, length, pipe_type_gid, notes) values ('TP1', 'T1', 1, 7, 'TT', 400, 'T-Pipe10', null), ('TP2', 'T1', 2, 7, 'TT', 100, 'T-Pipe10', '');");
            Wizard.Answer = (page, args) => { table.config.FitSub = "T-Coup"; table.config.FitCom = "T-Coupling"; };
            Assert.Equal(1, AutoSplitThread.Process(Guid.NewGuid().ToString()));
            Wizard.Answer = null;
            Assert.Equal("1:252.0,2:148.0,3:100.0", Scalar("select group_concat(piece_id || ':' || length) from (select * from ThreadPieces where deleted_at is null order by piece_id)"));
        }

        [Fact]
        public void MovingThreadMakeOnFittingsLeavesTheFittingsThatAreNotMadeOn()
        {
            Projects.New();
            // The second piece's end fitting is not made on; its start fitting is.
            SqlUtils.executeNonQuery("insert into ThreadLines (gid, line_name) values ('T1', 'BL-1');" +
                "insert into ThreadPieces (gid, line_gid, piece_id, diameter_id, end_prep, length, pipe_type_gid, component_gid, component_part_gid, make_on, component_part_gid_start, makeon_start) values " +
                "('TP1', 'T1', 1, 7, 'TT', 100, 'T-Pipe10', 'T-Coupling', 'T-Coupling-2', 'Y', '', 'N'), ('TP2', 'T1', 2, 7, 'TT', 100, 'T-Pipe10', 'T-Coupling', 'T-Coupling-2', 'N', 'T-Coupling-2', 'Y');");
            Assert.Equal(2, new MoveMakeOn().CopyThreadMakeOnToLooseAndReplace());
            Assert.Equal(2L, Scalar("select count(*) from LooseParts"));
            Assert.Equal("TP1::N:N,TP2:T-Coupling-2:N:N", Scalar("select group_concat(gid || ':' || component_part_gid || ':' || make_on || ':' || makeon_start) from (select * from ThreadPieces order by gid)"));
        }

        [Fact]
        public void CuttingAColourLeavesTheOtherLinesInTheProject()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0 });
            SqlUtils.executeNonQuery("update WeldPieces set color_name = 'Red';insert into ThreadLines (gid, line_name) values ('T1', 'BL-1');");
            string copy = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N") + " red.vlist");

            CopyColor.split(new List<string> { "Red" }, true, copy);
            Assert.Equal("ML-1", Databases.Scalar(copy, "select group_concat(line_name) from WeldLines"));
            Assert.Equal(0L, Databases.Scalar(copy, "select count(*) from ThreadLines"));
            // The cut takes the red line; the thread line, which has no pieces yet, stays.
            Assert.Equal(0L, Scalar("select count(*) from WeldLines"));
            Assert.Equal("BL-1", Scalar("select line_name from ThreadLines"));
        }

        [Fact]
        public void APartMappingOfAnotherSizeIsAdded()
        {
            Projects.New();
            table.mapParts.add("", "TEE", "1", "", "", "");
            table.mapParts.add("", "TEE", "2", "", "", "");
            Assert.Equal("1,2", Scalar("select group_concat(size) from (select size from map_parts where class_name = 'TEE' order by size)"));
        }

        [Fact]
        public void TheDrillOfAnImportedOneHoleOutletIsListedWithItsMapping()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into lanvozo_mainData (fitting_sizes, fitting) values ('025x030', 'ONEHOL DRILL 0.30');" +
                "insert into map_parts (gid, component_part_gid, owner, size, class_name) values ('M-Drill', 'T-Tee-2x1', 'U', '', 'DRILL 0.30');");
            Assert.Contains(" DRILL 0.30", table.mapParts.readPartsImport().Rows.Cast<System.Data.DataRow>().Select(r => (string)r["import_name"]));
        }

        [Fact]
        public void ALocationWithNoOwnerIsDeleted()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into locations (gid, name, owner) values ('Loc-1', 'Branch', null);");
            table.locations.delete(table.locations.read().Select("gid = 'Loc-1'")[0]);
            Assert.Null(Scalar("select name from locations where gid = 'Loc-1'"));
        }

        [Fact]
        public void AnUnmappedPipeTypeIsOfferedAgainWithoutAnotherBlankMapping()
        {
            Projects.New();
            Assert.True(table.map.addPipe("Sch99"));
            Assert.True(table.map.addPipe("Sch99"));
            Assert.Equal(1L, Scalar("select count(*) from map where type_name = 'Sch99'"));
        }

        [Fact]
        public void MappingAPipeForTheExportKeepsItsImportMapping()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0 });
            SqlUtils.executeNonQuery("insert into map_pipeType (gid, pipe_type, component_gid, owner, import_type) values ('S1', 'SCH10', 'T-Pipe10', 'U', 'slic');");
            // As the export mapping page does: the listed row of the pipe gets the picked type.
            table.mapPipeType.updatePipeTypes(table.mapPipeType.readPipeTypesExport().Rows[0], "Sch 10");
            Assert.Equal("slic:SCH10,lanvozo:Sch 10", Scalar("select group_concat(import_type || ':' || pipe_type) from (select * from map_pipeType where owner = 'U' order by import_type desc)"));
        }

        [Fact]
        public void RenumberClosesGapsInPieceNumbers()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0, 120.0, 120.0 });
            SqlUtils.executeNonQuery("update WeldPieces set piece_id = 5 where gid = 'P2'; delete from WeldPieces where gid = 'P1';");
            List<ReNumber.LineIssue> issues = ReNumber.GetWeldIssues();
            Assert.Equal("ML-1", Assert.Single(issues).LineName);
            ReNumber.RenumberLines(issues);
            Assert.Equal("P3:1,P2:2", Scalar("select group_concat(gid || ':' || piece_id) from (select * from WeldPieces order by piece_id)"));
            Assert.Empty(ReNumber.GetWeldIssues());
        }

        /// <summary>The weld pieces page's write of a fitting picked on the keypad, copied to run without the page, which WPF can't make here.</summary>
        static string UpdateMultipleColumns(object page, System.Data.DataRow r1, string tableName, string field, string lineGid, string newValue, string transactionId) => throw new NotImplementedException("reverse patch");

        [Fact]
        public void ANewFittingOnAnOutletKeepsItsPositionAndNoFittingClearsIt()
        {
            HarmonyLib.Harmony.ReversePatch(HarmonyLib.AccessTools.Method(typeof(vList.frames.frameWeldPieces), "updateMultipleColumns"), new HarmonyLib.HarmonyMethod(typeof(JobTests), nameof(UpdateMultipleColumns)));
            Projects.New();
            Projects.WeldLine(new[] { 120.0 }, (1, 60));
            System.Data.DataRow row = SqlUtils.read("select component_gid, component_part_gid, '' as fitting_sizes, fitting_pos, '' as fitting_pos_key from WeldOutLets").Rows[0];
            UpdateMultipleColumns(null, row, table.weldOutlet.TableNameOutlets, "component_gid", "O1", "T-Coupling", Guid.NewGuid().ToString());
            Assert.Equal("T-Coupling::U", Scalar("select component_gid || ':' || component_part_gid || ':' || fitting_pos from WeldOutLets"));
            UpdateMultipleColumns(null, row, table.weldOutlet.TableNameOutlets, "component_gid", "O1", configNameSpace.config_vList.OINoFitting, Guid.NewGuid().ToString());
            Assert.Equal("0", Scalar("select fitting_pos from WeldOutLets"));
        }

        [Fact]
        public void ThePipeKeypadHasAKeyForEachPipeOfTheWeldPieces()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0, 120.0 });
            SqlUtils.executeNonQuery("update WeldPieces set pipe_type_gid = 'T-Pipe40' where gid = 'P2';");
            table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldPipe);
            var pad = table.componentKeyPad.dPad;
            Assert.Equal(new[] { "PDB- Sch 10 Black", "PDB- Sch 40 Black" }, new[] { "Current0", "Current1" }.Where(pad.ContainsKey).Select(key => pad[key].desc));
        }

        [Fact]
        public void TheWeldCheckListsAnOutletEndingAPieceAndAnUnknownPipe()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0, 120.0 }, (1, 60), (2, 60));
            SqlUtils.executeNonQuery("update WeldPieces set pipe_type_gid = 'no-such-pipe' where gid = 'P2';");
            table.weldLines.read(true);
            Validate.validateWeldLines();
            // The last outlet ends a piece, so it needs a fitting that may stand there; the second
            // piece's pipe is no component of the project.
            Assert.Equal("ML-1.1.1:" + (int)Messages.eNumber.eOutletNotAtEndingOfLine + ",ML-1.2.2:" + (int)Messages.eNumber.eInvalidPipeDiameter,
                Scalar("select group_concat(line_name || ':' || eid) from (select * from messages order by line_name)"));
        }

        [Fact]
        public void AHangerMatchListsAPartAddedByHand()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into HangerLines (gid, line_name) values ('H1', 'H-1');");
            table.hangers.CurrentLineIdGid = "H1";
            // A part added by hand is stored with no component.
            table.hangers.insertSelectedPart("T-Coupling-2", false, false);
            SqlUtils.executeNonQuery("update HangerParts set length = 12;");
            var match = new vList.Dialogs.MatchGroup { MatchCount = 2, LineType = "Hanger", Lines = new() { new() { LineGid = "H1" } } };
            Assert.Equal("2 matching Hanger lines (1'0 )", match.DisplayText);
        }

        [Fact]
        public void DuplicatingAPieceOrAnOutletChangesOnlyItsOwnLine()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0, 120.0 }, (1, 60), (2, 60));
            SqlUtils.executeNonQuery("insert into WeldLines (gid, line_name) values ('L2', 'ML-2');insert into WeldPieces (gid, line_gid, piece_id, diameter_id, length) values ('Q2', 'L2', 2, 7, 120);insert into WeldOutLets (gid, weld_piece_gid, piece_id, outlet_id, run_length) values ('R2', 'Q2', 2, 1, 60);");
            table.weldOutlet.duplicate(SqlUtils.read("select * from WeldPieces where gid = 'P1'").Rows[0], "H");
            Assert.Equal("O2:3,R2:2", Scalar("select group_concat(gid || ':' || piece_id) from (select * from WeldOutLets where gid in ('O2', 'R2') order by gid)"));
            // The copy of an outlet is found under the id that is handed back.
            string copy = table.weldOutlet.duplicateOutlet("P2", "O2", 2);
            Assert.Equal(3L, Scalar($"select outlet_id from WeldOutLets where gid = '{copy}'"));
        }

        [Fact]
        public void ANewLineNameFollowsTheHighestNumberOfItsSeries()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into WeldLines (gid, line_name) values ('L1', 'ML-1'), ('L19', 'ML-19'), ('L20', 'ML-20');");
            Assert.Equal("ML-21", utils.nextLineName("WeldLines", "L19"));
            Assert.Equal("2000", utils.incrementLastCharacter("1999"));
        }

        [Fact]
        public void RedoAfterANewEditDoesNotBringBackTheUndoneEdit()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0 });
            UnDo.CurrentTab = "Weld";
            Update.saveNowProject("WeldLines", "notes", "first", " where gid='L1'");
            UtilityFunctions.manager.undo("Weld");
            Update.saveNowProject("WeldLines", "notes", "second", " where gid='L1'");
            UtilityFunctions.manager.redo("Weld");
            UnDo.CurrentTab = "";
            Assert.Equal("second", Scalar("select notes from WeldLines"));
        }
    }
}
