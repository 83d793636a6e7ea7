/*
 * Builds an OxyPlot chart from the current calculation results in table. It draws a city water
 * supply curve against one or more system demand curves. The flow axis is custom: tick i sits at
 * i^1.85 of the way along it, so supply curves of the form P = Ps - k·Q^1.85 come out nearly
 * straight. createPlotModel stores the chart in the static plotModel, which getPng and getBase64
 * export, so it has to run before either export method. The series it adds are HydraulicSeries,
 * whose hover tracking inverts HydraulicAxis.Transform using the tickWidth table that
 * createPlotModel fills in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vCalc;
using vCalc.helpers;
using vCalcData;
using configNameSpace;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using ZenbeRel;
using BelsaVia;


namespace vCalcUtils
{
    public static class plot
    {
        /// <summary>
        /// Replaced with a fresh model on each createPlotModel call, so the axis tick tables and
        /// segment sum start clean every time.
        /// </summary>
        static public PlotModel plotModel { get; private set; }
        /// <summary>
        /// Reads the results and supply data in a fixed order: demand and supply series, then the
        /// flow axis (which also closes the supply curve), then the pressure axis, then the series
        /// chosen for the pump state.
        /// </summary>
        public static void createPlotModel()
        {
            double totalFlow = table.results.sprinklerDemand;
            double fixedFlow = table.results.fixedFlow;
            double activeFlowSystemPressure = table.results.systemPressure;
            double systemPressure = activeFlowSystemPressure + table.results.hoseAllowance;
            double activeFlow = table.results.activeDemand;
            double totalDemand = table.results.totalDemand;

            // initialize all variables and series.
            LineSeries lineSeriesDemandCurveActive = new HydraulicSeries() // for the active drive pressure we only calculate the demand to the active flow, and set it specifically
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("System Demand"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Blue
            };
            // The demand curve starts at zero flow at the source-to-remote pressure difference and
            // rises to the system pressure at the active flow.
            lineSeriesDemandCurveActive.Points.Add(new DataPoint(0.0, table.results.srcToRemoteDifference));
            lineSeriesDemandCurveActive.Points.Add(new DataPoint(activeFlow, activeFlowSystemPressure));
            // From the active flow out to the total demand the pressure stays level, which draws
            // the flat extension.
            lineSeriesDemandCurveActive.Points.Add(new DataPoint(totalDemand, activeFlowSystemPressure));  // add the flat total demand line.

            //=============================
            double pumpEffect = table.results.pumpEffect;
            LineSeries lineSeriesDemandCurveWithoutPump = new HydraulicSeries()
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("System Demand w/o Pump"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Blue
            };
            // Same start as the active curve, but the end pressure adds pumpEffect back in, to
            // show the demand without the pump's contribution.
            lineSeriesDemandCurveWithoutPump.Points.Add(new DataPoint(0.0, table.results.srcToRemoteDifference));
            lineSeriesDemandCurveWithoutPump.Points.Add(new DataPoint(activeFlow, activeFlowSystemPressure + pumpEffect));
            //=============================
            LineSeries lineSeriesWaterSupply = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("City Water Supply"),
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Green
            };
            // The supply curve always begins at the static pressure at zero flow. Points at the
            // active flow and total demand are added only where getCity returns a positive
            // pressure.
            lineSeriesWaterSupply.Points.Add(new DataPoint(0, table.supply.StaticPressure));

            double CityPressure = table.results.getCity(activeFlow);
            if (CityPressure > 0)
            {
                lineSeriesWaterSupply.Points.Add(new DataPoint(activeFlow, CityPressure));
            }
            CityPressure = table.results.getCity(totalDemand);
            if (CityPressure > 0)
            {
                lineSeriesWaterSupply.Points.Add(new DataPoint(totalDemand, CityPressure));
            }
            //=============================
            plotModel = new PlotModel();
            OxyPlot.Legends.Legend legend1 = new OxyPlot.Legends.Legend();
            legend1.LegendPosition = OxyPlot.Legends.LegendPosition.RightTop;
            plotModel.Legends.Add(legend1);

            //=============================
            HydraulicAxis xHorizontalAxis = new HydraulicAxis
            {
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Minimum = 0,
                Position = AxisPosition.Bottom,
                AxislineStyle = LineStyle.Solid,
                Title = res.Str("Flow ") + ConvertMetricImperial.strGpm
            };
            // Zero is added as a label tick here but never goes into tickWidth. Transform handles
            // x == 0 on its own path.
            xHorizontalAxis.MajorTicks.Add(0.0);
            xHorizontalAxis.baseGPM = ConvertMetricImperial.gpmToLpm(100, true);
            // Doubles the base until eight steps cover the total demand. With a base of 100, a
            // total demand of 1000 gives 200, and then a maximum of 1600.
            while (totalDemand > xHorizontalAxis.baseGPM * 8)
            {
                xHorizontalAxis.baseGPM *= 2;
            }
            xHorizontalAxis.Maximum = xHorizontalAxis.baseGPM * 8;
            // Closes the supply curve. It ends at the axis maximum if the supply still has
            // pressure there, or otherwise at the flow where the supply reaches zero pressure.
            if (table.results.getCity(xHorizontalAxis.Maximum) > 0)
            {
                lineSeriesWaterSupply.Points.Add(new DataPoint(xHorizontalAxis.Maximum, table.results.getCity(xHorizontalAxis.Maximum)));
            }
            else
            {
                // Solves 0 = Ps - (Ps - Pr)·(Q/Qr)^1.85 for Q, using the static pressure, residual
                // pressure and residual flow.
                double maximumFlowAbscissa = Math.Pow(table.supply.StaticPressure / ((table.supply.StaticPressure - table.supply.ResidualPressure) / Math.Pow(table.supply.ResidualFlow, 1.85)), 1.0/1.85);
                lineSeriesWaterSupply.Points.Add(new DataPoint(maximumFlowAbscissa, 0));
            }
            // Fills tickWidth so that the width summed up to tick i equals i^1.85. Tick 1 gets a
            // width of 1, tick 2 gets 2.605, and tick 3 gets 4.028.
            for (int i = 1; i <= 8; i++)
            {
                double flow = xHorizontalAxis.baseGPM * i;
                xHorizontalAxis.MajorTicks.Add(flow);
                if (i == 1)
                {
                    xHorizontalAxis.tickWidth[flow] = 1;
                }
                else
                {
                    // segments starts at 1 for the first tick's width. After eight ticks it ends
                    // at 8^1.85 ≈ 46.85, the total width of the axis.
                    xHorizontalAxis.tickWidth[flow] = Math.Pow(i,1.85) - Math.Pow(i-1,1.85);
                    xHorizontalAxis.segments += xHorizontalAxis.tickWidth[flow];
                }
            }
            plotModel.Axes.Add(xHorizontalAxis);

            //=============================
            double minPressure = 0;
            // Lowers the pressure axis below zero only if the demand pressure is negative and
            // either the pump is not a valid inclusion or there is a hose allowance.
            if ((table.results.validPumpInclusion == false && activeFlowSystemPressure < 0) || (table.results.hoseAllowance > 0 && activeFlowSystemPressure < 0))
            {
                if (ConvertMetricImperial.isMetric)
                {
                    if (configCommon.ShowKPA == 1)
                        minPressure = (Math.Ceiling(Math.Abs(activeFlowSystemPressure) / 250)) * (-250.0);
                    else
                        minPressure = Math.Ceiling(Math.Abs(activeFlowSystemPressure) / 2.5) * (-2.5);
                }
                else
                {
                    // Rounds the magnitude up to the next whole step. For example, -37 psi gives
                    // ceil(37/25) = 2, so the minimum is -50.
                    minPressure = Math.Ceiling(Math.Abs(activeFlowSystemPressure) / 25.0) * (-25.0);
                }
            }
            // This default gets overwritten by both branches below.
            double maxPressure = ConvertMetricImperial.psiToBar(125);

            // The scale is based on whichever is larger, the driving pressure or the static
            // pressure, so the supply curve's starting point always fits on the axis.
            double actualDrivePressure = table.results.drivingPressure;
            if (actualDrivePressure < table.supply.StaticPressure) actualDrivePressure = table.supply.StaticPressure;
            // Below the equivalent of 100 psi the axis uses a fixed cap: 10 bar, 1000 kPa or 100
            // psi.
            if (actualDrivePressure < ConvertMetricImperial.psiToBar(100))
            {
                if (ConvertMetricImperial.isMetric)
                {
                    maxPressure = 10;
                    if (configCommon.ShowKPA == 1)
                        maxPressure *= 100;
                }
                    else
                        maxPressure = 100;
            }
            else
            {
                if (ConvertMetricImperial.isMetric)
                {
                    if (configCommon.ShowKPA == 1)
                        maxPressure = (Math.Ceiling(actualDrivePressure / 250.0) + 1) * 250.0;
                    else
                        maxPressure = (Math.Ceiling((actualDrivePressure / 2.5)) + 1) * 2.5;
                }
                else
                {
                    // Rounds up to a step and adds one more step of headroom. For example, 132 psi
                    // gives (6 + 1) × 25 = 175.
                    maxPressure = (Math.Ceiling(actualDrivePressure / 25.0) + 1) * 25.0;
                }
            }
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = res.Str("Pressure ") + ConvertMetricImperial.strPsi.ToUpper(),
                Minimum = minPressure,
                Maximum = maxPressure,
                MajorStep = (ConvertMetricImperial.isMetric ? (configCommon.ShowKPA == 1 ? 100 : 1) : 25),
                MinorTickSize = 0,
                IsZoomEnabled = false,
                IsPanEnabled = false
            });

            //=============================
            plotModel.Series.Add(lineSeriesWaterSupply);

            // Only one branch runs. With a valid, not excluded pump, the no-pump curve is shown,
            // and the active curve is added too, recoloured, when there is a hose allowance. With
            // only a positive pump effect, the active curve is retitled. Otherwise the active
            // curve is shown unchanged.
            if (table.results.validPumpInclusion && table.projectInformation.Exclude_pump == 0)
            {
                plotModel.Series.Add(lineSeriesDemandCurveWithoutPump);
                if (table.results.hoseAllowance > 0)
                {
                    plotModel.Series.Add(lineSeriesDemandCurveActive);
                    lineSeriesDemandCurveActive.Title = "System Demand w/ Pump";
                    lineSeriesDemandCurveActive.Color = OxyColors.Salmon;
                }
            }
            else if (table.results.pumpEffect > 0 && table.projectInformation.Exclude_pump == 0)
            {
                lineSeriesDemandCurveActive.Title = "System Demand w/ Pump";
                plotModel.Series.Add(lineSeriesDemandCurveActive);
            }
            else
            {
                plotModel.Series.Add(lineSeriesDemandCurveActive);
            }

            //=============================
            if (table.results.xyCombined.Points.Count > 0)
            {
                // Each extra result series is copied into a HydraulicSeries so that hover tracking
                // uses the custom axis mapping. The combined and safety series are skipped when
                // they are empty.
                plotModel.Series.Add(new HydraulicSeries(table.results.xyCombined));
            }

            // Pump series are added whether or not they have points.
            foreach (LineSeries series in table.results.xyPumpSeries)
            {
                HydraulicSeries newSeries = new HydraulicSeries(series);
                plotModel.Series.Add(newSeries);
            }

            if (table.results.xySafety.Points.Count > 0)
            {
                plotModel.Series.Add(new HydraulicSeries(table.results.xySafety));
            }

            if (table.results.xySafetyHose.Points.Count > 0)
            {
                plotModel.Series.Add(new HydraulicSeries(table.results.xySafetyHose));
            }
        }
        //=============================
        public static string getPng()
        {
            // Writes a 600×400 image next to the project file name. The file is kept, and the file
            // URI that points to it is returned.
            var pngExporter = new PngExporter { Width = 600, Height = 400 };
            string fileName = fileManager.prjFileName + ".png";
            pngExporter.ExportToFile(plotModel, fileName);
            return ("file://" + fileName);
        }

        public static string getBase64()
        {
            var pngExporter = new PngExporter { Width = 600, Height = 400 };
            // Uses the same path as getPng, so calling this after getPng deletes the file whose
            // URI getPng returned.
            string fileName = fileManager.prjFileName + ".png";
            pngExporter.ExportToFile(plotModel, fileName);
            // The file is read back in full and then removed, so the data URI below is the only
            // copy left.
            string result = Convert.ToBase64String(File.ReadAllBytes(fileName));
            File.Delete(fileName);
            return ("data:image/png;base64," + result);
        }
        //=============================
    }
    /// <summary>
    /// A flow axis that is linear inside each tick interval, where the interval widths grow as
    /// i^1.85 - (i-1)^1.85.
    /// </summary>
    public class HydraulicAxis : LinearAxis
    {
        /// <summary>
        /// The labels and ticks come only from MajorTicks, which createPlotModel fills with 0 and
        /// the multiples of baseGPM. The base class's automatic steps are never used.
        /// </summary>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            majorTickValues = this.MajorTicks;
            minorTickValues = this.MinorTicks;
            majorLabelValues = this.MajorTicks;
        }
        // this does the transform for flow/hydraulics we need to map the x axis such that the plot is 7 times 100 for the first 8 values,
        // and then continues with ever increasing width the appropraite amount as set by the non-linear nature of the hydraulic fluif flow.

        public IList<double> MajorTicks { get; set; } = new List<double>();
        /// <summary>
        /// Maps each tick flow to its share of the axis width. Transform and GetNearestPoint both
        /// walk it assuming the keys run in ascending order, which is the order createPlotModel
        /// adds them in.
        /// </summary>
        public Dictionary<double, double> tickWidth = new Dictionary<double, double>();
        /// <summary>
        /// The sum of every tick's width. Maximum / segments gives the axis length of one unit of
        /// tick width.
        /// </summary>
        public double segments = 1;
        /// <summary>
        /// Puts x onto a scale from 0 to Maximum by its position among the ticks, then applies
        /// Offset and Scale. For example, with base 100 and Maximum 800, one unit is 800 / 46.85 ≈
        /// 17.08. Tick 100 lands at 17.08, tick 200 at 61.56, and flow 150 at 17.08 × (1 + 0.5 ×
        /// 2.605) ≈ 39.32.
        /// </summary>
        public override double Transform(double x)
        {
            // Negative flows return -1 without Offset or Scale applied.
            if (x < 0) return -1;
            double width = Maximum / segments;

            // we need to walk the tick widths, adding up to the point where we are less, then we know where we are in the sequence.
            double previousSegmentCalc = 0;
            double setWidth = -1;
            double previousedge = 0;
            double previousSection = -1;
            double PreviouspreviousSection = -1;
            // A single pass over tickWidth collects several values. It sums the widths of ticks at
            // or below x, finds the highest such tick, and finds the nearest tick above x together
            // with the width summed up to it.
            foreach (var entry in tickWidth)
            {
                if (entry.Key <= x)
                {
                    previousSegmentCalc += entry.Value;
                    if (entry.Key > previousSection)
                        previousSection = entry.Key;
                }
                double abs = entry.Key - x;
                if (abs > 0)
                {
                    if (setWidth < 0 || abs < setWidth)
                    {
                        setWidth = abs;
                        PreviouspreviousSection = entry.Key;
                        previousedge = previousSegmentCalc + entry.Value;
                    }
                }
            }
            // Zero has no entry in tickWidth, so it maps straight to the start of the axis.
            if (x == 0) return (0 - (Offset)) * Scale;
            // Flows below the first tick fall into the first segment, which is one unit wide, and
            // are placed linearly inside it.
            if (x < baseGPM)
            {
                // now we just need to translate the distance between 0 and maximumFlow * width of first segment = the width of the first segment
                double startX = 0;
                double endX = width * 1;
                double xrange = baseGPM;

                double xrelative = x / xrange;
                double xAxisValue = startX + (xrelative * (endX - startX));
                return (xAxisValue - (Offset)) * Scale;
            }
            // An exact tick sits at the end of its own summed width.
            if (tickWidth.ContainsKey(x)) return ((width * previousSegmentCalc) - (Offset)) * Scale;
            else
            {
                // Between ticks, the value is placed linearly from the lower tick's edge to the
                // upper tick's edge. previousSection is the lower tick and PreviouspreviousSection
                // is the upper one.
                double startX = width * previousSegmentCalc;
                double range = (width * previousedge) - startX;
                double widthOfSegment = PreviouspreviousSection - previousSection;
                double xrelative = (x - previousSection) / widthOfSegment;
                return (startX + (xrelative * range) - (Offset)) * Scale;
            }
        }
        public IList<double> MinorTicks { get; } = new List<double>();
        public IList<string> Labels { get; } = new List<string>();
        public double baseGPM = 100;
    }
    /// <summary>
    /// A line series that reports hover values through HydraulicAxis. Its XAxis has to be a
    /// HydraulicAxis, or the cast in GetNearestPoint throws.
    /// </summary>
    public class HydraulicSeries : LineSeries
    {
        public HydraulicSeries() : base()
        {

        }
        /// <summary>
        /// Copies the title, points, tracker format, interpolation flag, line style and colour from
        /// the source series. The copy does not share the source's point list.
        /// </summary>
        public HydraulicSeries(LineSeries dup)
        {
            Title = dup.Title;
            Points.AddRange(dup.Points);
            TrackerFormatString = dup.TrackerFormatString;
            this.CanTrackerInterpolatePoints = dup.CanTrackerInterpolatePoints;
            this.LineStyle = dup.LineStyle;
            this.Color = dup.Color;
        }
        /// <summary>
        /// Gives no result unless interpolation is requested. When the cursor lies strictly between
        /// two plotted points in screen space, it converts the cursor back to a flow and computes
        /// the pressure at that flow.
        /// </summary>
        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate) // This gets the value plotted on a single line.
        {
            List<DataPoint> points = Points;

            if (points == null || !interpolate)
            {
                return null;
            }
            // get the x axis of the line and do some maths.
            HydraulicAxis xAxis = (HydraulicAxis)XAxis;

            // look inside the list of points in the collection
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // A cursor exactly on a plotted point matches neither bound and gets no result
                // from that pair.
                double x1 = xAxis.Transform(points[i].X);
                if (point.X > x1)
                {
                    double x2 = xAxis.Transform(points[i + 1].X);
                    if (point.X < x2)
                    {
                        double width = xAxis.Maximum / xAxis.segments;
                        // Undoes the axis's Offset and Scale to get back to the 0 to Maximum scale
                        // that Transform works on.
                        double x = (point.X / xAxis.Scale) + xAxis.Offset;
                        // the screen space x value is relative to the Transform function in the Hydraulic Axis.  we need to backconvert it here.
                        double min = 0;
                        double previous = 0;
                        double previousSegmentInflows = 0;
                        // walk through the ticks looking for x in the range set
                        foreach (var entry in xAxis.tickWidth)
                        {
                            // Adds up the tick widths in axis units until the total passes x. The
                            // tick that gets it past x, and the tick before it (0 to begin with),
                            // bound the flow.
                            min += width * (entry.Value);
                            if (min > x)
                            {
                                double segmentLength = min - previousSegmentInflows;
                                double xrelative = (x - previousSegmentInflows) / segmentLength;
                                double previousFlow = previous;
                                double currentFlow = entry.Key;
                                double xrange = currentFlow - previousFlow;
                                // Linear inside the segment, which mirrors Transform, so the same
                                // tick table maps the value back to a flow.
                                double xAxisValue = previousFlow + (xrelative * xrange);
                                // Y = Y0 - (Y0 - Y1)·((Q - Q0)/(Q1 - Q0))^n. n is 1.85 for the
                                // first pair and 1 for the later ones. For example, (0, 60) to
                                // (500, 40) at Q = 250 gives 60 - 20 × 0.277 ≈ 54.45.
                                double toReturn = points[i].Y - ((points[i].Y - points[i + 1].Y) * Math.Pow((xAxisValue - points[i].X) / (points[i + 1].X - points[i].X), i > 0 ? 1 : 1.85));
                                ScreenPoint p1 = Transform(points[i]);
                                ScreenPoint p2 = Transform(points[i + 1]);
                                // The fraction of the screen segment already covered is added to
                                // i, giving a fractional index that is reported with the item.
                                double lengthFromPointToStart = (ScreenPointHelper.FindPointOnLine(point, p1, p2) - p1).Length;
                                double offset = lengthFromPointToStart / (p2 - p1).Length;
                                double effectiveIndex = i + offset;
                                // A NaN flow or pressure still returns a hit, with "undefined" as
                                // its text.
                                if (!double.IsNaN(toReturn) && !double.IsNaN(xAxisValue))
                                    return new TrackerHitResult
                                    {
                                        Series = this,
                                        DataPoint = new DataPoint(xAxisValue, toReturn),
                                        Position = new ScreenPoint(point.X, YAxis.Transform(toReturn)),
                                        Item = GetItem((int)effectiveIndex),
                                        Index = effectiveIndex,
                                        Text =
                                            string.Format(
                                                 "\nFlow {0}: {1:0.##}\nPressure {2}: {3}",
                                                ConvertMetricImperial.strGpm,
                                                xAxisValue,
                                                ConvertMetricImperial.strPsi,
                                                ConvertMetricImperial.formatPressure(toReturn, "0.##"))
                                    };
                                else
                                    return new TrackerHitResult
                                    {
                                        Series = this,
                                        DataPoint = new DataPoint(xAxisValue, toReturn),
                                        Position = new ScreenPoint(point.X, YAxis.Transform(toReturn)),
                                        Item = GetItem((int)effectiveIndex),
                                        Index = effectiveIndex,
                                        Text =
                                            string.Format(
                                                 "\nFlow undefined" + "\nPressure undefined")
                                    };
                            }
                            previous = entry.Key;
                            previousSegmentInflows = min;
                        }
                    }
                }
            }

            // Reached when the cursor is outside every point pair or beyond the last tick.
            return null;
        }
    }
}
