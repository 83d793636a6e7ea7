using System.Data.SQLite;
using Calculations;
using CleanAgentAssistant.helpers;
using DesignManagerData;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>The project file as a whole: its bill of materials, its schema upgrade and its calculation run.</summary>
    public class ProjectTests
    {
        [Fact]
        public void TheBillOfMaterialsListsTheCylindersNozzlesAgentAndTheKitForEachCylinder()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.plant.FlaschenArtikelnummer = 889113;
            table.plant.FlaschenAnzahl = 3;
            Project.Execute("insert into Duesen (DNr, RP_ein, Artikelnummer, Raum, Raumteil) values (1, 3, 889062, 'Room 1', 'Main'), (2, 4, 889062, 'Room 1', 'Main');" +
                "update Duesen set Bezeichnung='Nozzle 180 20 mm', Nennweite=20, Typ='180';" +
                "insert into Duesenauslegung (Duesennr, Rohrpunkt) values (1, 3), (2, 4)");
            table.nozzle.read(true);
            EvraRen.table.init("1230");
            EvraRen.table.productCatalog.createBillOfMaterial();

            var bom = EvraRen.table.productCatalog.bom.ToDictionary(b => b.partNumber, b => b.qty);
            Assert.Equal("3", bom["889113"]);
            Assert.Equal("2", bom["889062"]);
            Assert.EndsWith(ConvertMetricImperialCAA.convertMetricImperialCAA.strLbL, bom["AGENT-1230"]);
            // Three 16 inch cylinders: a bracket and a discharge hose each, two releases with their
            // hoses and four adapters for the cylinders after the first.
            foreach (var (part, qty) in new[] { ("BRACKET-16", "3"), ("DISCHARGE-16", "3"), ("CHECKVALVE", "3"), ("ACT-HOSE", "2"), ("ACT-ADAPTER", "4"), ("ACT-RELEASE", "2"), ("SIGN-1230", "1") })
                Assert.Equal(qty, bom[part]);
            Assert.False(bom.ContainsKey("SWIVEL-16"));
        }

        [Fact]
        public void AReducersPartNumberEndsWithItsOrificeInThousandthsOfAnInch()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            // A 2.5 mm orifice feeding a DN 50 pipe is 0.098 in.
            Project.Execute("insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values (1, 2, 25, 2.5, 0, 906), (2, 3, 50, 1, 0, 903)");
            EvraRen.table.init("1230");
            Assert.EndsWith("-0098", table.pipe.getReducers()["2"].partNumber);
        }

        [Fact]
        public void TheNozzleCatalogueGivesTheInnerDiameterInInches()
        {
            // An inert agent's catalogue, then the 1230 one: the first nozzle of each is 13.5 mm inside.
            Project.New();
            foreach (var (agent, partNumber) in new[] { ("rbNitrogenPR", 889136), ("rb1230", 889061) })
            {
                table.systemConfig.set(agent);
                table.nozzleType.read();
                Assert.Equal(0.53, (double)table.nozzleType.dt.Select("ArtNr = " + partNumber)[0]["D_i"], 2);
            }
        }

        [Fact]
        public void APlacedNozzleKeepsItsPartNumberAndSprayAngle()
        {
            Project.New();
            table.vikingRevitElements.read();
            // As the nozzle placement records a new nozzle at node 4.
            table.vikingRevitElements.Update(30, "Nozzle 180", 4, VikingRevitElements.NoEndNode, 0, 0, "", 0, -1, 1, "Room 1|Main", 2.5, 889062, "", 180, 0, 10, 5, 10);
            table.vikingRevitElements.write();
            table.vikingRevitElements.getExistingNozzle(4, 15, out long partNumber, out long sprayAngle, out _, out _);
            Assert.Equal((889062L, 180L), (partNumber, sprayAngle));
        }

        [Fact]
        public void InMetricUnitsAPipeIsNamedByItsNominalDiameter()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            foreach (var (end, size) in new[] { (2, 50), (3, 80) })
                Project.Execute($"insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values (1, {end}, {size}, 1, 0, 903);" +
                    $"insert into RohrnetzEx (RP_ein, RP_aus, Ausrichtung) values (1, {end}, 6); insert into Massenstrom (RP_ein, RP_aus) values (1, {end})");
            ConvertMetricImperialCAA.convertMetricImperialCAA.setImperialMetric(false, false);
            try
            {
                table.pipe.read();
            }
            finally
            {
                ConvertMetricImperialCAA.convertMetricImperialCAA.setImperialMetric(true, false);
            }
            Assert.Equal(new[] { " 50", " 80" }, table.pipe.dt.Select("", "RP_aus").Select(r => (string)r["NennweiteText"]));
        }

        [Fact]
        public void AnOlderProjectFileGetsTheNewTablesAndColumnsWhenOpened()
        {
            string file = Project.Folder + Guid.NewGuid().ToString("N") + ".mxdm";
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ProgramData", "vInert", "templates", "empty1230V2.mxdm"), file);
            using (var old = new SQLiteConnection("Data Source=" + file + ";Version=3;"))
            {
                old.Open();
                new SQLiteCommand("create table viking (Projekt_Id INTEGER PRIMARY KEY, show140Ltanks INTEGER, show30Ltanks INTEGER, bom_lockout_valve INTEGER);" +
                    "insert into viking values (1, 0, 1, 1)", old).ExecuteNonQuery();
            }
            SQLiteConnection.ClearAllPools();

            Assert.Equal(0, table.open(file, ConfigData.designManagerDatPath));
            Assert.Equal("1,0,0,0,0", Project.Scalar("select show140LTanks||','||show30LTanks||','||bom_lockout_valve||','||includeRefillAdapter||','||bom_reserve from viking"));
            Assert.Equal(6L, Project.Scalar("select count() from sqlite_master where name in ('vikingBOM','selneRix','vikingRevitElements','vikingScreenshots','vikingStorage','viking')"));
            Assert.Equal(1L, Project.Scalar("select count() from pragma_table_info('viking') where name='cf_manifold'"));
        }

        [Fact]
        public void TheCalculationRunsTheDesignManagerAndReportsItsErrorList()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            fileManager.saveProject();
            using var ended = new ManualResetEventSlim();
            designManager.calculationProgressDelegate progress = step => { if (step == -1) ended.Set(); };
            designManager.calculationProgressEvent += progress;
            try
            {
                designManager.run(new ZoneArgs(-1, ""));
                Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                designManager.calculationProgressEvent -= progress;
            }

            Assert.Equal(eCalcStatus.errors, designManager.calcState);
            table.errorList.setRow(table.errorList.dt.Rows[0]);
            Assert.Equal(1L, table.errorList.ErrId);
            Assert.StartsWith("No calculation engine is present", (string)table.errorList.dt.Rows[0]["ErrText"]);
        }
    }
}
