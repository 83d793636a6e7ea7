using Calculations;
using CleanAgentAssistant.helpers;
using RevitCmdNameSpace;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>What the program tells the user, and leaves, when the design cannot go on.</summary>
    public class ErrorPathTests
    {
        [Fact]
        public void APipeCannotBeTracedIntoAProjectWithoutVolume()
        {
            Project.New();
            TestSupport.Screen.Shown.Clear();
            xRevitDM.tracePipe("");
            Assert.Equal(new[] { ZenbeRel.res.Str("Please define a volume before tracing pipe") }, TestSupport.Screen.Shown);
        }

        [Fact]
        public void TheVentIsNotCalculatedForAConcentrationOutsideTheStandard()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.vent.read("Room 1");
            table.vent.XX_neg = 12;
            table.vent.konzentration = 6.5;
            Assert.Equal("For FSSA vent calculations, the concentration must be >=4.2% and <=6%", new CalcVent().doit());
            Assert.Equal(0, table.vent.XX_neg);
            Assert.Equal(0, table.vent.XX_pos);
        }

        [Fact]
        public void TheErrorsLeftByTheCalculationAreCounted()
        {
            Project.New();
            Project.Execute("insert into ErrorList (Idx, ErrContext, ErrId, ErrText, ErrTyp) values (0, 4, 5, 'Pipe too long', 1)");
            Assert.Equal("There are 1 errors", table.errorList.getErrorCount(false)[0L]);
        }

        [Fact]
        public void AShortSectionBetweenTwoTeesIsReported()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            // The supply, a tee at node 2 (up and down) and, 0.2 m above it, a tee at node 3 (left and right).
            foreach (var (start, end, direction, length) in new[] { (0, 1, 6, "1"), (1, 2, 6, "1"), (2, 3, 8, "0.2"), (2, 4, 2, "1"), (3, 5, 4, "1"), (3, 6, 6, "1") })
                Project.Execute($"insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values ({start}, {end}, 25, {length}, 0, 903);" +
                    $"insert into RohrnetzEx (RP_ein, RP_aus, Ausrichtung) values ({start}, {end}, {direction}); insert into Massenstrom (RP_ein, RP_aus) values ({start}, {end})");
            table.pipe.read();
            Assert.True(pipeValidate.validate());
            Assert.Equal("Pipe section between tees is too short", table.pipe.dt.Select("RP_ein = 2 and RP_aus = 3")[0]["Error"]);
        }

        [Fact]
        public void ANodeThatWouldRepeatAPipeIsNeitherKeptNorUndone()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            foreach (int start in new[] { 1, 3 })
                Project.Execute($"insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values ({start}, 2, 25, 1, 0, 903);" +
                    $"insert into RohrnetzEx (RP_ein, RP_aus, Ausrichtung) values ({start}, 2, 6); insert into Massenstrom (RP_ein, RP_aus) values ({start}, 2)");
            table.pipe.read();
            rollback.Clear();
            table.pipe.setRowUniqueId("3-2");
            table.pipe.setFieldValue("LaengeText", "10");
            table.pipe.setFieldValue("RP_ein", "1");
            Assert.Equal(3L, table.pipe.RP_ein);
            // The one step to undo is the length.
            rollback.Undo();
            Assert.Equal(1.0, Project.Scalar("select Laenge from Rohrnetz where RP_ein = 3"));
        }

        [Fact]
        public void APipeMissingFromTheCatalogueLeavesNoStepToUndo()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            Project.Execute("insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values (1, 2, 25, 1, 0, 903);" +
                "insert into RohrnetzEx (RP_ein, RP_aus, Ausrichtung) values (1, 2, 6); insert into Massenstrom (RP_ein, RP_aus) values (1, 2)");
            table.pipe.read();
            rollback.Clear();
            table.pipe.setRowUniqueId("1-2");
            table.pipe.setFieldValue("LaengeText", "10");
            // No catalogue pipe has a nominal diameter of 999.
            table.pipe.insertPipe(2, 3, 1, 999, 6, 0, 903, -1);
            rollback.Undo();
            Assert.Equal(1.0, Project.Scalar("select Laenge from Rohrnetz where RP_ein = 1"));
        }

        [Fact]
        public void WithoutAReducerTheReducerHasItsDefaults()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.pipe.getReducer(out double orifice, out long sizeMM);
            Assert.Equal((0.0, 20L), (orifice, sizeMM));
        }

        [Fact]
        public void ACalculationWhoseZoneCannotBeFixedAfterwardsEndsWithErrors()
        {
            // No room, so no zone for the calculation's results to be put back into.
            Project.New();
            CalculateToTheEnd();
            Assert.Equal(eCalcStatus.errors, designManager.calcState);
        }

        [Fact]
        public void ACalculationWhoseProgramCannotStartEndsWithErrors()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            string program = table.config.designManagerExePath;
            File.Move(program, program + ".away");
            try
            {
                CalculateToTheEnd();
            }
            finally
            {
                File.Move(program + ".away", program);
            }
            Assert.Equal(System.Data.ConnectionState.Open, table.dbProject.State);
            Assert.Equal(eCalcStatus.errors, designManager.calcState);
        }

        [Fact]
        public void ACancelledCalculationLeavesTheProjectAsItWas()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            string program = table.config.designManagerExePath;
            File.Move(program, program + ".away");
            // The program writes its work file, then is still running when the user cancels.
            File.WriteAllText(program, $"#!/bin/sh\n'{program}.away' \"$@\"\nexec sleep 60\n");
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            designManager.CancelCalculation = true;
            try
            {
                CalculateToTheEnd();
            }
            finally
            {
                designManager.CancelCalculation = false;
                File.Move(program + ".away", program, true);
            }
            Assert.Equal(0L, Project.Scalar("select count() from ErrorList"));
            Assert.Equal(eCalcStatus.outofDate, designManager.calcState);
        }

        [Fact]
        public void ANetworkThatCannotBeCheckedIsNotReportedFreeOfErrors()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            Project.Execute("insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values (0, 1, 25, 1, 0, 903), (1, 2, 25, 1, 0, 903)");
            table.pipe.read();
            // No containers yet, so there is no manifold to check; another program holds the project file.
            table.plant.FlaschenAnzahl = 0;
            using var other = new System.Data.SQLite.SQLiteConnection("Data Source=" + fileManager.prjFileName + ";Version=3;");
            other.Open();
            new System.Data.SQLite.SQLiteCommand("begin exclusive", other).ExecuteNonQuery();
            table.dbProject.DefaultTimeout = 0;
            Assert.True(pipeValidate.validate());
        }

        /// <summary>Saves the project and runs its calculation as the wizard does, up to the run's last progress step (-1).</summary>
        private static void CalculateToTheEnd()
        {
            fileManager.saveProject();
            using var ended = new ManualResetEventSlim();
            designManager.calculationProgressDelegate progress = step => { if (step == -1) ended.Set(); };
            designManager.calculationProgressEvent += progress;
            try
            {
                designManager.run(new DesignManagerData.ZoneArgs(-1, ""));
                Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                designManager.calculationProgressEvent -= progress;
            }
        }

        [Fact]
        public void AGeneratedManifoldKeepsItsLengthWhereTheDecimalPointIsAComma()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Project.WithRoom("rb1230", 10, 5, 3);
                table.plant.FlaschenAnzahl = 2;
                Project.Execute("insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values (1, 2, 50, 0, 1021, 904)");
                table.pipe.updateManifoldLength(10);
                Assert.True(table.pipe.validateManifoldLength(out string msg, out _, out _), msg);
                Assert.Equal(3.05, Project.Scalar("select Laenge from Rohrnetz where Component = 1021"));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AClassBHazardThatTheFileDoesNotHoldGivesNoConcentration()
        {
            Project.New();
            table.systemConfig.set("rbArgonPR");
            var nozzle = SystemConfiguration.Nozzle.currentNozzleInfo;
            SystemConfiguration.Nozzle.currentNozzleInfo = SystemConfiguration.Nozzle.dNozzleInfo[SystemConfiguration.Nozzle.eNozzleAgent.VN_AR_PR];
            try
            {
                var discharge = SystemConfiguration.Nozzle.currentNozzleInfo.Discharge180;
                Assert.Equal(45.2, discharge.getDischarge(SystemConfiguration.FireClass.eClass.B));
                SystemConfiguration.ClassBConcentration.CurrentClassBHazzard = 23;
                Assert.Equal(0, discharge.getDischarge(SystemConfiguration.FireClass.eClass.B));
            }
            finally
            {
                SystemConfiguration.ClassBConcentration.CurrentClassBHazzard = 22;
                SystemConfiguration.Nozzle.currentNozzleInfo = nozzle;
            }
        }

        [Fact]
        public void WithoutACylinderTheBillOfMaterialsStaysEmpty()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.plant.FlaschenArtikelnummer = 0;
            TestSupport.Screen.Shown.Clear();
            EvraRen.table.init("1230");
            EvraRen.table.productCatalog.createBillOfMaterial();
            Assert.Empty(EvraRen.table.productCatalog.bom);
            Assert.Contains(TestSupport.Screen.Shown, text => text.Contains("Could not find clyinder"));
        }
    }
}
