using System.Data;
using vCalc.Calculations;
using vCalc.helpers;
using vCalcData;
using static vCalcData.Messages;

namespace vCalc.Tests
{
    public class ProjectTests
    {
        static List<eNumber> Logged() =>
            SqlUtils.read("select eid from messages").Rows.Cast<DataRow>().Select(r => (eNumber)Convert.ToInt32(r[0])).ToList();

        [Fact]
        public void NewProjectIsSavedUnderANameAndOpensAgain()
        {
            string scratch = Projects.New();
            Assert.Equal(configNameSpace.configHA.vCalcWorkFolder() + "new.vdb", scratch);
            Assert.Equal(62.4, table.projectInformation.DensityNoWrite, 6);
            Assert.True(File.Exists(configNameSpace.configHA.userComponentPath()));
            table.projectInformation.ProjectName = "Warehouse 7";

            string saved = Projects.Folder + Guid.NewGuid().ToString("N") + ".vdb";
            Projects.SaveAs = saved;
            Assert.Equal(0, fileManager.saveAsProject(false));
            Assert.Equal(saved, fileManager.prjFileName);
            Assert.Equal("Warehouse 7", table.projectInformation.ProjectName);

            // The scratch project is no longer the open one, so closing asks nothing.
            int shown = TestSupport.Screen.Shown.Count;
            Assert.Equal(0, fileManager.close(false));
            Assert.False(fileManager.projectIsOpen);
            Assert.Equal(shown, TestSupport.Screen.Shown.Count);

            Assert.Equal(0, fileManager.openProject(true, saved));
            Assert.Equal("Warehouse 7", table.projectInformation.ProjectName);
        }

        [Fact]
        public void SavingOverTheOpenProjectIsRefused()
        {
            string path = Projects.Open();
            Projects.SaveAs = path;

            Assert.Equal(1, fileManager.saveAsProject(false));
            Assert.Contains(TestSupport.Screen.Shown, m => m.StartsWith("You are trying to save the current project under its existing name."));
            Assert.Equal(path, fileManager.prjFileName);
        }

        [Fact]
        public void ClosingTheScratchProjectAsksForANameAndCancelKeepsItOpen()
        {
            string scratch = Projects.New();
            TestSupport.Screen.Answer = System.Windows.Forms.DialogResult.Cancel;
            try
            {
                Assert.Equal(1, fileManager.close(false));
            }
            finally
            {
                TestSupport.Screen.Answer = System.Windows.Forms.DialogResult.OK;
            }
            Assert.Equal(scratch, fileManager.prjFileName);
        }

        [Fact]
        public void CancelAtTheScratchProjectsPromptStopsOpeningAnotherFile()
        {
            string scratch = Projects.New();
            string other = Projects.Folder + Guid.NewGuid().ToString("N") + ".vdb";
            File.Copy(configNameSpace.configHA.HAData + "emptyProject.vdb", other);
            Projects.SaveAs = other;
            TestSupport.Screen.Answer = System.Windows.Forms.DialogResult.Cancel;
            try
            {
                Assert.Equal(1, fileManager.openProject());
            }
            finally
            {
                TestSupport.Screen.Answer = System.Windows.Forms.DialogResult.OK;
            }
            Assert.Equal(scratch, fileManager.prjFileName);
        }

        [Fact]
        public void NoToANewProjectKeepsTheScratchProject()
        {
            string scratch = Projects.New();
            TestSupport.Screen.Answer = System.Windows.Forms.DialogResult.No;
            try
            {
                Assert.Equal(1, fileManager.newProject());
            }
            finally
            {
                TestSupport.Screen.Answer = System.Windows.Forms.DialogResult.OK;
            }
            Assert.True(File.Exists(scratch));
            Assert.Equal(scratch, fileManager.prjFileName);
        }

        [Fact]
        public void AFileThatIsNoProjectIsNotOpened()
        {
            string path = Projects.Folder + Guid.NewGuid().ToString("N") + ".vdb";
            File.WriteAllText(path, "not a database");

            Assert.Equal(1, fileManager.openProject(true, path));
            Assert.False(fileManager.projectIsOpen);
        }

        [Fact]
        public void AWholeProjectPassesValidation()
        {
            Projects.Open(Projects.Network);

            Assert.Equal(0, Validate.validation());
            Assert.Empty(Logged());
        }

        // Each check before a solve, in order, with the input it rejects; the first check that
        // fails stops the validation with its own message.
        [Theory]
        [InlineData(eNumber.eDarcyWiesbachDensity, "update project set calctype=1, density=0")]
        [InlineData(eNumber.eUnassignedNodesStart, "update pipes set start=-1 where id=3")]
        [InlineData(eNumber.eStaticLtResidual, "update src set static_pressure=50")]
        [InlineData(eNumber.eCfactorRoughness, "update pipes set cfactor=0 where id=2")]
        [InlineData(eNumber.eDuplicateStartEndNodes, "insert into pipes (id, start, \"end\", diameter, cfactor, roughness, size_id, display_id) values (4, 21, 30, 2.157, 120, 0.00015, 4, 4)")]
        [InlineData(eNumber.ePipeDiameter, "update pipes set diameter=0 where id=2")]
        [InlineData(eNumber.eSupplyIsNotAStartNode, "update src set node=30")]
        [InlineData(eNumber.eNoDesignArea, "delete from design_areas")]
        [InlineData(eNumber.eSprinklerKFactor, "update sprinklers set kfactor=0 where node=31")]
        [InlineData(eNumber.eFixedFlowUnassigned, "insert into fixed_flows (node, flow) values (-1, 50)")]
        [InlineData(eNumber.ePRVUnassigned, "insert into prv (node, max_pressure) values (-1, 60)")]
        [InlineData(eNumber.eCurveNoPoints, "update pipes set curves='no-such-curve' where id=2")]
        [InlineData(eNumber.eComponentUnknown, "update pipes set components_ids='1' || char(9) || 'no-such-component' where id=2")]
        public void EachCheckRejectsItsBadInput(eNumber expected, string bad)
        {
            Projects.Open(Projects.Network, bad);

            Assert.Equal(1, Validate.validation());
            Assert.Equal(expected, Logged().First());
        }

        [Fact]
        public void TheCalculationStopsAtTheLicenceWithoutSolving()
        {
            Projects.Open(Projects.Network, "update sprinklers set real_flow=20, pressure=12");

            Assert.Equal(eCalcStatus.notAuthorized, hydraulicCalculation.run(eCalcType.NoPeak));
            Assert.Equal(new[] { eNumber.eCalcNotAuthorized }, Logged());
            Assert.Equal(20.0, Projects.Scalar(fileManager.prjFileName, "select real_flow from sprinklers where node=30"));
        }

        [Fact]
        public void AProjectWithALoggedMessageAndResultsOpensAgain()
        {
            string path = Projects.Open(Projects.Network, Projects.Results);
            hydraulicCalculation.run(eCalcType.NoPeak);
            Assert.Equal(0, fileManager.close(false));

            Assert.Equal(0, fileManager.openProject(true, path));
            Assert.Equal(path, fileManager.prjFileName);
            Assert.Equal(new[] { eNumber.eCalcNotAuthorized }, Logged());
        }

        // The safety margin's elevation term: the remote (lowest pressure) sprinkler 10 ft above the supply.
        [Fact]
        public void TheRemoteSprinklerStandsItsElevationAboveTheSupply()
        {
            Projects.Open(Projects.Network, Projects.Results, "update pipes set end_elevation=10 where id=3");

            Assert.Equal(4.33, table.results.srcToRemoteDifference, 6);
        }

        // Print draws each design area's supply plot (PNG) into the project for the report program.
        [Fact]
        public void PrintStoresTheDesignAreasPlotBeforeItStartsTheReportProgram()
        {
            string path = Projects.Open(Projects.Network, Projects.Results);

            IconToolBar.Print();

            byte[] png = Convert.FromBase64String((string)Projects.Scalar(path, "select plot_image from design_area_info where id=1"));
            Assert.Equal("\x89PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
            Assert.StartsWith("Could not find vCalcReports.exe", TestSupport.Screen.Shown.Last());
        }

        // The tags placed in Revit stay in the project when the tag list is read and saved again.
        [Fact]
        public void StoredTagsAreKeptByASaveAfterARead()
        {
            string path = Projects.Open("insert into tags (key, tag_id) values ('40' || char(9) || '7', 40)");

            table.tags.read();
            table.tags.save();

            Assert.Equal(1L, Projects.Scalar(path, "select count(*) from tags where tag_id=40"));
        }

        // A metric project shows elevations in metres and stores them in feet: reversing a pipe
        // swaps its stored ends, 0 and 10 ft.
        [Fact]
        public void ReversingAPipeInAMetricProjectStoresItsElevationsInFeet()
        {
            string path = Projects.Open(Projects.Network, "update pipes set end_elevation=10 where id=3");
            // The calculation that a change starts ends in a window of messages: calculations are
            // switched off, as the program's own setting does.
            hydraulicCalculation.setDisableCalcsNoEvent(true);
            BelsaVia.ConvertMetricImperial.setImperialMetric(false);
            try
            {
                table.pipes.flipColumns(false);

                Assert.Equal(10.0, Projects.Scalar(path, "select start_elevation from pipes where id=3"));
                Assert.Equal(0.0, Projects.Scalar(path, "select end_elevation from pipes where id=3"));
            }
            finally
            {
                BelsaVia.ConvertMetricImperial.setImperialMetric(true);
                hydraulicCalculation.setDisableCalcsNoEvent(false);
            }
        }

        // A metric project shows every simplified section in metric units, also past a size
        // without a metric name and an empty pump effect.
        [Fact]
        public void EverySimplifiedSectionOfAMetricProjectIsConverted()
        {
            Projects.Open(Projects.Network, Projects.Results, "update sizes2 set metric_desc=null where id=4; update pipes_simple set pump_effect=null where start=20");
            BelsaVia.ConvertMetricImperial.setImperialMetric(false);
            try
            {
                Assert.Equal(3, table.simplePipes.read());

                Assert.Equal(new[] { 41.0, 21, 20 }.Select(f => BelsaVia.ConvertMetricImperial.gpmToLpm(f, true)), table.simplePipes.dt.Rows.Cast<DataRow>().Select(r => (double)r["flow"]));
            }
            finally
            {
                BelsaVia.ConvertMetricImperial.setImperialMetric(true);
            }
        }

        // A deleted node's name is free again: given to a fixed flow or PRV, it names a new node
        // that the project holds.
        [Fact]
        public void ANameGivenAfterItsNodeWasDeletedNamesANewNode()
        {
            string path = Projects.Open(Projects.Network);
            hydraulicCalculation.setDisableCalcsNoEvent(true);
            try
            {
                table.nodeNames.delete(31);

                long node = table.nodeNames.setNodeName("S2");

                Assert.NotEqual(31, node);
                Assert.Equal(node, Projects.Scalar(path, "select node from node_names where node_name='S2'"));
            }
            finally
            {
                hydraulicCalculation.setDisableCalcsNoEvent(false);
            }
        }

        // A subcategory can't take a name that its category already holds.
        [Fact]
        public void RenamingASubcategoryToANameItsCategoryHoldsIsRefused()
        {
            string path = Projects.Open("insert into category_members (gid, category_gid, name, owner) values ('m1', 'c1', 'Steel', 'U'), ('m2', 'c1', 'Copper', 'U')");

            Assert.Equal("", table.categoryMember.RenameCategoryMember("m2", "Steel"));
            Assert.Equal("Copper", Projects.Scalar(path, "select name from category_members where gid='m2'"));
            Assert.StartsWith("The category already exists.", TestSupport.Screen.Shown.Last());
        }

        // With the user's component database not there, only the project's parts change; the
        // deletion is still recorded for a later merge.
        [Fact]
        public void ASubcategoryDeletedWithoutTheUsersComponentsIsStillRecorded()
        {
            string path = Projects.Open("insert into category_members (gid, category_gid, name, owner) values ('m1', 'c1', 'Steel', 'U')");
            table.vCalcUserComponentSqlConnection.Close();

            table.categoryMember.read("m1");
            table.categoryMember.delete("m1");

            Assert.Null(Projects.Scalar(path, "select gid from category_members where gid='m1'"));
            Assert.Equal("category_members", Projects.Scalar(path, "select table_name from deleted_gids where gid='m1'"));
        }

        [Fact]
        public void BehindTheLicenceTheSolverStandInReportsThatNoSolverIsPresent()
        {
            string path = Projects.Open(Projects.Network);
            Assert.Equal(0, Validate.validation());

            Assert.Equal(-1, hydraulicCalculation.adv_solve((int)table.projectInformation.CalculationIterations, path, hydraulicCalculation.solveData));
        }
    

        [Fact]
        public void TheDesktopProgramStopsAtTheRegistrationCheck()
        {
            // No registration here: the check refuses, and the program asks WPF's current
            // application, which a test has none of, to end it before any upgrade or window.
            var start = typeof(vCalc.App).GetMethod("Application_Startup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            TestSupport.Screen.Shown.Clear();
            Exception end = Record.Exception(() => start.Invoke(System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(vCalc.App)), new object[] { null, null }));

            Assert.IsType<NullReferenceException>(end?.InnerException);
            Assert.Contains(TestSupport.Screen.Shown, text => text.Contains("registration information is missing"));
        }
    }
}
