/*
 * Computes the supply-side figures for the current design area and builds the OxyPlot series that
 * compare them with the required system pressure. The demand and pressure properties are
 * recomputed on each access from the table objects, while recalc fills the plain fields and the
 * series. recalc runs on a mass-system change, a supply hose change, a project change other than
 * close, and when the urgent calculation state becomes noErrors or warnings. It first works out
 * the city supply alone. When exactly one pump flow applies and none diverge, it then adds the
 * pump curves to a per-flow map and redoes the safety margins from the combined values.
 */
using System.Collections.Generic;
using System;
using System.Data;
using BelsaVia;
using OxyPlot.Series;
using OxyPlot;
using ZenbeRel;
using vCalc.Calculations;
using vCalc.helpers;
using vCalcUtils;

namespace vCalcData
{
    public class Results
    {
        /// <summary>
        /// City supply pressure at activeDemand as set by recalc; sourcePsiHose is the same value
        /// at totalDemand.
        /// </summary>
        public double sourcePsi = 0;
        public double sourcePsiHose = 0;
        public double safetyMargin = 0;
        public double safetyMarginHose = 0;
        /// <summary>
        /// Combined city-plus-pump pressures at activeDemand and totalDemand; they stay 0 unless
        /// recalc finds a flow key matching that demand.
        /// </summary>
        public double sourcePsiPump = 0;
        public double sourcePsiHosePump = 0;
        /// <summary>
        /// recalc sets this from the first pump curve point and then raises it to the highest
        /// combined value; drivingPressure compares against it.
        /// </summary>
        public double basePsiCombined = 0.0;
        public long distinctPumpFlowCount = 0;
        public long divergentPumpFlowCount = 0;
        public double pumpEffect = 0.0;

        public double sprinklerDemand
        {
            // Uses the current design area id when DesignAreas.isValidDesignArea is true,
            // otherwise 0; the other queries in this class choose the id the same way.
            get { return ConvertMetricImperial.gpmToLpm(table.sprinklers.GetTotalRealFlow(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0),true); }
        }

        public double systemPressure
        {
            get { return ConvertMetricImperial.psiToBar(table.pipes.GetSystemPressure(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0)); }
        }
        public double systemPressureNoPump
        {
            // Adds pumpEffect back to systemPressure.
            get { return systemPressure + pumpEffect; }
        }

        public double hoseAllowance
        {
            get { return table.supply.HoseAllowance; }
        }

        public double activeDemand
        {
            // Demand without the hose allowance; totalDemand adds it, and recalc evaluates the
            // supply at both.
            get { return fixedFlow + sprinklerDemand; }
        }

        public double totalDemand
        {
            get { return sprinklerDemand + hoseAllowance + fixedFlow; }
        }

        public double fixedFlow
        {
            get {
                // When the project's Fixedflows setting is 0, fixed flows add nothing to either
                // demand.
                if (table.projectInformation.Fixedflows==0)
                {
                    return 0;
                }
                return ConvertMetricImperial.gpmToLpm(table.fixedFlows.GetTotalFixedFlow(),true);
            }   
        }

        public bool validPumpInclusion
        {
            // Pumps are only folded into the graph and margins when every pump shares one flow and
            // none diverge.
            get { return distinctPumpFlowCount == 1 && divergentPumpFlowCount == 0; }
        }

        public double drivingPressure
        {
            get
            {
                // With exactly one distinct pump flow, systemPressureNoPump wins only if it beats
                // both others, and otherwise the larger of basePsiCombined and sourcePsi is taken.
                // For example, with 50, 60 and 55 the first test fails and 60 is returned. In
                // every other case the result is the larger of systemPressure and sourcePsi.
                if(distinctPumpFlowCount == 1)
                {
                    if (systemPressureNoPump > basePsiCombined && systemPressureNoPump > sourcePsi)
                        return systemPressureNoPump;
                    else if (basePsiCombined > sourcePsi)
                        return basePsiCombined;
                }
                else
                {
                    if (systemPressure > sourcePsi)
                        return systemPressure;
                }

                return sourcePsi;
            }
        }

        public double srcToRemoteDifference
        {
            get { return ConvertMetricImperial.psiToBar(0.433 * table.sprinklers.GetRemoteElevationDifference(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0)); }
        }

        public Dictionary<string, int> pumps
        {
            get { return table.pipes.GetPumps(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0); }
        }

        public string strSprinklerDemand
        {
            get { return Math.Round(sprinklerDemand,2).ToString("#,##0.##") + " " + ConvertMetricImperial.strGpm; }
        }

        public string strSystemPressure
        {
            get { return ConvertMetricImperial.formatPressure(systemPressure, "#,##0.##") + " " + ConvertMetricImperial.strPsi; }
        }

        public string strHoseAllowance
        {
            get { return Math.Round(hoseAllowance, 2).ToString("#,##0.##") + " " + ConvertMetricImperial.strGpm; }
        }

        public string strSystemDemand
        {
            get { return (Math.Round(sprinklerDemand + fixedFlow, 2)).ToString() + " " + ConvertMetricImperial.strGpm; }
        }

        public string strSourcePsi
        {
            get { return ConvertMetricImperial.formatPressure(sourcePsi, "#,##0.##") + " " + ConvertMetricImperial.strPsi; }
        }

        public string strTotalDemand
        {
            get { return (Math.Round(totalDemand, 2)).ToString() + " " + ConvertMetricImperial.strGpm; }
        }

        public string strSourcePsiTotal
        {
            get { return ConvertMetricImperial.formatPressure(sourcePsiHose, "#,##0.##") + " " + ConvertMetricImperial.strPsi; }
        }

        public string strFixedFlow
        {
            get { return (Math.Round(fixedFlow, 2)) + " " + ConvertMetricImperial.strGpm; }
        }

        public string strSafeTyMargin
        {
            get { return ConvertMetricImperial.formatPressure(safetyMargin, "0.##") + " " + ConvertMetricImperial.strPsi; }
        }

        public string strSafeTyMarginHose
        {
            get { return ConvertMetricImperial.formatPressure(safetyMarginHose, "0.##") + " " + ConvertMetricImperial.strPsi; }
        }

        public bool showWarning
        {
            // Shown only when the margin that includes the hose allowance is negative and the
            // project's Demand setting is 1.
            get { return (safetyMarginHose < 0) && table.projectInformation.Demand == 1; }
        }

        public double getCity(double flow)
        {
            // Pressure drops from static toward residual as flow approaches ResidualFlow,
            // following the flow ratio raised to 1.85. For static 80, residual 60, residual flow
            // 1000 and flow 500 it gives 80 - 20 * 0.5^1.85 ≈ 80 - 5.55 = 74.45. Beyond the
            // residual flow it keeps falling and is clamped at 0.
            double z = table.supply.StaticPressure - ((table.supply.StaticPressure - table.supply.ResidualPressure) * Math.Pow((flow / table.supply.ResidualFlow), 1.85));
            if (z < 0)
            {
                return 0;
            }
            return z;
        }

        /// <summary>
        /// The safety series are vertical lines at a single flow, drawn between the required
        /// pressure and the supply pressure.
        /// </summary>
        public LineSeries xySafety = new LineSeries() { TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}", Title = res.Str("Safety Margin"), CanTrackerInterpolatePoints = false, LineStyle = LineStyle.Dash, Color = OxyColor.FromRgb(255, 165, 0) };
        public LineSeries xySafetyHose = new LineSeries() { TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}", Title = res.Str("Safety Margin w/ Hose"), CanTrackerInterpolatePoints = false, LineStyle = LineStyle.Dash, Color = OxyColor.FromRgb(255, 0, 0) };
        public List<LineSeries> xyPumpSeries = new List<LineSeries>();
        /// <summary>
        /// Plots city pressure plus the contribution of every included pump at each flow in the
        /// distinct set.
        /// </summary>
        public LineSeries xyCombined = new HydraulicSeries() { TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}", Title = "Combined City + Pump", LineStyle = LineStyle.Dash, Color = OxyColors.Chocolate };

        public Results()
        {
            // These static events hold a reference to this instance and each one leads to recalc.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Supply.supplyHoseChangedEvent += Supply_supplyHoseChangedEvent;

            ConvertMetricImperial.massSystemChangedEvent += Results_massSystemChangedEvent;
            hydraulicCalculation.urgentCalculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;

        }

        void Results_massSystemChangedEvent(long newMassSystem)
        {
            recalc();
        }

        void Supply_supplyHoseChangedEvent(string name)
        {
            recalc();
        }

        void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            // Only a finished calculation state, noErrors or warnings, triggers a recalculation.
            if (status == eCalcStatus.noErrors || status == eCalcStatus.warnings)
                recalc();
        }

        void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Closing a project skips the recalculation.
            if (action == "close") return;
            recalc();
        }

        public void recalc()
        {
            // Every series is emptied first, so the early return on zero system pressure leaves
            // the graph blank while the numeric fields keep their previous values.
            xySafety.Points.Clear();
            xySafetyHose.Points.Clear();
            xyPumpSeries.Clear();
            xyCombined.Points.Clear();

            //===== Guard
            if (Math.Abs(systemPressure) <= 0.0000000001)
                return;

            //===== Calc HGL
            sourcePsi = getCity(activeDemand);
            sourcePsiHose = getCity(totalDemand);

            // These margins use the city supply alone; the pump block below overwrites them when a
            // flow key matches a demand.
            safetyMargin = sourcePsi - systemPressure;
            safetyMarginHose = sourcePsiHose - systemPressure;

            sourcePsiPump = 0;
            sourcePsiHosePump = 0;

            basePsiCombined = 0;

            //===== Check Pumps
            distinctPumpFlowCount = table.pipes.DistictPumpFlowCount(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0);
            // Both counts feed validPumpInclusion, which decides whether the pump block runs.
            divergentPumpFlowCount = table.pipes.DivergentPumpFlowCount(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0);

            //===== Calc Simple Pump Effect
            pumpEffect = ConvertMetricImperial.psiToBar(table.simplePipes.GetTotalPumpEffect(DesignAreas.isValidDesignArea ? table.designAreas.Id : 0));

            // Keys are the flow values to evaluate; each pump's contribution and then getCity are
            // added to the value at each key, which gives the combined pressure there. The loops
            // below assume the keys come out in ascending order.
            Dictionary<double, double> distinctX = table.curves.GetDistinctX(pumps);
            List<double> allX = new List<double>(distinctX.Keys);

            //===== Add Pumps to Graph
            if (validPumpInclusion)
            {
                foreach (KeyValuePair<string, int> kvp in pumps)
                {
                    // A pump whose curve has no component name is left out of both the graph and
                    // distinctX.
                    string nm = table.components.readComponentNameFromCurveGID(kvp.Key);
                    if (nm != "")
                    {
                        HydraulicSeries xy = new HydraulicSeries() { TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}", LineStyle = LineStyle.Dash, Title = nm };

                        // Loads this pump's curve into table.curves.dt; its rows are walked in
                        // stored order as consecutive points.
                        table.curves.read(kvp.Key);

                        double xprev = 0;
                        double yprev = 0;
                        double yprev_city = 0;
                        int cnt = 0;
                        Dictionary<double, bool> checkTable = new Dictionary<double, bool>();
                        foreach (DataRow dr in table.curves.dt.Rows)
                        {
                            double yp = (double)dr["y"];
                            double xp = (double)dr["x"];

                            double yCity = table.results.getCity(xp);

                            // The pump's y is scaled by the pump's integer value before the city
                            // pressure at the same flow is added. Because yprev_city starts at 0,
                            // basePsiCombined takes y from the first point and from any point that
                            // follows a non-positive combined value.
                            double y = (yp * kvp.Value) + yCity;

                            if (yprev_city <= 0)
                                basePsiCombined = y;

                            // checkTable lets each flow take this pump's contribution at most
                            // once. An exact match within 0.001 adds the point's value, and a flow
                            // lying between the previous and current curve x gets the interpolated
                            // value. The scan stops at the first flow above xp, since later flows
                            // are larger. For the first point xprev and yprev are 0, so lower
                            // flows are interpolated along a line from the origin.
                            foreach (double x in allX)
                            {
                                if (!checkTable.ContainsKey(x))
                                {
                                    if (Math.Abs(x - xp) <= 0.001d)
                                    {
                                        distinctX[x] += yp * kvp.Value;
                                        checkTable[x] = true;
                                    }
                                    else if (xprev <= x && xp >= x)
                                    {
                                        distinctX[x] += linearInterp(xprev, xp, yprev, yp, x) * kvp.Value;
                                        checkTable[x] = true;
                                    }
                                    else if (xp < x)
                                    {
                                        break;
                                    }
                                }
                            }

                            // From the second point on, 20 evenly spaced interpolated points fill
                            // each gap; the curve is drawn from the pump's own values, without
                            // city pressure.
                            if (cnt > 0)
                            {
                                int steps = 20;
                                double delta = (xp - xprev) / steps;
                                for (int i = 1; i <= steps; i++)
                                {
                                    double xCurve = xprev + (delta * i);
                                    double yCurve = linearInterp(xprev, xp, yprev, yp, xCurve);

                                    xy.Points.Add(new DataPoint(xCurve, yCurve));
                                }
                            }

                            xy.Points.Add(new DataPoint(xp, yp));

                            xprev = xp;
                            yprev = yp;
                            yprev_city = y;
                            cnt += 1;
                        }

                        xyPumpSeries.Add(xy);
                    }
                }

                //===== Add City to Graph
                double xPrev = 0;
                double yPrev = 0;
                int citycnt = 0;
                // Walks the flows in ascending order, completing each combined value by adding the
                // city pressure and then checking whether the flow matches a demand.
                foreach (double x in allX)
                {
                    distinctX[x] += getCity(x);

                    // Only a flow within 0.001 of activeDemand is used, and only once; when
                    // Exclude_pump is 0, the required pressure includes pumpEffect. Without a hose
                    // allowance, the hose margin is set to the same value.
                    if (Math.Abs(x - activeDemand) < 0.001 && xySafety.Points.Count == 0)
                    {
                        xySafety.Points.Add(new DataPoint(activeDemand, distinctX[x]));

                        if (table.projectInformation.Exclude_pump == 0)
                        {
                            safetyMargin = distinctX[x] - (systemPressure + pumpEffect);
                            xySafety.Points.Add(new DataPoint(activeDemand, systemPressure + pumpEffect));

                            if (!(hoseAllowance > 0))
                                safetyMarginHose = distinctX[x] - (systemPressure + pumpEffect);
                        }
                        else
                        {
                            safetyMargin = distinctX[x] - systemPressure;
                            xySafety.Points.Add(new DataPoint(activeDemand, systemPressure));

                            if (!(hoseAllowance > 0))
                                safetyMarginHose = distinctX[x] - systemPressure;
                        }
                        sourcePsiPump = distinctX[x];
                    }

                    // Like the safety line above, the Exclude_pump == 0 branch adds the pump effect
                    // to the required pressure.
                    if (Math.Abs(x - totalDemand) < 0.001 && hoseAllowance > 0 && xySafetyHose.Points.Count == 0)
                    {
                        xySafetyHose.Points.Add(new DataPoint(totalDemand, distinctX[x]));

                        if (table.projectInformation.Exclude_pump == 0)
                        {
                            safetyMarginHose = distinctX[x] - (systemPressure + pumpEffect);
                            xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure + pumpEffect));
                        }
                        else
                        {
                            safetyMarginHose = distinctX[x] - systemPressure;
                            xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure));
                            
                        }

                        sourcePsiHosePump = distinctX[x];
                    }

                    // Same 20-step interpolation as for the pump curves, now between the combined
                    // values of successive flows.
                    if (citycnt > 0)
                    {
                        int steps = 20;
                        double delta = (x - xPrev) / steps;
                        for (int i = 1; i <= steps; i++)
                        {
                            double xCurve = xPrev + delta * i;
                            double yCurve = linearInterp(xPrev, x, yPrev, distinctX[x], xCurve);

                            xyCombined.Points.Add(new DataPoint(xCurve, yCurve));
                        }

                    }

                    xyCombined.Points.Add(new DataPoint(x, distinctX[x]));

                    // basePsiCombined ends as the largest combined value seen across the pump
                    // curves and the flows.
                    if (distinctX[x] > basePsiCombined)
                        basePsiCombined = distinctX[x];

                    xPrev = x;
                    yPrev = distinctX[x];
                    citycnt += 1;
                }

            }

            //===== Add City to Graph
            if (xySafety.Points.Count == 0)
            {
                // When no flow matched activeDemand, or pumps were not included, the safety line
                // runs from the required pressure to the city-only pressure at activeDemand.
                if (validPumpInclusion && table.projectInformation.Exclude_pump == 0)
                {
                    xySafety.Points.Add(new DataPoint(activeDemand, systemPressure + pumpEffect));
                }
                else
                {
                    xySafety.Points.Add(new DataPoint(activeDemand, systemPressure));
                }
                xySafety.Points.Add(new DataPoint(activeDemand, getCity(activeDemand)));
            }

            //===== Add Hose to Graph
            if (hoseAllowance > 0 && xySafetyHose.Points.Count == 0)
            {
                // Same fallback for the hose line, drawn only when a hose allowance exists.
                if (validPumpInclusion && table.projectInformation.Exclude_pump == 0)
                {
                    xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure + pumpEffect));
                }
                else
                {
                    xySafetyHose.Points.Add(new DataPoint(totalDemand, systemPressure));
                }
                xySafetyHose.Points.Add(new DataPoint(totalDemand, getCity(totalDemand)));
            }
        }

        public double linearInterp(double x0, double x1, double y0, double y1, double solve)
        {
            // Takes the line through (x0, y0) and (x1, y1) at solve and clamps negative results to
            // 0. For (0, 10), (100, 0) and solve 50, m is -0.1, b is 10 and the result is 5.
            double m = (y1 - y0) / (x1 - x0);
            double b = y0 - (m * x0);
            double y = (m * solve) + b;
            if (y < 0)
            {
                return 0;
            }
            return y;
        }

    }
}
