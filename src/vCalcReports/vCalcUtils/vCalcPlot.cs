/*
 * Draws the hydraulic graph of water supply against system demand for the report and exports it as
 * a PNG. createPlotModel reads the current results and supply from vCalcDataReports.table, builds
 * the city supply curve, the demand curves and any extra result series, and stores the finished
 * model in the static plotModel. getPng and getBase64 export that stored model, so createPlotModel
 * must run first, and each new run replaces the model. HydraulicAxis is the flow axis:
 * createPlotModel fills its tick list and tick widths, and its Transform places tick ii at a
 * distance proportional to ii^1.85. The pressure axis is a plain LinearAxis whose bounds are
 * rounded to whole unit steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using vCalcUtils;
using ZenbeRel;
using vCalc.helpers;
using BelsaVia;
using configNameSpace;

namespace vCalcUtils
{
    public static class plot
    {
        /// <summary>
        /// This is null until createPlotModel first runs.
        /// </summary>
        public static PlotModel plotModel { get; private set; }

        public static void createPlotModel()
        {
            double pressure = vCalcDataReports.table.results.systemPressure;
            double safetyPressure = vCalcDataReports.table.results.hoseAllowance;
            double activeDemand = vCalcDataReports.table.results.activeDemand;
            double totalDemand = vCalcDataReports.table.results.totalDemand;

            // In the tracker text, {1} and {3} are the axis titles and {2} and {4} the X and Y
            // values, each shown with up to two decimals.
            var mainSeries = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("System Demand"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Blue
            };
            // The demand curve starts at zero flow at srcToRemoteDifference, rises to system
            // pressure at active demand, then runs flat out to total demand.
            mainSeries.Points.Add(new DataPoint(0, vCalcDataReports.table.results.srcToRemoteDifference));
            mainSeries.Points.Add(new DataPoint(activeDemand, pressure));
            mainSeries.Points.Add(new DataPoint(totalDemand, pressure));

            var pumpEffect = vCalcDataReports.table.results.pumpEffect;

            var separateSeries = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("System Demand w/o Pump"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Blue
            };
            separateSeries.Points.Add(new DataPoint(0, vCalcDataReports.table.results.srcToRemoteDifference));
            // Adds pumpEffect back at active demand to show the pressure needed without the pump.
            // It has only two points, with no flat segment.
            separateSeries.Points.Add(new DataPoint(activeDemand, pressure + pumpEffect));

            var sourceSeries = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("City Water Supply"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Green
            };
            sourceSeries.Points.Add(new DataPoint(0, vCalcDataReports.table.supply.StaticPressure));
            // A point is added only when getCity is positive, so a flow at which the supply has no
            // pressure left gets no point.
            var currentCityPressure = vCalcDataReports.table.results.getCity(activeDemand);
            if (currentCityPressure > 0) {
                sourceSeries.Points.Add(new DataPoint(activeDemand, currentCityPressure));
            }
            currentCityPressure = vCalcDataReports.table.results.getCity(totalDemand);
            if (currentCityPressure > 0) {
                sourceSeries.Points.Add(new DataPoint(totalDemand, currentCityPressure));
            }

            plotModel = new PlotModel();
            var legend = new Legend { LegendPosition = LegendPosition.RightTop };
            plotModel.Legends.Add(legend);

            var xAxis = new HydraulicAxis
            {
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Minimum = 0,
                Position = AxisPosition.Bottom,
                AxislineStyle = LineStyle.Solid,
                Title = res.Str("Flow ") + ConvertMetricImperial.strGpm
            };
            xAxis.MajorTicks.Add(0);
            // The first step is 100 passed through gpmToLpm, then it doubles until eight steps
            // cover totalDemand. With a step of 100 and totalDemand 1500, it becomes 200 and the
            // axis maximum becomes 1600.
            xAxis.baseGPM = ConvertMetricImperial.gpmToLpm(100, true);
            while (totalDemand > xAxis.baseGPM * 8) {
                xAxis.baseGPM*= 2;
            }
            xAxis.Maximum = xAxis.baseGPM * 8;
            // Ends the supply curve at the right edge if the city still has pressure there;
            // otherwise it ends where the supply pressure reaches zero.
            if (vCalcDataReports.table.results.getCity(xAxis.Maximum) > 0) {
                sourceSeries.Points.Add(new DataPoint(xAxis.Maximum, vCalcDataReports.table.results.getCity(xAxis.Maximum)));
            }
            else
            {
                // Solves static − k·Q^1.85 = 0, where k = (static − residual) / residualFlow^1.85.
                // For example, static 80 and residual 60 at flow 1000 give Q = 1000·4^(1/1.85) ≈
                // 2116.
                var q2 = Math.Pow(vCalcDataReports.table.supply.StaticPressure / ((vCalcDataReports.table.supply.StaticPressure - vCalcDataReports.table.supply.ResidualPressure) / Math.Pow(vCalcDataReports.table.supply.ResidualFlow, 1.85)), 1.0 / 1.85);
                sourceSeries.Points.Add(new DataPoint(q2, 0));
            }

            // Tick 1 gets width 1 without adding to segments, because segments already starts at
            // 1. The widths telescope, so tick ii ends at ii^1.85 segments and the total is 8^1.85
            // ≈ 46.85; tick 2, for example, has width 2^1.85 − 1 ≈ 2.605.
            for (var ii = 1; ii <= 8; ii++) {
                var v = xAxis.baseGPM * ii;
                xAxis.MajorTicks.Add(v);
                if (ii == 1) {
                    xAxis.tickWidth[v] = 1;
                    continue;
                }
                xAxis.tickWidth[v] = Math.Pow(ii, 1.85) - Math.Pow(ii - 1, 1.85);
                xAxis.segments += xAxis.tickWidth[v];
            }

            plotModel.Axes.Add(xAxis);

            // <-------------- Y axis-------------->
            double minY = 0;
            // The axis goes below zero only for negative pressure when the pump is not validly
            // included or a safety allowance exists. The magnitude is rounded up to whole steps of
            // 25 (imperial), 2.5, or 250 with kPa, so −30 imperial gives −50.
            if ((!vCalcDataReports.table.results.validPumpInclusion && pressure < 0) || (safetyPressure > 0 && pressure < 0))
            {
                if (ConvertMetricImperial.isMetric)
                {
                    minY = Math.Ceiling(Math.Abs(pressure) / (configCommon.ShowKPA == 1 ? 250.0 : 2.5)) * (configCommon.ShowKPA == 1 ? -250.0 : -2.5);
                }
                else
                {
                    minY = Math.Ceiling(Math.Abs(pressure) / 25.0) * -25.0;
                }
            }

            // The top of the axis must clear both the driving pressure and the static pressure.
            var maxPressure = vCalcDataReports.table.results.drivingPressure;
            
            if (maxPressure < vCalcDataReports.table.supply.StaticPressure)
            {
                maxPressure = vCalcDataReports.table.supply.StaticPressure;
            }

            double maxY;   
            // Below the threshold the top is fixed at 100, 10 or 1000. Otherwise it is the next
            // whole step above the peak plus one more step, so a peak of 130 imperial gives 175.
            if (maxPressure < ConvertMetricImperial.psiToBar(100))
            {
                if (ConvertMetricImperial.isMetric)
                {
                    maxY = 10;
                    if (configCommon.ShowKPA == 1)
                    {
                        maxY *= 100;
                    }
                }
                else
                {
                    maxY = 100;
                }
            }
            else
            {
                if (ConvertMetricImperial.isMetric)
                {
                    maxY = (Math.Ceiling(maxPressure / (configCommon.ShowKPA == 1 ? 250.0 : 2.5)) + 1) * (configCommon.ShowKPA == 1 ? 250.0 : 2.5);
                }
                else
                {
                    maxY = (Math.Ceiling(maxPressure / 25.0) + 1) * 25.0;
                }
            }

            plotModel.Axes.Add(
                new LinearAxis
                {
                    Position = AxisPosition.Left,
                    Title = res.Str("Pressure ") + ConvertMetricImperial.strPsi.ToUpper(),
                    Minimum = minY,
                    Maximum = maxY,
                    MajorStep = ConvertMetricImperial.isMetric ? (configCommon.ShowKPA == 1 ? 100 : 1) : 25,
                    MinorTickSize = 0,
                    IsZoomEnabled = false,
                    IsPanEnabled = false
                });

            // The supply curve is added first; the demand curves chosen below follow it.
            plotModel.Series.Add(sourceSeries);

            // With a validly included pump that is not excluded, the without-pump curve is always
            // shown. The with-pump main curve is then shown only when safetyPressure > 0, and it
            // is renamed and recolored. If the pump merely has a positive effect, the main curve
            // is only renamed; otherwise it is shown as built.
            if (vCalcDataReports.table.results.validPumpInclusion && vCalcDataReports.table.projectInformation.Exclude_pump == 0)
            {
                plotModel.Series.Add(separateSeries);
                if (safetyPressure > 0)
                {
                    plotModel.Series.Add(mainSeries);
                    mainSeries.Title = "System Demand w/ Pump";
                    mainSeries.Color = OxyColors.Salmon;
                }

            } else if (vCalcDataReports.table.results.pumpEffect > 0 && vCalcDataReports.table.projectInformation.Exclude_pump == 0) {
                mainSeries.Title = "System Demand w/ Pump";
                plotModel.Series.Add(mainSeries);
            } else
            {
                plotModel.Series.Add(mainSeries);
            }

            // Each extra result series is added only when it has points; every pump series is
            // added.
            if (vCalcDataReports.table.results.xyCombined.Points.Count > 0) { 
                plotModel.Series.Add(new HydraulicSeries(vCalcDataReports.table.results.xyCombined));
            }

            foreach (var eachLine in vCalcDataReports.table.results.xyPumpSeries)
            {
                plotModel.Series.Add(new HydraulicSeries(eachLine));
            }

            if (vCalcDataReports.table.results.xySafety.Points.Count > 0)
            {
                plotModel.Series.Add(new HydraulicSeries(vCalcDataReports.table.results.xySafety));
            }

            if (vCalcDataReports.table.results.xySafetyHose.Points.Count > 0)
            {
                plotModel.Series.Add(new HydraulicSeries(vCalcDataReports.table.results.xySafetyHose));
            }
        }


        public static string getPng()
        {
            var pngOutputFile = fileManager.prjFileName + ".png";
            OxyPlot.Wpf.ExporterExtensions.ExportToFile(new PngExporter {Width = 600, Height = 400 }, plotModel, pngOutputFile);
            return $"file://{pngOutputFile}";
        }

        public static string getBase64()
        {
            // Writes the same file, reads it into memory, encodes it and deletes it, then returns
            // a data URI that can be embedded without a separate file. Because the path is shared,
            // this deletes any PNG an earlier getPng URL points to.
            var pngOutputFile = fileManager.prjFileName + ".png";
            OxyPlot.Wpf.ExporterExtensions.ExportToFile(new PngExporter { Width = 600, Height = 400 }, plotModel, pngOutputFile);
            var imageBytes = File.ReadAllBytes(pngOutputFile);
            string bsae64Image = Convert.ToBase64String(imageBytes);
            File.Delete(pngOutputFile);
            return $@"data:image/png;base64,{bsae64Image}";
        }
    }


    /// <summary>
    /// A linear axis whose ticks come from the explicit lists below and whose Transform spaces
    /// flows by tickWidth instead of evenly.
    /// </summary>
    public class HydraulicAxis : LinearAxis
    {
        public IList<double> MajorTicks { get; set; } = new List<double>();

        /// <summary>
        /// Maps each tick value to its width in segments; together with segments, the total width,
        /// it fixes each tick's share of Maximum.
        /// </summary>
        public Dictionary<double, double> tickWidth = new Dictionary<double, double>();
        public double segments = 1;
        /// <summary>
        /// Hands back the caller's lists unchanged, so labels appear only at MajorTicks, and no
        /// minor ticks appear unless MinorTicks is filled.
        /// </summary>
        public override void GetTickValues(
            out IList<double> majorLabelValues,
            out IList<double> majorTickValues,
            out IList<double> minorTickValues)
        {
            majorTickValues = MajorTicks;
            minorTickValues = MinorTicks;
            majorLabelValues = MajorTicks;
        }

        public IList<double> MinorTicks { get; } = new List<double>();

        public IList<string> Labels { get; } = new List<string>();

        /// <summary>
        /// createPlotModel replaces this default; Transform treats it as the end of the first,
        /// linear segment.
        /// </summary>
        public double baseGPM = 100;

        /// <summary>
        /// Negative input returns −1. Otherwise the value is placed in axis units, 0 to Maximum,
        /// and then mapped through Offset and Scale like a normal linear axis.
        /// </summary>
        public override double Transform(double x)
        {
            if (x < 0) { return -1; }
            var segDistance = this.Maximum / segments;
            var historyWidth = 0.0;
            var point = -1.0;
            var nextEnd = 0.0;
            var prevX = -1.0;
            var prevBreak = -1.0;
            // Depends on ticks being stored in ascending order, as createPlotModel adds them. It
            // sums the widths of ticks ≤ x, keeps the largest of them as prevX, and keeps the
            // nearest tick above x as prevBreak, with nextEnd as the total width up to that tick.
            foreach (var item in tickWidth)
            {
                if (item.Key <= x)
                {
                    historyWidth += item.Value;
                    if (item.Key > prevX) {
                        prevX = item.Key;
                    }
                }

                var difference = item.Key-x;
                if (difference > 0) { 
                    if (point < 0 || difference < point) {
                        point = difference;
                        prevBreak = item.Key;
                        nextEnd = historyWidth + item.Value;
                    }
                }
            }
            if (x == 0)
            {
                return (0 - Offset) * Scale;
            }

            // Below the first tick the mapping is linear, so with baseGPM 100, x = 50 lands at
            // half of segDistance.
            if (x < baseGPM) {
                var startPoint = 0;
                var scaleDifference = segDistance*1 - startPoint;
                var gapDifference = baseGPM;
                var d = x / gapDifference;
                return (startPoint + (d * scaleDifference) - Offset) * Scale;
            }
            // A value exactly on a tick lands at its total width, so tick 200 of 100..800 sits at
            // 3.605/46.85 of Maximum.
            if (tickWidth.ContainsKey(x))
            {
                return ((segDistance * historyWidth) - Offset) * Scale;
            }
            // Between ticks the position is interpolated linearly. With base 100 and maximum 800,
            // segDistance ≈ 17.08, so x = 150 gives 17.08 + 0.5·(17.08·3.605 − 17.08) ≈ 39.3
            // before Offset and Scale are applied.
            var startingPoint = segDistance * historyWidth;
            var totalScale = segDistance * nextEnd - startingPoint;

            var totalDifference = prevBreak - prevX;
            var difd = x - prevX;
            var dd = difd / totalDifference;
            return ((startingPoint + (dd * totalScale)) - Offset) * Scale;
        }
    }
}
