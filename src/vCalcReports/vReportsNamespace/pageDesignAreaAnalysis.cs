/*
 * Builds the node analysis table of the hydraulic report. nodeAnalysis() supplies the rows, and
 * only nodes found in simplePipes.significantNodes get a row. Each row shows name, elevation,
 * K-factor, flow, PRV limit, pressure and real flow. Elevation, K-factor, pressures and flows are
 * converted through ConvertMetricImperial. Pressure and real flow may be empty, and such cells are
 * handled separately below.
 */
using System.Text;
using reportsNamespace.Html;
using System.Data;
using vCalcDataReports;
using BelsaVia;
using configNameSpace;

namespace vReportsNamespace
{
    static class pageDesignAreaAnalysis
    {
        internal static string InsertDesignAreaAnalysis()
        {
            StringBuilder s = new StringBuilder();

            using (Table t = new Table(s, "PipeSystem", ""))
            {
                t.StartHead("", "PipeSystem");
                Row row = t.AddRow("", "");
                row.AddCell(ZenbeRel.res.Str("Node"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Elevation"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("K-Factor"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Hose Allowance") + "[" + ConvertMetricImperial.strGpm + "]", "", "", "");
                row.AddCell(ZenbeRel.res.Str("PRV") + "[" + ConvertMetricImperial.strPsi + "]", "", "", "");
                row.AddCell(ZenbeRel.res.Str("Pressure") + "[" + ConvertMetricImperial.strPsi + "]", "", "", "");
                row.AddCell(ZenbeRel.res.Str("Real Flow ") + "[" + ConvertMetricImperial.strGpm + "]", "", "", "");
                t.EndHead();
                t.StartBody("", "");


                foreach (DataRow dr in table.nodeNames.nodeAnalysis().Rows)
                {
                    // Nodes missing from significantNodes are dropped entirely, not shown with
                    // blank cells.
                    if (!table.simplePipes.significantNodes.ContainsKey((long)dr["node"]))
                        continue;
                    row = t.AddRow("", "");
                    row.AddCell((string)dr["node_name"], "", "", "");
                    row.AddCell(ConvertMetricImperial.FtoM((double)dr["elevation"], false).ToString("N2"), "", "", "");
                    row.AddCell(ConvertMetricImperial.kFactor_ImperialToMetric((double)dr["kfactor"], true).ToString("N2"), "", "", "");
                    // The Hose Allowance column shows the node's flow; the supply node also gets
                    // the supply's HoseAllowance, appended as is without unit conversion.
                    string hose = ConvertMetricImperial.gpmToLpm((double)dr["flow"], true).ToString("N2");
                    if (table.supply.NodeId == (long)dr["node"])
                        hose += " (" + table.supply.HoseAllowance.ToString() + " " + ZenbeRel.res.Str("Hose @ Source") + ")";
                    row.AddCell(hose, "", "", "");
                    // A positive maxpressure marks a PRV limit. It is labelled Active when the
                    // computed pressure exceeds it; for example, a limit of 80 with pressure 85
                    // shows "(Active)". A limit of 0 is never flagged.
                    double nodeMax = (double)dr["maxpressure"];
                    string prv = ConvertMetricImperial.formatPressure(ConvertMetricImperial.psiToBar(nodeMax), "N2");
                    // The empty-string test runs before the cast, so an empty pressure never
                    // reaches the double unboxing.
                    if (nodeMax > 0 && dr["pressure"].ToString() != "" && (double)dr["pressure"] > nodeMax)
                        prv += " (" + ZenbeRel.res.Str("Active") + ")";
                    row.AddCell(prv, "", "", "");
                    // An empty pressure gets a blank cell; the flow cell is skipped when empty. A cast failure
                    // is swallowed, and the row is then left short of cells.
                    try
                    {
                        if (dr["pressure"].ToString() != "")
                        {
                            row.AddCell(ConvertMetricImperial.formatPressure(ConvertMetricImperial.psiToBar((double)dr["pressure"]), "N2"), "", "", "");
                        }
                        else
                        {
                            row.AddCell("", "", "", "");
                        }
                        // With an empty real_flow no cell is added, so that row ends one cell
                        // short of the header.
                        if (dr["real_flow"].ToString() != "")
                        {
   
                            row.AddCell(ConvertMetricImperial.gpmToLpm((double)dr["real_flow"], true).ToString("N2"), "", "", "");
                        }
                    }
                    catch
                    {/*NOP*/}
                }
                t.EndBody();
            }
            return s.ToString();
        }
    }
}
