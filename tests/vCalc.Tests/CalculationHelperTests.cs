using vCalc.Managers;
using vCalcData;
using vCalcUtils;

namespace vCalc.Tests
{
    public class CalculationHelperTests
    {
        [Fact]
        public void SystemVolumeTotalsWetAndDryPipeByScheduleAndDiameter()
        {
            var pipes = new[]
            {
                new PipeVolumeInput { ScheduleKey = "s40", ScheduleName = "Schedule 40", DiameterName = "1\"", DiameterInches = 1, PipeLengthFeet = 10 },
                new PipeVolumeInput { ScheduleKey = "s40", ScheduleName = "Schedule 40", DiameterName = "2\"", DiameterInches = 2, PipeLengthFeet = 10, IsDry = true },
                new PipeVolumeInput { ScheduleKey = "NONE", ScheduleName = "", DiameterName = "1\"", DiameterInches = 1, PipeLengthFeet = 10 },
                null,
            };

            SystemVolumeResultSet result = SystemVolumeCalculator.Calculate(pipes, 1);

            double oneInchTenFeet = Math.PI * (1 / 24.0) * (1 / 24.0) * 10 * SystemVolumeCalculator.GallonsPerCubicFoot;
            Assert.Equal(3, result.PipeCount);
            Assert.Equal(2 * oneInchTenFeet, result.Totals[0].WetVolume, 6);
            Assert.Equal(4 * oneInchTenFeet, result.Totals[0].DryVolume, 6);
            Assert.Equal(new[] { "", "Schedule 40" }, result.BySchedule.Select(r => r.ScheduleName));
            Assert.Equal(new[] { 1.0, 1.0, 2.0 }, result.ByScheduleAndDiameter.Select(r => r.DiameterSort));
        }

        [Fact]
        public void SprinklerFilterFindsMixturesAndDropsTheUncheckedGroups()
        {
            var sprinklers = new Dictionary<long, sprinklerInfo>
            {
                [1] = new sprinklerInfo(1, 5.6, SprinklerOrientation.Upright, 0.0833),
                [2] = new sprinklerInfo(2, 5.6, SprinklerOrientation.Pendent, 0.0833),
                [3] = new sprinklerInfo(3, 8.0, SprinklerOrientation.Pendent, 0.0833),
                [4] = new sprinklerInfo(4, 5.6, SprinklerOrientation.Unknown, 0.0833),
            };

            SprinklerMixtureResult mixture = SprinklerFilterHelper.DetectMixtures(sprinklers);

            Assert.True(mixture.HasOrientationMixture);
            Assert.Equal(new[] { "Upright", "Pendent" }, mixture.OrientationGroups.Select(g => g.Label));
            Assert.Equal(new[] { "K5.6", "K8.0" }, mixture.KFactorGroups.Select(g => g.Label));
            Assert.False(mixture.HasDiameterMixture);

            mixture.OrientationGroups.Single(g => g.Label == "Upright").IsChecked = false;
            mixture.KFactorGroups.Single(g => g.Label == "K8.0").IsChecked = false;
            Assert.Equal(new long[] { 2, 4 }, SprinklerFilterHelper.ApplyFilter(sprinklers, mixture).Keys.OrderBy(k => k));
        }

        [Fact]
        public void SprinklersOfOneKindAreNoMixture()
        {
            var sprinklers = new Dictionary<long, sprinklerInfo>
            {
                [1] = new sprinklerInfo(1, 5.6, SprinklerOrientation.Pendent, 0.0833),
                [2] = new sprinklerInfo(2, 5.64, SprinklerOrientation.Unknown, 0.0833),
            };

            SprinklerMixtureResult mixture = SprinklerFilterHelper.DetectMixtures(sprinklers);

            Assert.False(mixture.HasOrientationMixture || mixture.HasKFactorMixture);
            Assert.Equal(2, SprinklerFilterHelper.ApplyFilter(sprinklers, mixture).Count);
        }

        // Ticks at 100, 200 and 400 gpm, each one segment of the axis, laid out on a plot with the series.
        static HydraulicAxis LaidOutAxis(params OxyPlot.Series.Series[] series)
        {
            var axis = new HydraulicAxis { Position = OxyPlot.Axes.AxisPosition.Bottom, Minimum = 0, Maximum = 300, segments = 3, baseGPM = 100 };
            axis.tickWidth[100] = 1;
            axis.tickWidth[200] = 1;
            axis.tickWidth[400] = 1;
            var model = new OxyPlot.PlotModel();
            model.Axes.Add(axis);
            model.Axes.Add(new OxyPlot.Axes.LinearAxis { Position = OxyPlot.Axes.AxisPosition.Left, Minimum = 0, Maximum = 100 });
            foreach (var s in series)
                model.Series.Add(s);
            OxyPlot.SvgExporter.ExportToString(model, 600, 400, false);
            return axis;
        }

        [Fact]
        public void HydraulicAxisSpreadsEachFlowTickOverItsWidth()
        {
            HydraulicAxis axis = LaidOutAxis();
            double At(double gpm) => axis.Transform(gpm) - axis.Transform(0);

            Assert.Equal(-1, axis.Transform(-5));
            Assert.Equal(0.5, At(50) / At(100), 6);                       // linear below the first tick
            Assert.Equal(At(100), At(200) - At(100), 6);                  // each tick one segment wide
            Assert.Equal(0.5, (At(300) - At(200)) / (At(400) - At(200)), 6); // half way between 200 and 400
        }
        [Fact]
        public void TheTrackerReadsFlowAndPressureBackThroughTheAxis()
        {
            // The supply falls with the 1.85 power of flow over the first segment, then straight.
            var supply = new HydraulicSeries();
            supply.Points.AddRange(new[] { new OxyPlot.DataPoint(0, 80), new OxyPlot.DataPoint(100, 60), new OxyPlot.DataPoint(400, 0) });
            HydraulicAxis axis = LaidOutAxis(supply);

            OxyPlot.DataPoint At(double gpm) => supply.GetNearestPoint(new OxyPlot.ScreenPoint(axis.Transform(gpm), 0), true).DataPoint;

            Assert.Equal(50, At(50).X, 6);
            Assert.Equal(80 - 20 * Math.Pow(0.5, 1.85), At(50).Y, 6);
            Assert.Equal(300, At(300).X, 6);
            Assert.Equal(20, At(300).Y, 6);
            Assert.Null(supply.GetNearestPoint(new OxyPlot.ScreenPoint(axis.Transform(50), 0), false));
        }

        [Fact]
        public void ClearingACellsErrorsRemovesTheMessagesLoggedForItsRowAndColumnOnly()
        {
            Projects.Open();
            table.messages.log(Messages.eNumber.eSprinklerKFactor, "sprinklers", 1, "kfactor", "K-factor is zero");
            table.messages.log(Messages.eNumber.eSprinklerMinFlow, "sprinklers", 1, "min_flow", "Minimum flow is zero");

            table.messages.clearCellErrors("1", "kfactor");

            Assert.Equal("min_flow", SqlUtils.read("select group_concat(\"column\") from messages where rec_id = 1").Rows[0][0]);
        }

        [Fact]
        public void TheCitySupplyFallsWithThe1Point85PowerOfFlowToItsRunOut()
        {
            Projects.Open("update src set static_pressure=80, residual_pressure=60, residual_flow=200");

            Assert.Equal(80, table.results.getCity(0), 6);
            Assert.Equal(60, table.results.getCity(200), 6);
            Assert.Equal(80 - 20 * Math.Pow(0.5, 1.85), table.results.getCity(100), 6);
            Assert.Equal(0, table.results.getCity(1000));

            // The plot's supply curve ends where the pressure reaches zero, short of the axis' end.
            plot.createPlotModel();
            var city = (OxyPlot.Series.LineSeries)plot.plotModel.Series.Single(s => s.Title == "City Water Supply");
            Assert.Equal(200 * Math.Pow(4, 1 / 1.85), city.Points.Last().X, 3);
            Assert.Equal(0, city.Points.Last().Y);
        }
    }
}
