using Xunit;
using static BelsaVia.ConvertMetricImperial;

namespace BelsaVia.Tests
{
    // ConvertMetricImperial is process-wide state, so all its tests live in this one class.
    public class ConvertMetricImperialTests
    {
        public ConvertMetricImperialTests()
        {
            decimalPts_ft = 1;
            decimalPts_lb = 2;
        }

        [Fact]
        public void Metric_converts_stored_imperial_values_and_back()
        {
            setImperialMetric(false);

            Assert.Equal(50.8, InchtoMm(2));
            Assert.Equal(2, MmToInch(50.8));
            Assert.Equal(32.8, MtoF(10));
            Assert.Equal(10, FtoM(32.8084), 6);
            Assert.Equal(2.2, KgToLb(1));
            Assert.Equal(1, LbToKg(2.2046225), 6);
            Assert.Equal(68, CtoF(20));
            Assert.Equal(20, FtoC(68), 6);
            Assert.Equal(37.85, gpmToLpm(10));
            Assert.Equal(10, lpmToGpm(37.85));
            Assert.Equal(1, MmToFeet(304.8));
            // Without a kPa setting metric pressure is bar.
            Assert.Equal(14.5, barToPsi(1));
            Assert.Equal(1, psiToBar(14.503), 6);
            // Listed k-factors map to their nominal metric value, others are converted.
            Assert.Equal(25.8, kFactor_ImperialToMetricNominal(7.4));
            Assert.Equal(80.7, kFactor_ImperialToMetricNominal(5.6));
            Assert.Equal(5.6, kFactor_MetricToImperial(80.7));
        }

        [Fact]
        public void Imperial_leaves_values_as_they_are_unless_a_conversion_is_forced()
        {
            setImperialMetric(true);

            Assert.Equal(2, InchtoMm(2));
            Assert.Equal(10, MtoF(10));
            Assert.Equal(68, CtoF(68));
            Assert.Equal(2.2, KgToLb(1, forceConvert: true));
            Assert.Equal(2, MmToInch(50.8, true, alwaysConvert: true));
        }

        [Fact]
        public void Unit_labels_follow_the_system()
        {
            setImperialMetric(true);
            Assert.Equal(new[] { "in", "ft", "lb", "°F", "psi", "gpm", "gpm/ft²" }, new[] { strInch, strFeet, strLb, strDegrees, strPsi, strGpm, strGpmFt2 });

            setImperialMetric(false);
            Assert.Equal(new[] { "mm", "m", "kg", "°C", "bar", "lpm", "mm/min" }, new[] { strInch, strFeet, strLb, strDegrees, strPsi, strGpm, strGpmFt2 });
        }

        [Fact]
        public void Pressure_is_formatted_with_the_bar_places_in_metric_and_the_callers_format_otherwise()
        {
            setImperialMetric(false);
            Assert.True(isBar);
            Assert.Equal("N3", pressureFormat());
            Assert.Equal(3, pressureDecimalPlaces());
            Assert.Equal(1.23456.ToString("N3"), formatPressure(1.23456, "N1"));

            setImperialMetric(true);
            Assert.False(isBar);
            Assert.Equal(1.23456.ToString("N1"), formatPressure(1.23456, "N1"));
            Assert.Equal(2, pressureDecimalPlaces());
        }

        [Fact]
        public void Changing_the_system_raises_one_event()
        {
            setImperialMetric(true);
            var seen = new List<long>();
            massSystemChangedEventDelegate handler = seen.Add;
            massSystemChangedEvent += handler;
            try
            {
                setImperialMetric(false);
                setImperialMetric(false);
                setImperialMetric(true, createEvent: false);
            }
            finally
            {
                massSystemChangedEvent -= handler;
            }

            Assert.Equal(new long[] { (long)MassSystemType.Metric }, seen);
            Assert.True(isImperial);
        }

        [Fact]
        public void Nominal_pipe_sizes_map_between_mm_feet_and_inch()
        {
            foreach (long mm in dMmToInch.Keys)
                Assert.Equal(mm, mapFToMM(mapMMtoF(mm)));

            Assert.Equal(25, mapFToMM(0.08));
            Assert.Equal(0, mapFToMM(1.0));
            Assert.Equal("1½", mapMmToInch(40));
            Assert.Equal("?", mapMmToInch(41));
            Assert.Equal(32, mapInchToMM("1¼"));
            Assert.Equal(0, mapInchToMM("7"));
        }
    }
}
