/*
 * Renders the pipe-by-pipe calculation sheet as hand-built HTML, with one table per entry of
 * simplePipes.paths. InsertPipeSystem prepares the printout and loads sprinkler and PRV data.
 * Then, for each path, it writes a heading, the PipeHeader layout and, per DataRow, a two-row
 * section: a start-node row and an end-node row, with fittings, lengths, pressures and notes in
 * cells spanning both. Values are unboxed from named columns, and the flow's sign decides which
 * stored node is shown as the start and whether elevation and friction pressures are negated.
 */
using System;
using System.Data;
using BelsaVia;
using ZenbeRel;
using vReportsNamespace;

namespace vReportsNamespace;

internal static class pagePipeSystem
{
    /// <summary>
    /// Returns the concatenated HTML for all paths; with no paths it returns an empty string.
    /// </summary>
    internal static string InsertPipeSystem()
    {
        // The loop below reads paths, sprinklers.getKFactor and prv.PRVMap, so the printout and
        // both tables are prepared before it starts.
        vCalcDataReports.table.simplePipes.createPrintout(long.MinValue);
        vCalcDataReports.table.sprinklers.read();
        vCalcDataReports.table.prv.read();
        var str = string.Empty;
        foreach (var path in vCalcDataReports.table.simplePipes.paths)
        {
            // Reset for each path, so the first pipe of a path reports its full absolute flow as
            // added flow.
            double previousFlow = 0.0;
            str = str + "<h5>" + res.Str("Path") + " " + path.Key + "</h5>";
            str += PipeHeader();
            foreach (DataRow dr in path.Value)
            {
                // These casts unbox, so each column must hold exactly that type; DBNull or a
                // different numeric type throws InvalidCastException.
                var flow = (double)dr["flow"];
                // Added flow is the growth in absolute flow over the path's previous pipe: flows
                // 15, -32 and 50 report 15, 17 and 18. A drop in absolute flow gives a negative
                // value.
                var addedFlow = Math.Abs(flow) - previousFlow;
                previousFlow = Math.Abs(flow);
                double elevationPressure = (double)dr["pe"];
                var frictionPressure = (double)dr["pf"];
                var curveEffect = (double)dr["curve_effect"];
                string startName;
                double startElevation;
                long startKey;
                double startPressure;
                string endName;
                double endElevation;
                long endKey;
                double endPressure;
                // Negative flow keeps the stored start and end and negates pe and pf. Zero or
                // positive flow swaps the nodes, so the stored end is shown as the start, and
                // leaves the pressures as stored. Every later cell, including the PRV check on
                // endKey, uses the values chosen here.
                if ((double)dr["flow"] < 0.0)
                {
                    elevationPressure *= -1.0;
                    frictionPressure *= -1.0;
                    startName = (string)dr["startNodeName"];
                    startElevation = (double)dr["start_elevation"];
                    startKey = (long)dr["start"];
                    startPressure = (double)dr["start_pressure"];
                    endName = (string)dr["endNodeName"];
                    endElevation = (double)dr["end_elevation"];
                    endKey = (long)dr["end"];
                    endPressure = (double)dr["end_pressure"];
                }
                else
                {
                    startName = (string)dr["endNodeName"];
                    startElevation = (double)dr["end_elevation"];
                    startKey = (long)dr["end"];
                    startPressure = (double)dr["end_pressure"];
                    endName = (string)dr["startNodeName"];
                    endElevation = (double)dr["start_elevation"];
                    endKey = (long)dr["start"];
                    endPressure = (double)dr["start_pressure"];
                }

                // In the start-node row, the K-factor is looked up from the sprinkler table by
                // startKey. The last cell opens a nested table for the fittings that spans both
                // rows.
                str = str +
                      "<tr class='sect'>            <!--start node-->            <td class='colborder'>" +
                      startName + "</td>            <td class='colborder'>" + startElevation.ToString("N2") +
                      "</td>            <td class='colborder'>" +
                      vCalcDataReports.table.sprinklers.getKFactor(startKey) +
                      "</td>            <td class='colborder'>" + addedFlow.ToString("N2") +
                      "</td>            <td class='colborder'>" +
                      (string)dr["diameter"] + "</td>            <td class='eql' rowspan='2'>                <table class='eql'>";
                // Splitting on CRLF, CR or LF without removing empty entries gives one nested row
                // per line, blank lines included; an empty components string still yields one
                // empty row.
                string[] components =
                    ((string)dr["components"]).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (var component in components)
                {
                    str = str + "<tr class='eql'><td>" + component + "</td></tr>";
                }

                // The length stack shows pipe, equivalent and total length to match PipeHeader's
                // L, F and T. The pressure stack shows startPressure, elevation and friction as
                // Pt, Pe and Pf. c_factor is unboxed as a long.
                str = str + "                </table>            </td>            <td class='eql' rowspan='2'>                <table class='eql'>                    <tr class='eql'>                        <td>" +
                      ((double)dr["pipe_length"]).ToString("N2") + "</td>                    </tr>                    <tr class='eql'>                        <td>" + ((double)dr["eql"])
                      .ToString("N2") +
                      "</td>                    </tr>                    <tr>                        <td>" +
                      ((double)dr["length"]).ToString("N2") + "</td>                    </tr>                </table>            </td>            <td class='colborder'>" +
                      ((long)dr["c_factor"]).ToString("N2") + "</td>            <td class='eql' rowspan='2'>                <table class='eql'>                    <tr class='eql'>                        <td>" +
                      ConvertMetricImperial.formatPressure(startPressure) + "</td>                    </tr>                    <tr class='eql'>                        <td>" +
                      ConvertMetricImperial.formatPressure(elevationPressure) + "</td>                    </tr>                    <tr>                        <td>" +
                      ConvertMetricImperial.formatPressure(frictionPressure) + "</td>                    </tr>                </table>            </td>            <td rowspan='2'>";
                // Each note in the Notes cell appears only when its value is nonzero, and the
                // later notes start with a line break.
                if (Math.Abs((double)dr["pump_effect"]) > 0.0)
                {
                    str = str + res.Str("Pump Effect:") + " " + ConvertMetricImperial.formatPressure((double)dr["pump_effect"]) +
                          " " + ConvertMetricImperial.strPsi;
                }

                if (Math.Abs((double)dr["curve_effect"]) > 0.0)
                {
                    str = str + "<br>" + res.Str("Curve Effect:") + " " + ConvertMetricImperial.formatPressure(curveEffect) + " " +
                          ConvertMetricImperial.strPsi;
                }

                // When the shown end node has a PRV entry and endPressure exceeds it, the excess
                // is printed after a minus sign: 80 against an entry of 65 reports -15.
                if (vCalcDataReports.table.prv.PRVMap.ContainsKey(endKey) && endPressure > vCalcDataReports.table.prv.PRVMap[endKey])
                {
                    str = str + "<br>" + res.Str("PRV Active:") + " -" +
                          ConvertMetricImperial.formatPressure(endPressure - vCalcDataReports.table.prv.PRVMap[endKey]) + " " +
                          ConvertMetricImperial.strPsi;
                }

                // In the end-node row, total flow is the absolute flow and the internal diameter
                // goes through InchtoMm. The last cell is friction pressure divided by length, so
                // a zero length gives infinity or NaN rather than an exception.
                str = str +
                      "</td>        </tr>        <tr class='sectlast'>            <!--end node-->            <td class='colborder'>" +
                      endName + "</td>            <td class='colborder'>" + endElevation.ToString("N2") +
                      "</td>            <td class='colbordergrey'></td>            <td class='colborder'>" +
                      Math.Abs((double)dr["flow"]).ToString("N2") + "</td>            <td class='colborder'>" +
                      ConvertMetricImperial.InchtoMm((double)dr["internal_diameter"]).ToString("N3") +
                      "</td>            <td class='colborder'>" + (frictionPressure / (double)dr["length"]).ToString("N3") +
                      "</td>        </tr>";
            }

            // Closes the table opened by PipeHeader, so each path gets its own table.
            str += "    </table >";
        }

        return str;
    }

    /// <summary>
    /// Returns two header rows laid out like a data section: the first lines up with the start-node
    /// row, the second with the end-node row, and the rowspan='2' cells cover both.
    /// </summary>
    private static string PipeHeader()
    {
        return "    <table class='pipes'>        <!--header-->        <tr  > <!--pipe section-->        <tr class='sect'>            <!--start node-->            <td class='colborder'>" +
               res.Str("Start Node") + "</td>            <td class='colborder'>" + res.Str("Elevation") +
               "</td>            <td class='colborder'>" + res.Str("K-Factor") + "</td>            <td class='colborder'>" +
               res.Str("Flow added") + "</br>" + res.Str("this step (q)") + "</td>            <td class='colborder'>" +
               res.Str("Nominal ID") + "</td>            <td class='colborder' rowspan='2'>" +
               res.Str("Fittings quantity") + "</br> " + res.Str("and length") +
               "</td>            <td class='eql' rowspan='2'>                <table class='eql'>                    <tr class='eql'>                        <td>L " +
               ConvertMetricImperial.strFeet + "<subs>&nbsp;</subs></td>                    </tr>                    <tr class='eql'>                        <td>F " +
               ConvertMetricImperial.strFeet + "<subs>&nbsp;</subs></td>                    </tr>                    <tr >                        <td>T " +
               ConvertMetricImperial.strFeet + "<subs>&nbsp;</subs></td>                    </tr>                </table>            </td>            <td class='colborder'>" +
               res.Str("C Factor") +
               "</td>            <td class='eql' rowspan='2'>                <table class='eql'>                    <tr class='eql'>                        <td>" +
               res.Str("total") + " (P<subs>t</subs>)</td>                    </tr>                    <tr class='eql'>                        <td>" +
               res.Str("elev") + " (P<subs>e</subs>)</td>                    </tr>                    <tr>                        <td>" +
               res.Str("frict") +
               " (P<subs>f</subs>)</td>                    </tr>                </table>            </td>            <td  rowspan='2' width='30%' style='padding:10px'>" +
               res.Str("Notes") + "</td>        </tr>        <tr>            <!--end node-->            <td class='colborder'>" +
               res.Str("End Node") + "</td>            <td class='colborder'></td>            <td class='colborder'></td>            <td class='colborder'>" +
               res.Str("Total Flow") + "</td>            <td class='colborder'>" + res.Str("Actual ID") +
               "</td>            <td class='colborder'>P<subs>f</subs> " + res.Str("per") + " " +
               ConvertMetricImperial.strFootMeter + "</td>        </tr>";
    }
}
