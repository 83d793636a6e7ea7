using System.Data;
using System.Data.SQLite;
using BelsaVia;
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using DesignManagerData;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>Rooms and their spaces (RoomData) and the zones of a multi-zone system (SelneRix).</summary>
    public class RoomTests
    {
        [Fact]
        public void RoomsAndSpacesAreCreatedRenamedAndDeletedWithTheirTotals()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.room.createRoom("Room 1", "Raised floor", 10, 5, 0.5, 2, -1, true, 0);
            Assert.Equal(convertMetricImperialCAA.M3toF3(175), table.room.TotalVolume, 2);
            Assert.Equal(convertMetricImperialCAA.KgToLb((double)Project.Scalar("select sum(Q) from Raumteile")), table.room.TotalAgentQty, 1);
            Assert.Equal(2 + convertMetricImperialCAA.LbToKg(Calculations.calculation.volume.calculate(25, table.room.Konzentration)) * table.plant.FaktorMengenauslegung,
                (double)Project.Scalar("select Q from Raumteile where Bezeichnung='Raised floor'"), 6);

            table.room.setRow(table.room.dt.Rows[0]);
            table.room.duplicateCurrentRoom();
            table.room.renameRoom("Room 2", "Main", "Server room");
            var messages = new List<string>();
            MessageEvent.messageEventDelegate heard = (text, level) => messages.Add(text);
            MessageEvent.messageEvent += heard;
            table.room.renameRoom("Server room", "Main", "Room 1");
            MessageEvent.messageEvent -= heard;
            Assert.Equal(new[] { "The room Room 1 exists already." }, messages);
            Assert.Equal(new[] { "Room 1", "Server room" }, table.room.allRooms());
            Assert.Equal(convertMetricImperialCAA.M3toF3(325), table.room.TotalVolume, 2);

            table.room.renameRoomSpace("Room 1", "Raised floor", "Floor void");
            table.room.deleteRoom("Server room", "Main");
            Assert.Equal(new[] { "Room 1|Main", "Room 1|Floor void" }, table.room.allRoomsParts(false));
            Assert.Equal(1L, Project.Scalar("select count() from Druckausgleich"));
            Assert.Equal("", IntegrityCheck.check());
            Assert.Equal(convertMetricImperialCAA.M3toF3(175), table.room.TotalVolume, 2);
        }

        [Fact]
        public void EachZoneIsCalculatedInItsOwnFileAndItsResultsComeBack()
        {
            Project.WithRoom("rbNitrogenPR", 10, 5, 3);
            table.room.createRoom("Room 2", "Main", 4, 5, 3, 0, -1, true, 0);
            long[] zones = ((string)Project.Scalar("select group_concat(id) from (select id from selneRix order by id)")).Split(',').Select(long.Parse).ToArray();
            Assert.Equal(2, zones.Length);
            // A supply pipe with one branch to each room's nozzle.
            Project.Execute("insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge) values (1, 2, 25, 3), (2, 3, 20, 4), (2, 4, 20, 5);" +
                "insert into Duesen (DNr, RP_ein, Raum, Raumteil) values (1, 3, 'Room 1', 'Main'), (2, 4, 'Room 2', 'Main');" +
                "insert into Duesenauslegung (Duesennr, Rohrpunkt) values (1, 3), (2, 4);" +
                $"update selneRix set nodes='3', requested_containers=3 where id={zones[0]}; update selneRix set nodes='4', requested_containers=5 where id={zones[1]}");
            table.selneRix.read();
            Assert.True(table.selneRix.isMultiZone);

            Assert.Equal(0, table.selneRix.buildMxdmForZoneId(zones[0], "Zone A"));
            var args = new ZoneArgs(zones[0], "Zone A");
            using (var zone = new SQLiteConnection("Data Source=" + args.ZoneFilePath + ";Version=3;"))
            {
                zone.Open();
                object Read(string sql) => new SQLiteCommand(sql, zone).ExecuteScalar();
                Assert.Equal("Room 1", Read("select group_concat(Raum) from Raeume"));
                Assert.Equal("2,3", Read("select group_concat(RP_aus) from (select RP_aus from Rohrnetz order by RP_aus)"));
                Assert.Equal(1L, Read("select count() from Duesen"));
                Assert.Equal(3L, Read("select FlaschenAnzahl from Anlagendaten"));
                // What the calculation writes into the zone file: each nozzle at its pipe point, with its discharge.
                new SQLiteCommand("update Duesenauslegung set Rohrpunkt=3, Austrag_LM=12.5; insert into ErrorList (Idx, ErrContext, ErrId, ErrText, ErrTyp) values (0, 1, 10020, 'Nozzle pressure low', 1)", zone).ExecuteNonQuery();
            }
            SQLiteConnection.ClearAllPools();

            Assert.Equal(0, table.selneRix.postCalcFixZones(args));
            Assert.Equal(12.5, Project.Scalar("select Austrag_LM from Duesenauslegung where Rohrpunkt=3"));
            Assert.Equal(0.0, Project.Scalar("select Austrag_LM from Duesenauslegung where Rohrpunkt=4"));
            Assert.Equal("Nozzle pressure low", Project.Scalar($"select ErrText from ErrorList_{zones[0]}"));
            Assert.Equal(5L, Project.Scalar("select FlaschenAnzahl from Anlagendaten"));
        }

        [Fact]
        public void APipeAddedAtANodeJoinsThatNodesZone()
        {
            Project.WithRoom("rbNitrogenPR", 10, 5, 3);
            table.room.createRoom("Room 2", "Main", 4, 5, 3, 0, -1, true, 0);
            foreach (var (start, end) in new[] { (1, 2), (2, 3), (2, 4) })
                Project.Execute($"insert into Rohrnetz (RP_ein, RP_aus, Nennweite, Laenge, Component, SystemPart) values ({start}, {end}, 20, 4, 0, 903); insert into RohrnetzEx (RP_ein, RP_aus, Ausrichtung) values ({start}, {end}, 6); insert into Massenstrom (RP_ein, RP_aus) values ({start}, {end})");
            Project.Execute("update selneRix set nodes='3' where id=(select min(id) from selneRix); update selneRix set nodes='4' where id=(select max(id) from selneRix)");
            table.selneRix.read();
            table.pipe.read();
            // The pipe to node 4, of the other zone, is the current row.
            table.pipe.setRow(table.pipe.dt.Select("RP_aus = 4")[0]);
            int node = table.pipe.insertWithValues(3, 1, 20, 6);
            Assert.Equal("3," + node, Project.Scalar("select nodes from selneRix where id=(select min(id) from selneRix)"));
        }

        [Fact]
        public void TheZonesTakeTheirCylindersWhereTheDecimalPointIsAComma()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Project.WithRoom("rb1230", 10, 5, 3);
                double fill = table.flask.get_max_fill(table.flask.Volumen);
                Assert.NotEqual(Math.Floor(fill), fill);
                Assert.Equal(fill, Project.Scalar("select container_fill from selneRix"));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
