/*
 * Builds the water-supply results for a hydraulic report: demand and required pressure, the supply
 * curve's pressure at those demands, the resulting safety margins, and OxyPlot line series that
 * chart them. The demand and pressure properties are recomputed on every read from `table` data
 * for the current design area, or for id 0 when `DesignAreas.isValidDesignArea` is false. `recalc`
 * is the one entry point that fills the public pressure, margin and count fields and the series.
 * The fields go stale until it is called again. The `str*` properties only format the numbers for
 * display.
 */
using System.Collections.Generic;
using OxyPlot.Series;
using OxyPlot;
using vCalcUtils;
using System;
using BelsaVia;
using ZenbeRel;
using LineStyle = OxyPlot.LineStyle;


namespace vCalcDataReports
{
    /// <summary>
    /// Holds both the values computed by `recalc` and the chart series. The constructor creates the
    /// series once, and `recalc` clears and refills them in place.
    /// </summary>
    public class Results
    {
        //Safety Margin
        public double sourcePsi;
        /// <summary>
        /// Supply-curve pressure at `totalDemand` (demand plus hose allowance). The margin fields
        /// below are a supply pressure minus the required pressure.
        /// </summary>
        public double sourcePsiHose;
        public double safetyMargin;
        public double safetyMarginHose;

        //Source + Pump
        public double sourcePsiPump;
        public double sourcePsiHosePump;
        public double basePsiCombined; //highest pressure required to send water through pump
        /// <summary>
        /// Filled from `table.pipes` for the current design area. `validPumpInclusion` needs this
        /// to be exactly 1 and the divergent count to be 0.
        /// </summary>
        public long distinctPumpFlowCount;
        public long divergentPumpFlowCount;
        /// <summary>
        /// Converted with `ConvertMetricImperial.psiToBar` from `table.simplePipes`. It is added to
        /// `systemPressure` whenever the pump is not excluded.
        /// </summary>
        public double pumpEffect;

        //Series for Visualizations
        public LineSeries xySafety;
        /// <summary>
        /// Each safety series is a vertical two-point segment at one demand, joining required
        /// pressure and available supply.
        /// </summary>
        public LineSeries xySafetyHose;
        public List<LineSeries> xyPumpSeries;
        public LineSeries xyCombined;

        /// <summary>
        /// The demand and pressure properties query `table` on every access, so their values can
        /// change between calls to `recalc`.
        /// </summary>
        public double sprinklerDemand { get { return ConvertMetricImperial.gpmToLpm(table.sprinklers.GetTotalRealFlow(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0), true); } }
        public double systemPressure { get { return ConvertMetricImperial.psiToBar(table.pipes.GetSystemPressure(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0)); } }
        public double systemPressureNoPump { get { return systemPressure + pumpEffect; } }
        public double hoseAllowance { get { return table.supply.HoseAllowance; } }
        public double activeDemand { get { return fixedFlow + sprinklerDemand; } }
        public double totalDemand { get { return sprinklerDemand + hoseAllowance + fixedFlow; } }
        /// <summary>
        /// Returns 0 without querying fixed flows when the project's `Fixedflows` flag is 0.
        /// </summary>
        public double fixedFlow { get { return table.projectInformation.Fixedflows != 0 ? ConvertMetricImperial.gpmToLpm(table.fixedFlows.GetTotalFixedFlow(), true) : 0; } }
        public bool validPumpInclusion
        {
            get
            {
                return distinctPumpFlowCount == 1 && divergentPumpFlowCount == 0;
            }
        }
        /// <summary>
        /// Returns the largest candidate pressure. With exactly one distinct pump flow, the
        /// candidates are `systemPressureNoPump`, `basePsiCombined` and `sourcePsi`. Otherwise they
        /// are `systemPressure` and `sourcePsi`. Example: with `systemPressure` 50 and `pumpEffect`
        /// 10, `systemPressureNoPump` is 60. With `basePsiCombined` 55 and `sourcePsi` 58, the
        /// result is 60.
        /// </summary>
        public double drivingPressure
        {
            get
            {
                if (distinctPumpFlowCount == 1)
                {
                    if (systemPressureNoPump > basePsiCombined && systemPressureNoPump > sourcePsi)
                        return systemPressureNoPump;
                    else if (basePsiCombined > sourcePsi)
                        return basePsiCombined;
                }
                else if (systemPressure > sourcePsi)
                    return systemPressure;
                return sourcePsi;
            }
        }
        public double srcToRemoteDifference
        {
            get { return -104.0d;}
        }
        public Dictionary<string, int> pumps
        {
            get { return new Dictionary<string, int>(); }
        }
        /// <summary>
        /// Rounds to two places, then groups thousands. For example, 1234.567 becomes "1,234.57".
        /// </summary>
        public string strSprinklerDemand { get { return Math.Round(sprinklerDemand, 2).ToString("#,##0.##") + " " + ConvertMetricImperial.strGpm; } }
        public string strSystemPressure { get { return (ConvertMetricImperial.formatPressure(systemPressure, "#,##0.##")) + " "+ ConvertMetricImperial.strPsi; } }
        public string strHoseAllowance { get { return Math.Round(hoseAllowance, 2).ToString("#,##0.##") + " " + ConvertMetricImperial.strGpm; } }
        /// <summary>
        /// Uses plain `ToString`, so the output has no thousands separator, unlike
        /// `strSprinklerDemand`.
        /// </summary>
        public string strSystemDemand { get { return (Math.Round((sprinklerDemand + fixedFlow), 2).ToString() + " " +ConvertMetricImperial.strGpm); } }
        public string strSourcePsi { get { return ConvertMetricImperial.formatPressure(sourcePsi, "#,##0.##") + " " + ConvertMetricImperial.strPsi; } }
        public string strTotalDemand { get { return Math.Round(totalDemand, 2).ToString() + " " + ConvertMetricImperial.strGpm; } }
        public string strSourcePsiTotal { get { return ConvertMetricImperial.formatPressure(sourcePsiHose, "#,##0.##") + " " + ConvertMetricImperial.strPsi; } }
        public string strFixedFlow { get { return Math.Round(fixedFlow, 2).ToString() + " " +ConvertMetricImperial.strGpm; } }
        public string strSafeTyMargin { get { return ConvertMetricImperial.formatPressure(safetyMargin,"0.##") + " " +ConvertMetricImperial.strPsi; } }
        public string strSafeTyMarginHose { get { return ConvertMetricImperial.formatPressure(safetyMarginHose, "0.##") + " " + ConvertMetricImperial.strPsi; } }
        /// <summary>
        /// True only when the margin with hose allowance is negative and the project's `Demand`
        /// setting is 1.
        /// </summary>
        public bool showWarning => safetyMarginHose < 0.0d && table.projectInformation.Demand == 1;

        /// <summary>
        /// Supply curve from static pressure, residual pressure and residual flow, using the 1.85
        /// flow exponent. Example: static 80, residual 60, residual flow 1000 and flow 500 give 80
        /// - 20·0.5^1.85 ≈ 74.45. A flow of 1000 gives exactly 60. Results below zero are clamped
        /// to 0.
        /// </summary>
        public double getCity(double flow)
        {
            double result = table.supply.StaticPressure - (table.supply.StaticPressure - table.supply.ResidualPressure) * Math.Pow((flow / table.supply.ResidualFlow), 1.85);
            return result < 0.0d ? 0.0 : result;
        }
        
        /// <summary>
        /// Recomputes every result field and series. First it takes margins from the plain supply
        /// curve. Then, if one pump curve is validly included, it adds each included pump curve to
        /// the supply curve at shared x-values and takes the margins from that combined curve. If
        /// no safety segment was produced, it draws the segments from the plain curve.
        /// </summary>
        public void recalc()
        {
            // Clearing first keeps repeated calls from piling up points. On the early return
            // below, the series stay empty and the numeric fields keep their previous values.
            xySafety.Points.Clear();
            xySafetyHose.Points.Clear();
            xyPumpSeries.Clear();
            xyCombined.Points.Clear();
            
            //if system pressure has not been calculated, do not do anything as it would result in wrong values
            if (Math.Abs(systemPressure) <= 0.0000000001)
                return;
          
            // Margins from the supply curve alone. The pump branch below may overwrite them with
            // margins from the combined curve.
            sourcePsi = getCity(activeDemand);
            sourcePsiHose = getCity(totalDemand);
            safetyMargin = sourcePsi - systemPressure;
            safetyMarginHose = sourcePsiHose - systemPressure;
            //Source + Pump
            sourcePsiPump = 0.0d;
            sourcePsiHosePump = 0.0d;
            basePsiCombined = 0.0d;
            // Reset and refill the pump fields before they are used by `validPumpInclusion` and
            // the pump branch.
            distinctPumpFlowCount = table.pipes.DistictPumpFlowCount(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0);
            divergentPumpFlowCount = table.pipes.DivergentPumpFlowCount(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0);
            pumpEffect = ConvertMetricImperial.psiToBar(table.simplePipes.GetTotalPumpEffect(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0));

            // Dictionary keyed by x-value. Each value starts from whatever `GetDistinctX` returns,
            // and the loops below add the pump contributions and then the supply pressure to it.
            var xyCityDistinct = table.curves.GetDistinctX(pumps);
            // Keys are copied to a list so the loops can write to `xyCityDistinct` by key without
            // enumerating its live key collection.
            List<double> xDistinctKeys = new List<double>(xyCityDistinct.Keys);
            //User wants to combine pump system if only one distinct curve was included, and no intermittent pump inclusions
            if (validPumpInclusion)
            {
                foreach (KeyValuePair<string, int> entry in pumps)
                {
                    string curveName = table.components.readComponentNameFromCurveGID(entry.Key);
                    if (curveName != "")
                    {
                        // One dashed series per curve that has a component name. A curve whose
                        // name lookup returns "" is skipped entirely.
                        LineSeries xyPumpLine = new HydraulicSeries
                        {
                            TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                            LineStyle = LineStyle.Dash,
                            Title = curveName,
                        };

                        table.curves.read(entry.Key);
                        double prevX = 0.0;
                        double prevY = 0.0;
                        double prevSourcePSI = 0.0;
                        int pointIterator = 0;
                        // Marks keys that already received this curve's contribution, so each key
                        // is added to once per curve even though every row scans all keys.
                        Dictionary<double, bool> linearInterpDone = new Dictionary<double, bool>();

                        
                        foreach (System.Data.DataRow pumpRow in table.curves.dt.Rows)
                        {
                            // Row column "x" is the horizontal coordinate and "y" the vertical
                            // one, so the plotted points are (x, y).
                            double pumpFlow = (double)pumpRow["y"];
                            double pumpPsi = (double)pumpRow["x"];
                            double cityPsi = table.results.getCity(pumpPsi);
                            // The curve value is scaled by the entry's int value before adding the
                            // supply pressure. `basePsiCombined` takes this value whenever the
                            // previous row's combined value was not positive, which includes the
                            // first row.
                            double combined = (pumpFlow * entry.Value) + cityPsi;
                            if (prevSourcePSI <= 0.0d)
                                basePsiCombined = combined;
                            //Loop through all present demands (x-values), which with the city curve gets included in xyCityDistinct
                            foreach (double flow in xDistinctKeys)
                            {
                                // For each key: an x within 0.001 adds the scaled row value
                                // directly. A key between the previous and current x gets an
                                // interpolated value. A key above the current x stops the scan,
                                // which relies on the keys being in ascending order.
                                if (!linearInterpDone.ContainsKey(flow))
                                {
                                    //If ther current PumpFlow is extremely close to a demand model in the demand list, then add the city flow to the current dictionary value at the demand.
                                    if (Math.Abs(flow - pumpPsi) <= 0.001)
                                    {
                                        xyCityDistinct[flow] += (pumpFlow * entry.Value);
                                        linearInterpDone[flow] = true;
                                    }
                                    //If the demand falls between the current and previous plot points, perform a linear flow at the demand and add the city to its current result
                                    else if ((prevX <= flow) && (pumpPsi >= flow))
                                    {
                                        // Example: previous point (0, 0), row (100, 80) and key 50
                                        // add 40 times the entry's value. The first row
                                        // interpolates from (0, 0), because `prevX` and `prevY`
                                        // start at 0.
                                        xyCityDistinct[flow] += (linearInterp(prevX, pumpPsi, prevY, pumpFlow, flow) * entry.Value);
                                        linearInterpDone[flow] = true;
                                    }
                                    //assumption that distinct list is in order least to greatest
                                    else if (pumpPsi < flow)
                                        break;
                                }
                                
                                    
                            }
                            
                            //Artificial subpoints added for sharper vertex at subsequent points.
                            if (pointIterator> 0)
                            {
                                // Inserts 20 evenly spaced interpolated points between consecutive
                                // rows, so the dashed line has sharp corners at each row.
                                int numExtraPoints = 20;
                                double intervalPsi = (pumpPsi - prevX) / numExtraPoints;
                                for (int i = 1; i<=numExtraPoints; ++i )
                                {
                                    double subPressure = prevX + intervalPsi * i;
                                    double subFlow = linearInterp(prevX, pumpPsi, prevY, pumpFlow, subPressure);
                                    xyPumpLine.Points.Add(new DataPoint(subPressure, subFlow));
                                }                                
                            }
                            xyPumpLine.Points.Add(new DataPoint(pumpPsi, pumpFlow));
                            prevX = pumpPsi;
                            prevY = pumpFlow;
                            prevSourcePSI = combined;
                            pointIterator++;
                        }
                        // `xyPumpSeries` was cleared at the start, so it only holds curves from
                        // this call.
                        xyPumpSeries.Add(xyPumpLine);
                    }
                }
                
                // Second pass: adds the supply pressure at each key, turning `xyCityDistinct` into
                // the combined supply-plus-pump curve.
                double previousFlow = 0.0d;
                double previousPsi = 0.0d;
                int flowIterator = 0;
                //Perform Linear Interpolation at each city break pressure, and demand, add source city results to current result for each pump.
                foreach (double pressure in xDistinctKeys)
                {
                    //Add city psi to current dictionary result.
                    xyCityDistinct[pressure] += getCity(pressure);
                    // Taken only for the first key within 0.001 of `activeDemand`. The segment
                    // runs from the combined supply down or up to the required pressure, and the
                    // pump effect is added unless `Exclude_pump` is nonzero.
                    if (Math.Abs(pressure - activeDemand) < 0.001 && xySafety.Points.Count == 0)
                    {
                        xySafety.Points.Add(new DataPoint(activeDemand, xyCityDistinct[pressure]));
                        if (table.projectInformation.Exclude_pump == 0)
                        {
                            safetyMargin = xyCityDistinct[pressure] - (systemPressure + pumpEffect);
                            xySafety.Points.Add(new DataPoint(activeDemand, systemPressure + pumpEffect));
                            // The hose margin is set from this point only when there is no hose
                            // allowance, because otherwise the `totalDemand` block below sets it.
                            if (hoseAllowance <= 0.0d)
                                safetyMarginHose = xyCityDistinct[pressure] - (systemPressure + pumpEffect);
                        }
                        else
                        {
                            safetyMargin = xyCityDistinct[pressure] - systemPressure;
                            xySafety.Points.Add(new DataPoint(activeDemand, systemPressure));
                            if (hoseAllowance <= 0.0d)
                                safetyMarginHose = xyCityDistinct[pressure] - systemPressure;
                        }
                        sourcePsiPump = xyCityDistinct[pressure];
                    }

                    // This block runs for both Exclude_pump settings; the Exclude_pump == 0 branch
                    // measures the required pressure with pumpEffect added.
                    if (Math.Abs(pressure - totalDemand) < 0.001 && hoseAllowance > 0.0d && xySafetyHose.Points.Count == 0)
                    {
                        
                        // Same as the active-demand segment, but at `totalDemand`, and only when
                        // there is a positive hose allowance.
                        xySafetyHose.Points.Add(new DataPoint(totalDemand, xyCityDistinct[pressure]));
                        if (table.projectInformation.Exclude_pump == 0)
                        {
                            safetyMarginHose = xyCityDistinct[pressure] - (systemPressure + pumpEffect);
                            xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure + pumpEffect));
                        }
                        else
                        {
                            safetyMarginHose = xyCityDistinct[pressure] - systemPressure;
                            xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure));

                        }
                        sourcePsiHosePump = xyCityDistinct[pressure];

                    }

                    //add artificial sub points
                    if (flowIterator >0)
                    {
                        // Adds 20 interpolated points between the previous key's combined value
                        // and this key's, to draw a smooth combined curve.
                        int numExtraPoints = 20;
                        double intervalFlow = (pressure - previousPsi) / numExtraPoints;
                        for (int i = 1; i <= numExtraPoints; ++i)
                        {
                            double subFlow = previousPsi + intervalFlow * i;
                            double subPressure = linearInterp(previousPsi, pressure, previousFlow, xyCityDistinct[pressure], subFlow);
                            xyCombined.Points.Add(new DataPoint(subFlow, subPressure));
                        }
                    }


                    // `basePsiCombined` ends as the highest pressure found across the pump rows
                    // and the combined curve.
                    xyCombined.Points.Add(new DataPoint(pressure, xyCityDistinct[pressure]));
                    //Add the largest pressure to a value to check if the flowline is below the pumpline for the combined chart
                    if (xyCityDistinct[pressure] > basePsiCombined)
                        basePsiCombined = xyCityDistinct[pressure];
                    previousPsi = pressure;
                    previousFlow = xyCityDistinct[pressure];
                    ++flowIterator;
                }
                
            }
            // Runs when the pump branch was skipped or no key matched `activeDemand`. It draws the
            // safety segment from the required pressure to the plain supply curve, so the segment
            // is never left empty after a non-zero `systemPressure`.
            if (xySafety.Points.Count == 0)
            {
                //the reason for using ActiveDemand is because the demand model in toolbar option only considers sprinklers.
                if (validPumpInclusion && table.projectInformation.Exclude_pump == 0)
                    xySafety.Points.Add(new DataPoint(activeDemand, systemPressure+pumpEffect));
                else
                    xySafety.Points.Add(new DataPoint(activeDemand, systemPressure));
                xySafety.Points.Add(new DataPoint(activeDemand, getCity(activeDemand)));
            }
                

            // Hose fallback, with the same rule. No hose segment is drawn when the hose allowance
            // is zero or negative.
            if (hoseAllowance > 0.0d && xySafetyHose.Points.Count == 0)
            {
                // The hose fallback line adds the pump effect when the pump is included.
                if (validPumpInclusion && table.projectInformation.Exclude_pump == 0)
                    xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure + pumpEffect));
                else
                    xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure));
                xySafetyHose.Points.Add(new DataPoint(totalDemand, getCity(totalDemand)));
            }
        }

        /// <summary>
        /// Value of the line through (x0, y0) and (x1, y1) at `solve`, clamped to 0 when negative.
        /// Example: (0, 100), (10, 50) and `solve` 4 give slope -5, intercept 100 and result 80.
        /// </summary>
        public double linearInterp(double x0, double x1, double y0, double y1, double solve)
        {
            //2 point line equation calculation
            double m = (y1 - y0) / (x1 - x0);
            double b = y0 - (m * x0);
            double result = (m * solve) + b;
            return (result < 0.0d) ? 0.0d : result;
            
        }
        /// <summary>
        /// The series are created once here. `recalc` only changes their points, so chart bindings
        /// to these objects stay valid.
        /// </summary>
        public Results()
        {
            xySafety = new LineSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("Safety Margin"),
                CanTrackerInterpolatePoints = false,
                LineStyle = LineStyle.Dash,
                Color = OxyColor.FromRgb(255, 165, 0)
            };
            xySafetyHose = new LineSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = res.Str("Safety Margin w/ Hose"),
                CanTrackerInterpolatePoints= false,
                LineStyle = LineStyle.Dash,
                Color = OxyColor.FromRgb(255, 0, 0),
            };
            xyPumpSeries = new List<LineSeries>();
            xyCombined = new HydraulicSeries
            {
                TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
                Title = "Combined City + Pump",
                LineStyle = LineStyle.Dash,
                Color = OxyColors.Chocolate
            };
            
        }
    }
}
