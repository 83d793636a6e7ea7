/*
 * Builds the OxyPlot chart of water supply against system demand from the calculated results and
 * supply data, and exports it as a PNG file link or a base64 data URI. createPlotModel lays out a
 * flow axis with ticks at one to eight times a base flow, spaced by the 1.85 power of the
 * multiple, so a curve falling with the 1.85 power of flow plots as a straight line.
 * HydraulicAxis.Transform carries that spacing from flow to screen, and
 * HydraulicSeries.GetNearestPoint inverts it to report flow and pressure under the pointer. The
 * exporters use whatever model the last createPlotModel call left in plotModel.
 */
#pragma warning disable S1066

using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using BelsaVia;
using vCalcData;
using ConvertMetricImperial = BelsaVia.ConvertMetricImperial;

namespace vCalcUtils
{
    /// <summary>
    /// Holds one shared chart model, which every createPlotModel call replaces.
    /// </summary>
    public static class plot
    {
        public static PlotModel plotModel { get; private set; }


        /// <summary>
        /// Reads table.results and table.supply, so they must hold a finished calculation. Builds
        /// three candidate curves and both axes, then adds series with city supply first, so it is
        /// drawn beneath the demand curves and the copied result series.
        /// </summary>
        public static void createPlotModel()
        {
            double fixedFlow = table.results.sprinklerDemand;
            double hoseAllowance = table.results.fixedFlow;
            double systemPressure = table.results.systemPressure;
            // fixedHoseReql holds results.hoseAllowance and later decides both the negative axis
            // floor and whether the with-pump curve is shown.
            double fixedHoseReql = table.results.hoseAllowance;
            double activeDemand = table.results.activeDemand;

            double totalDemand = table.results.totalDemand;

            LineSeries systemPower = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = ZenbeRel.res.Str("System Demand"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Blue
            };
            // Demand runs from the elevation difference at zero flow up to the system pressure at
            // the active demand, then stays level out to the total demand.
            systemPower.Points.Add(new DataPoint(0, table.results.srcToRemoteDifference));
            systemPower.Points.Add(new DataPoint(activeDemand, systemPressure));
            systemPower.Points.Add(new DataPoint(totalDemand, systemPressure));


            double pumpImpact = table.results.pumpEffect;

            LineSeries systemPowerWithoutPump = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = ZenbeRel.res.Str("System Demand w/o Pump"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Blue
            };
            // Same start, but its end adds the pump effect back onto the system pressure, and it
            // has no level tail.
            systemPowerWithoutPump.Points.Add(new DataPoint(0, table.results.srcToRemoteDifference));
            systemPowerWithoutPump.Points.Add(new DataPoint(activeDemand, systemPressure + pumpImpact));

            LineSeries CityWater = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = ZenbeRel.res.Str("City Water Supply"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Green
            };
            // Supply starts at static pressure with no flow; the points at active and total demand
            // are kept only where getCity gives a positive pressure, so the curve stays above
            // zero.
            CityWater.Points.Add(new DataPoint(0, table.supply.StaticPressure));
            double y = table.results.getCity(activeDemand);
            if (y > 0)
                CityWater.Points.Add(new DataPoint(activeDemand, y));
            y = table.results.getCity(totalDemand);
            if (y > 0)
                CityWater.Points.Add(new DataPoint(totalDemand, y));

            plotModel = new PlotModel { };
            
            Legend legend = new Legend { LegendPosition = LegendPosition.RightTop };

            plotModel.Legends.Add(legend);

            HydraulicAxis xAxis = new HydraulicAxis
            {
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Minimum = 0,
                Position = AxisPosition.Bottom,
                AxislineStyle = LineStyle.Solid,

                Title = ZenbeRel.res.Str("Flow ") + ConvertMetricImperial.strGpm
            };

            xAxis.MajorTicks.Add(0);
            // The base flow starts at 100 converted to the display unit and doubles until eight
            // steps cover the total demand: with a base of 100 and a total of 1000, 800 is too
            // short and 1600 fits, so the axis ends at 1600.
            xAxis.baseGPM = ConvertMetricImperial.gpmToLpm(100, true);

            while (totalDemand > xAxis.baseGPM * 8)
            {
                xAxis.baseGPM = xAxis.baseGPM * 2;
            }

            xAxis.Maximum = xAxis.baseGPM * 8;

            // If the supply still has pressure at the axis end, the curve runs to the edge;
            // otherwise it ends at the flow where supply pressure reaches zero.
            if (table.results.getCity(xAxis.Maximum) > 0)
            {
                CityWater.Points.Add(new DataPoint(xAxis.Maximum, table.results.getCity(xAxis.Maximum) ));
            }
            else
            {
                // Solves P = Ps - (Ps - Pr)(Q/Qr)^1.85 for P = 0, the exponent being 1/1.85:
                // static 80 and residual 60 at flow 500 give 500 * 4^0.54, about 1058.
                double calcFlow = Math.Pow(
                    table.supply.StaticPressure / ((table.supply.StaticPressure - table.supply.ResidualPressure) / Math.Pow(table.supply.ResidualFlow, 1.85)), 0.54054054054054054054054054054054);
                CityWater.Points.Add(new DataPoint(calcFlow, 0));
            }
            
            // Tick k gets width k^1.85 - (k-1)^1.85 and the first tick gets 1. The widths
            // therefore sum to 8^1.85, about 46.9, kept in segments, which starts at 1 to count
            // the first. Tick k lands at k^1.85/8^1.85 of the axis, so tick 2 sits near 7.7
            // percent. The keys go in ascending flow order, which Transform depends on.
            for (int x = 1; x <= 8; x++)
            {
                double xVal = xAxis.baseGPM * x;
                xAxis.MajorTicks.Add(xVal);

                if (x == 1)
                {
                    xAxis.tickWidth[xVal] = 1;
                }
                else
                {
                    xAxis.tickWidth[xVal] = Math.Pow(x, 1.85) - Math.Pow(x - 1, 1.85);
                    xAxis.segments += xAxis.tickWidth[xVal];
                }
            }

            plotModel.Axes.Add(xAxis);

            // vertical axis
            double minY = 0;
            // Negative system pressure lowers the floor only when the pump inclusion isn't valid
            // or hoseAllowance is positive; the floor rounds away from zero to a whole step, so
            // -30 psi becomes -50.
            if ((!(table.results.validPumpInclusion) && systemPressure < 0) ||
                 (fixedHoseReql > 0 && systemPressure < 0))
            {
                if (ConvertMetricImperial.isMetric)
                {
                    if (configNameSpace.configCommon.ShowKPA == 1)
                    {
                        minY = Math.Ceiling(Math.Abs(systemPressure) / 250) * -250;
                    }
                    else
                    {
                        minY = Math.Ceiling(Math.Abs(systemPressure) / 2.5) * -2.5;
                    }
                }
                else
                {
                    minY = Math.Ceiling(Math.Abs(systemPressure) / 25) * -25;
                }

            }

            double maxY = ConvertMetricImperial.psiToBar(125);
            double drivingPressure = table.results.drivingPressure;
            // The top must clear at least the static supply pressure.
            if (drivingPressure < table.supply.StaticPressure)
                drivingPressure = table.supply.StaticPressure;

            // Below the 100 psi equivalent the top is fixed at 100 psi, 10 bar or 1000 kPa;
            // otherwise the value is rounded up to a step and one step is added, so 130 psi gives
            // (6 + 1) * 25 = 175.
            if (drivingPressure < ConvertMetricImperial.psiToBar(100))
            {
                if (ConvertMetricImperial.isMetric)
                {
                    maxY = 10; // Bars
                    if (configNameSpace.configCommon.ShowKPA == 1)
                    {
                        maxY *= 100;
                    }
                }
                else
                    maxY = 100;
            }
            else
            {
                // to max + one additional metric increment
                if (ConvertMetricImperial.isMetric)
                {
                    if (configNameSpace.configCommon.ShowKPA == 1)
                    {
                        maxY = (Math.Ceiling(drivingPressure / 250) + 1) * 250;
                    }
                    else
                    {
                        maxY = (Math.Ceiling(drivingPressure / 2.5) + 1) * 2.5;
                    }
                }
                else
                {
                    maxY = (Math.Ceiling(drivingPressure / 25) + 1) * 25;
                }
            }

            // The pressure axis keeps OxyPlot's linear layout, with steps of 100 kPa, 1 bar or 25
            // psi; only the flow axis is reshaped.
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = ZenbeRel.res.Str("Pressure ") + ConvertMetricImperial.strPsi.ToUpper(),
                Minimum = minY,
                Maximum = maxY,
                MajorStep = ConvertMetricImperial.isMetric ? (configNameSpace.configCommon.ShowKPA == 1 ? 100 : 1) : 25,
                MinorTickSize = 0,
                IsZoomEnabled = false,
                IsPanEnabled = false
            });

            plotModel.Series.Add(CityWater);
            
            // With a valid pump inclusion the pump-free curve is shown, plus the full curve in
            // salmon when hoseAllowance is positive. With only a positive pump effect the full
            // curve is retitled. Otherwise, including whenever Exclude_pump is set, the plain
            // demand curve is shown alone.
            if (table.results.validPumpInclusion && table.projectInformation.Exclude_pump == 0)
            {
                plotModel.Series.Add(systemPowerWithoutPump);
                if (fixedHoseReql > 0)
                {
                    plotModel.Series.Add(systemPower);
                    systemPower.Title = "System Demand w/ Pump";
                    systemPower.Color = OxyColors.Salmon;
                }
            }
            else if (table.results.pumpEffect > 0 && table.projectInformation.Exclude_pump == 0)
            {
                systemPower.Title = "System Demand w/ Pump";
                plotModel.Series.Add(systemPower);
            }
            else
            {
                plotModel.Series.Add(systemPower);

            }

            // Stored result series are copied into HydraulicSeries so their tracker uses the
            // reshaped flow mapping; empty ones are skipped, while every pump series is added.
            if (table.results.xyCombined.Points.Count > 0)
                plotModel.Series.Add(new HydraulicSeries(table.results.xyCombined));

            foreach (LineSeries sLine in table.results.xyPumpSeries)
            {
                plotModel.Series.Add(new HydraulicSeries(sLine));
            }

            if (table.results.xySafety.Points.Count > 0)
                plotModel.Series.Add(new HydraulicSeries(table.results.xySafety));

            if (table.results.xySafetyHose.Points.Count > 0)
                plotModel.Series.Add(new HydraulicSeries(table.results.xySafetyHose));

        }

        /// <summary>
        /// Writes a 600 by 400 PNG named after the project file and returns it as a file URI; the
        /// image stays on disk.
        /// </summary>
        public static string getPng()
        {
            string fileName = vCalc.helpers.fileManager.prjFileName + ".png";
            new PngExporter { Width = 600, Height = 400 }.ExportToFile(plotModel, fileName);
            return "file://" + fileName;
        }
        /// <summary>
        /// Same export, but the bytes are read back, the file is deleted and the image is returned
        /// inline as a data URI.
        /// </summary>
        public static string getBase64()
        {
            string fileName = vCalc.helpers.fileManager.prjFileName + ".png";
            new PngExporter { Width = 600, Height = 400 }.ExportToFile(plotModel, fileName);
            string encoded = Convert.ToBase64String(File.ReadAllBytes(fileName));
            File.Delete(fileName);
            return "data:image/png;base64," + encoded;
        }
    }

    /// <summary>
    /// Flow axis whose ticks come only from MajorTicks and whose mapping stretches each tick
    /// interval by its share in tickWidth.
    /// </summary>
    public class HydraulicAxis : LinearAxis
    {
        public IList<double> MajorTicks { get; set; } = new List<double>();
        /// <summary>
        /// Maps the flow at each tick to its share of the axis width; Transform and GetNearestPoint
        /// sum these in enumeration order, which must follow ascending flow.
        /// </summary>
        public Dictionary<double, double> tickWidth = new Dictionary<double, double>();
        public double segments = 1;

        public IList<double> MinorTicks { get; } = new List<double>();

        public IList<string> Labels { get; } = new List<string>();

        /// <summary>
        /// Flow at the first tick; below it Transform maps linearly.
        /// </summary>
        public double baseGPM = 100;

        /// <summary>
        /// Labels sit exactly on the major ticks; MinorTicks stays empty unless a caller fills it.
        /// </summary>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues,
            out IList<double> minorTickValues)
        {
            majorTickValues = MajorTicks;
            minorTickValues = MinorTicks;
            majorLabelValues = MajorTicks;
        }

        /// <summary>
        /// convert flow to location of point on chart
        /// </summary>
        /// <param name="x"> flow in gpm </param>
        public override double Transform(double x)
        {
            // Negative flows map to a fixed -1.
            if (x < 0)
                return -1;

            double max = Maximum;
            // segWidth is the axis length for one unit of tick width, so a sum of widths times
            // segWidth gives a position.
            double segWidth = max / segments;

            double total = 0;
            double flowDiff = -1;

            double nextTotal = 0;

            double prevFlow = -1;

            double closest = -1;

            // One pass collects total, the width sum of ticks at or below x; prevFlow, the highest
            // such tick; closest, the next tick above; and nextTotal, total plus that tick's
            // width. nextTotal is correct only because the lower ticks are enumerated first.
            foreach (KeyValuePair<double, double> keyValue in tickWidth)
            {
                if (keyValue.Key <= x)
                {
                    total += keyValue.Value;
                    if (keyValue.Key > prevFlow)
                        prevFlow = keyValue.Key;
                }

                var diff = keyValue.Key - x;
                if (diff > 0)
                {
                    if (flowDiff < 0 || diff < flowDiff)
                    {
                        flowDiff = diff;
                        closest = keyValue.Key;
                        nextTotal = total + keyValue.Value;
                    }
                }
            }
            if (x == 0)
                return (0 - Offset) * Scale;
            // Within the first interval the mapping is linear: with a base of 100, flow 50 lands
            // halfway across the first width.
            if (x < baseGPM )
            {
                double start = 0;
                double xFullSegments = segWidth * 1; // segWidth * 1 is for the first segment
                double width = baseGPM;
                double xPercent = x / width;
                
                double xSegStart = start;
                double xSegWidth = xFullSegments - xSegStart;

                double flow = xSegStart + (xPercent * xSegWidth);

                return (flow - Offset) * Scale;
            }
            
            // An exact tick lands at the end of its own width.
            if (tickWidth.ContainsKey(x))
            {
                return ((segWidth * total) - Offset) * Scale;
            }


            {
                
                // Between ticks the position is linear within the interval: with a base of 100,
                // flow 250 lies between 200 (total 3.605) and 300 (nextTotal 7.633), giving 3.605
                // + 0.5 * 4.028 = 5.619 widths.
                double xStart = segWidth * total ;
                double xSegWidth = (segWidth * nextTotal) - xStart;
                double xEnd = closest - prevFlow;
                double xPercent = (x - prevFlow) / xEnd;

                double flow = xStart + (xPercent * xSegWidth);

                return (flow - Offset) * Scale;
            }

        }


    }

    /// <summary>
    /// Line series whose tracker reads flow through a HydraulicAxis; it must be plotted on one,
    /// because GetNearestPoint casts its x axis.
    /// </summary>
    public class HydraulicSeries : LineSeries
    {
        public HydraulicSeries()
        {

        }

        /// <summary>
        /// Copies only the title, points, tracker format, interpolation flag, line style and color
        /// from the source.
        /// </summary>
        public HydraulicSeries(LineSeries dup)
        {
            Title = dup.Title;
            Points.AddRange(dup.Points);
            TrackerFormatString = dup.TrackerFormatString;
            CanTrackerInterpolatePoints = dup.CanTrackerInterpolatePoints;
            LineStyle = dup.LineStyle;
            Color = dup.Color;

        }
        /// <summary>
        /// Returns null unless interpolating, so the tracker works only in that mode. Finds the
        /// point pair whose screen span holds the pointer, turns the pointer back into an axis
        /// position, then walks the tick widths to recover the flow there.
        /// </summary>
        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            List<DataPoint> pts = Points;

            if (pts == null)
                return null;
            if (interpolate == false)
                return null;

            HydraulicAxis ax = (HydraulicAxis)XAxis;


            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double x0 = ax.Transform(pts[i].X);
                if (point.X > x0)
                {

                    double x1 = ax.Transform(pts[i + 1].X);
                    if (point.X < x1)
                    {
                        double segWidth = ax.Maximum / ax.segments;

                        // Inverts Transform's (value - Offset) * Scale.
                        double pointXPos = (point.X / ax.Scale) + ax.Offset;

                        double cMaxTotal = 0;
                        double prevX = 0, prevVal = 0;
                        // Each tick covers the cumulative positions prevVal to cMax; the first
                        // band runs from flow 0 to baseGPM, matching Transform's linear first
                        // interval.
                        foreach (var kvp in ax.tickWidth)
                        {
                            double cMin = cMaxTotal;
                            double cMax = (cMaxTotal + (segWidth * kvp.Value));
                            double cWidth = cMax - cMin;

                            cMaxTotal = cMax;
                            if (cMaxTotal > pointXPos)
                            {
                                // The fraction across the band maps linearly back onto that band's
                                // flow range.
                                double x = (pointXPos - prevVal) / cWidth;

                                double cWidth2 = kvp.Key - prevX;
                                double x2 = prevX + (x * cWidth2);
                                double yMax = pts[i].Y;
                                // Pressure follows a 1.85-power curve on the first point pair and
                                // a straight line after it: from (0, 80) to (1000, 60), flow 500
                                // gives 0.5^1.85, about 0.277, so 80 - 20 * 0.277, about 74.5.
                                double y = yMax - (yMax - pts[i + 1].Y) * Math.Pow((x2 - pts[i].X) / (pts[i + 1].X - pts[i].X), i > 0 ? 1 : 1.85);

                                var screenPt = base.Transform(pts[i]);
                                var end = base.Transform(pts[i + 1]);
                                // The index is the pair number plus the pointer's projected
                                // fraction along the on-screen segment; GetItem receives its whole
                                // part.
                                var d = ScreenPointHelper.FindPointOnLine(point, screenPt, end) - screenPt;
                                var f = d.Length / (end - screenPt).Length; // calculate the fraction (i.e. length of the projection)
                                var i2 = i + f;

                                // A NaN flow or pressure produces text with undefined values
                                // instead of numbers.
                                return double.IsNaN(y) || double.IsNaN(x2) ? new TrackerHitResult
                                {
                                    Series = this,
                                    DataPoint = new DataPoint(x2, y),
                                    Position = new ScreenPoint(point.X, YAxis.Transform(y)),
                                    Item = GetItem((int)i2),
                                    Index = i2,
                                    Text =
                                        string.Format("\nFlow undefined\nPressure undefined")
                                } :

                     new TrackerHitResult
                     {
                         Series = this,
                         DataPoint = new DataPoint(x2, y),
                         Position = new ScreenPoint(point.X, YAxis.Transform(y)),
                         Item = GetItem((int)i2),
                         Index = i2,
                         Text =
                             string.Format("\nFlow {0}: {1:0.##}\nPressure {2}: {3}", ConvertMetricImperial.strGpm, x2,
                                 ConvertMetricImperial.strPsi,
                                 ConvertMetricImperial.formatPressure(y, "0.##"))
                     };
                            }
                            // The next band starts where this one ended.
                            prevX = kvp.Key;
                            prevVal = cMax;

                        }
                    }
                }
            }



            // A pointer outside every point pair gives no hit.
            return null;
        }
    }
}
