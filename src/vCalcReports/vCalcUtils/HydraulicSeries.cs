/*
 * Plots a hydraulic curve whose tracker reports flow and pressure read from the curve itself, not
 * just snapped to data points. When interpolation is requested, GetNearestPoint finds the pair of
 * points whose screen X range holds the cursor. It maps the cursor back to a flow value through
 * the uneven band widths of the HydraulicAxis, then computes the pressure at that flow between the
 * two points. The copy constructor lets an existing LineSeries be swapped for this class while
 * keeping its title, points, tracker settings, line style and colour.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Windows.Media;
using BelsaVia;

namespace vCalcUtils
{
    public class HydraulicSeries : LineSeries
    {
        public HydraulicSeries()
        {
        }

        /// <summary>
        /// Adds the source points into this series' own Points list, so later changes to the source
        /// list do not reach this series.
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

        public override TrackerHitResult? GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            var points = Points;
            // A hit is produced only for interpolating requests, so a tracker that snaps to data
            // points gets null from this series.
            if (points is null || !interpolate)
            {
                return null;
            }

            // The cast throws if the X axis is not a HydraulicAxis, and the band tables below come
            // only from that type.
            HydraulicAxis hydraulicAxis = (HydraulicAxis)XAxis;
            // Walks each consecutive pair of points; with fewer than two points the loop never
            // runs and null is returned.
            for (int i = 0; i + 1 < points.Count; i++)
            {
                double startX = hydraulicAxis.Transform(points[i].X);
                // The segment picked is the one with startX < cursor X < endX on screen; a cursor
                // left of the first point or right of the last gets no hit.
                if (point.X > startX)
                {
                    double endX = hydraulicAxis.Transform(points[i + 1].X);
                    if (point.X >= endX)
                    {
                        continue;
                    }

                    // segmentSpan is the axis width of one unit of band width; segmentEnd adds up
                    // band widths to find which flow band holds the cursor.
                    double segmentSpan = XAxis.Maximum / hydraulicAxis.segments;
                    // Turns the screen X back into an axis value (x / Scale + Offset, the inverse
                    // of a linear transform).
                    double axisValue = point.X / XAxis.Scale + XAxis.Offset;
                    double segmentEnd = 0;
                    double prevI = 0;
                    double prev = 0;

                    // Each band's Key is the flow at its end and its Value is its width in spans.
                    // Example: span 10 with bands {100:1, 500:2} and axisValue 20: the first end
                    // is 10, so prevI=100 and prev=10; the second end is 30 > 20, so the fraction
                    // is (20−10)/20 = 0.5 and the flow is 100 + 0.5·400 = 300.
                    foreach (var seg in hydraulicAxis.tickWidth) {
                        segmentEnd += segmentSpan * seg.Value;
                        if (segmentEnd > axisValue) {
                            var partialRange = segmentEnd - prev;
                            var partialAdjust = (axisValue - prev) / partialRange;
                            var gpmRange = seg.Key - prevI;
                            var partialGpm = prevI + (partialAdjust * gpmRange);

                            double pressure = points[i].Y;
                            // Pressure falls from the start Y to the end Y by the fraction of flow
                            // covered. That fraction is raised to 1.85 on the first segment and
                            // used as is on later ones. Example: (0,60)→(500,40) at flow 250 gives
                            // 60 − 20·0.5^1.85 ≈ 54.45.
                            pressure = points[i].Y - (points[i].Y - points[i + 1].Y) * Math.Pow((partialGpm - points[i].X) / (points[i + 1].X - points[i].X), i > 0 ? 1.0 : 1.850);
                            ScreenPoint startScreen = Transform(points[i]);
                            ScreenPoint endScreen = Transform(points[i + 1]);
                            ScreenPoint linePoint = ScreenPointHelper.FindPointOnLine(point, startScreen, endScreen);
                            double length = (linePoint - startScreen).Length;
                            var dist = length / (endScreen - startScreen).Length;
                            // Index is fractional: the segment number plus how far the cursor's
                            // projection lies along the segment on screen. Item uses its whole
                            // part.
                            double itemIndex = i + dist;
                            // A NaN flow or pressure still gives a hit, placed at the cursor, but
                            // with "undefined" text in place of numbers.
                            if (!double.IsNaN(pressure) && !double.IsNaN(partialGpm)) {
                                return new TrackerHitResult {
                                    Series = this,
                                    DataPoint = new DataPoint(partialGpm, pressure),
                                    Position = new ScreenPoint(point.X, YAxis.Transform(pressure)),
                                    Item = GetItem((int)itemIndex),
                                    Index = itemIndex,
                                    Text = string.Format("\nFlow {0}: {1:0.##}\nPressure {2}: {3}", new object[]{
                                ConvertMetricImperial.strGpm, 
                                partialGpm,
                                ConvertMetricImperial.strPsi, 
                                ConvertMetricImperial.formatPressure(pressure, "0.##")})
                                };
                            }
                            else {
                                return new TrackerHitResult {
                                    Series = this,
                                    DataPoint = new DataPoint(partialGpm, pressure),
                                    Position = new ScreenPoint(point.X, YAxis.Transform(pressure)),
                                    Item = GetItem((int)itemIndex),
                                    Index = itemIndex,
                                    Text = string.Format("\nFlow undefined\nPressure undefined", new object[]{ })
                                };
                            }
                        } else {
                            // This band ends before the cursor, so its end flow and end position
                            // become the start of the next band.
                            prevI = seg.Key;
                            prev = segmentEnd;
                        }
                    }
                }
            }

            // Reached when no segment contains the cursor or the bands end before the cursor's
            // axis value.
            return null;
        }
    }
}
