using Calculations;
using ConvertMetricImperialCAA;
using System.Data;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>The design calculations, on a new project with one room of 10 x 5 x 3 m (150 m³).</summary>
    public class CalculationTests
    {
        private const double Volume = 150;

        /// <summary>Agent mass (kg) as the design rules give it, before the altitude factor and rounding.</summary>
        private static double Mass(double specificVolume, double concentration, bool halocarbon) =>
            Volume / specificVolume * (halocarbon ? concentration / (100 - concentration) : Math.Log(100 / (100 - concentration)));

        private static double RoundedUp(double kg) => Math.Ceiling(kg * 10) / 10;

        [Fact]
        public void TheRoomTakesTheAgentQuantityOfItsVolumeAndConcentration()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.room.CheckForConcentrationChange(5.9);
            double expected = RoundedUp(Mass(0.0664 + 0.000274 * 21, 5.9, true));
            Assert.Equal(convertMetricImperialCAA.KgToLb(expected), table.room.TotalAgentQty, 2);

            // An inert agent takes the logarithmic rule, at its own specific volume.
            table.systemConfig.set("rbNitrogenPR");
            table.room.CheckForConcentrationChange(40);
            expected = RoundedUp(Mass(0.79968 + 0.00293 * 21, 40, false));
            Assert.Equal(convertMetricImperialCAA.KgToLb(expected), table.room.TotalAgentQty, 2);
            Assert.Equal(convertMetricImperialCAA.M3toF3(Volume), table.room.TotalVolume, 2);
        }

        [Fact]
        public void AltitudeLowersTheQuantityStepByStepAndTheMassIsRoundedUp()
        {
            Project.WithRoom("rbArgonPR", 10, 5, 3);
            double raw = Mass(0.56119 + 0.0020545 * 21, 40, false);

            // 1000 m is on the 914.4 m step (0.89); below the lowest step the factor stays 1.11.
            foreach (var (altitude, factor) in new[] { (0.0, 1.0), (1000.0, 0.89), (-1000.0, 1.11) })
            {
                table.plant.HoeheNNNoConvert = altitude;
                double lb = calculation.volume.calculate(Volume, 40);
                Assert.Equal(convertMetricImperialCAA.KgToLb(RoundedUp(raw * factor), false), lb, 6);
            }
            Assert.Equal(0, calculation.volume.calculate(0, 40));
        }

        [Fact]
        public void EachAgentHasItsOwnSpecificVolume()
        {
            Project.New();
            foreach (var (agent, expected) in new[] { ("rb1230", 0.0664 + 0.000274 * 20), ("rbArgonPR", 0.56119 + 0.0020545 * 20),
                ("rbNitrogenCF", 0.79968 + 0.00293 * 20) })
            {
                table.systemConfig.set(agent);
                Assert.Equal(expected, SpecificVolume.spez_vol(20), 9);
            }
        }

        [Fact]
        public void IG541PressureReliefTakesTheConcentrationRangeOfAnInertGas()
        {
            Project.New();
            table.systemConfig.set("rb1230");
            // The nozzle catalogue holds no IG541 nozzle, which ends the pick after the ranges are set.
            try { table.systemConfig.set("rbIG541PR"); } catch (Exception) { }
            Assert.Equal((1.0, 99.0), (table.systemConfig.MinConcentration, table.systemConfig.MaxConcentration));
        }

        [Fact]
        public void TheCylinderCountCoversTheAgentLessTheKeptBackFillAndTheResidual()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            double lb = table.room.TotalAgentQty;

            // 80 L at 1.2 kg/L, less the 15 % kept back (maxContainerFill 85) and the 0.5 kg residual.
            double usable = Math.Floor(convertMetricImperialCAA.KgToLb(96, true)) * 0.85 - convertMetricImperialCAA.KgToLb(0.5, true);
            Assert.Equal((int)Math.Ceiling(lb / usable), calculation.container.quantity(889113));
            // A 10 inch cylinder is always one.
            Assert.Equal(1, calculation.container.quantity(889109));

            // Inert cylinders: the agent in kg over each cylinder's nominal fill (23.5 kg at 80 L, 300 bar).
            table.systemConfig.set("rbNitrogenPR");
            Assert.Equal((int)Math.Ceiling(convertMetricImperialCAA.LbToKg(table.room.TotalAgentQty) / 23.5), calculation.container.quantity(4001044));
        }
    
        [Fact]
        public void TheVentAreaIsTheLargerOfTheUnderAndOverPressureAreas()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.vent.read("Room 1");
            Assert.Equal("", new CalcVent().doit());

            // 200 Pa each way at 50 % humidity: the pressures corrected for humidity, scaled to the
            // 4.2 % / 10 s reference, per 1000 ft³.
            double c = table.vent.konzentration, t = table.plant.Ausbringzeit, psf = convertMetricImperialCAA.paToPsf(200);
            double under = 148.8 * (c / 4.2) * (10 / t) * Math.Pow(psf / ((1.6809 - 1.7919 * 0.5) * 0.97), -0.9692);
            double over = 20.41 * (c / 4.2) * (10 / t) * Math.Pow(psf / ((0.8056 + 0.5115 * 0.5) * 1.01), -0.9677);
            double area = table.velriRix.VentSafteyFactor * convertMetricImperialCAA.M3toF3(Volume) / 1000 * Math.Max(under, over);
            Assert.Equal(convertMetricImperialCAA.Inch2toCm2(area), table.vent.XX_pos, 2);
            Assert.Equal(0, table.vent.MaxCalcOverVal);

            // An existing vent gives the pressures the room would see.
            table.vent.leckageflaeche = 500;
            Assert.Equal("", new CalcVent().doit());
            Assert.True(table.vent.MaxCalcUnderVal > 0 && table.vent.MaxCalcOverVal > 0);
        }

        [Fact]
        public void TheInertVentClearsTheNegativeAreaOfEveryRoom()
        {
            Project.WithRoom("rbArgonPR", 10, 5, 3);
            table.vent.read("Room 1");
            table.vent.XX_neg = 12;
            Assert.Equal("", new CalcInertVent().doit());
            Assert.Equal(0, table.vent.XX_neg);
        }

        [Fact]
        public void TheResidualConcentrationAndOxygenFollowTheAgentDischargedIntoEachRoom()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            Project.Execute("insert into Duesen (DNr, RP_ein, Raum, Raumteil) values (1, 3, 'Room 1', 'Main');" +
                "insert into Duesenauslegung (Duesennr, Rohrpunkt, Austrag_LM) values (1, 3, 40)");
            table.plant.HoeheNNNoConvert = 1200;
            table.room.allRoomsResidualOxygen();

            // One room takes all the agent in the cylinders; at 1200 m the gas takes 1/0.863 more room.
            double agent = Math.Round(table.plant.FlaschenAnzahl * table.flask.get_max_fill(table.flask.Volumen), convertMetricImperialCAA.decimalPts_lb);
            double share = agent * SpecificVolume.spez_vol(21) / (0.885 + (0.83 - 0.885) / 0.5 * 0.2) / Volume;
            DataRow room = table.room.dtResidualOxygen.Rows[0];
            Assert.True(agent > 0);
            Assert.Equal(Math.Round(100 - 100 * Math.Exp(-share), 2), (double)room["tNormAgent"], 6);
            Assert.Equal(Math.Round(20.9 * Math.Exp(-share), 2), (double)room["tNormO2"], 6);
            Assert.True((double)room["tMaxAgent"] > (double)room["tNormAgent"]);
        }

        [Fact]
        public void ARoomWithoutNozzlesOfItsOwnTakesItsShareOfTheStoredAgent()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            Project.Execute("insert into Duesen (DNr, RP_ein, Raum, Raumteil) values (1, 3, 'Room 2', 'Main');" +
                "insert into Duesenauslegung (Duesennr, Rohrpunkt, Austrag_LM) values (1, 3, 40);" +
                "update Raumteile set qsp = 20; update selneRix set qsp = 20");
            table.room.allRoomsResidualOxygen();

            // The zone's only room takes all of the stored agent, as if the nozzle were its own.
            double agent = Math.Round(table.plant.FlaschenAnzahl * table.flask.get_max_fill(table.flask.Volumen), convertMetricImperialCAA.decimalPts_lb);
            double share = agent * SpecificVolume.spez_vol(21) / Volume;
            Assert.Equal(Math.Round(100 - 100 * Math.Exp(-share), 2), (double)table.room.dtResidualOxygen.Rows[0]["tNormAgent"], 6);
        }
    }
}
