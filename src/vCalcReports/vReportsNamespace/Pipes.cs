/*
 * Builds two HTML pipe tables from the shared vCalcDataReports.table data, one for simple pipes
 * and one for the full pipe list. Each method opens a Table over its own StringBuilder and writes
 * a header row of localized labels with unit suffixes. It then walks the source DataTable's rows,
 * calling setRow on the pipe accessor before reading its properties into cells, and returns the
 * builder's text. Header and body cells are added in the same order, and the project's isDarcy
 * flag adds Reynolds and dw_f columns to both. InsertPipes also adds pipe volumes to the caller's
 * ref totals, using a per-call cache of each schedule's dry-pipe flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using reportsNamespace.Html;
using BelsaVia;
using ZenbeRel;

namespace vReportsNamespace;

/// <summary>
/// Holds no state of its own; each method reads the shared vCalcDataReports.table and returns HTML
/// text for the caller to place.
/// </summary>
internal static class Pipes
{
    /// <summary>
    /// Writes one header row, then one body row per row of simplePipes.dt, so an empty source still
    /// produces the header row.
    /// </summary>
    internal static string InsertSimplePipes()
    {
        var sb = new StringBuilder();
        // The Table is given sb to write into, which is why sb.ToString() at the end returns the
        // whole table.
        var table = new Table(sb, "SimplePipeSystem", string.Empty);
        table.StartHead(string.Empty, "SimplePipeSystem");

        var row = table.AddRow(string.Empty, string.Empty);
        // Cells are positional, so this header order must match the AddCell order in the loop
        // below; a header cell without a matching body cell shifts every later column.
        row.AddCell(res.Str("Start"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("End"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pipe Schedule"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Diameter ") + "[" + ConvertMetricImperial.strInch + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pipe Length ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("EQL ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Length ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Components"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Start Elevation") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("End Elevation ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Flow") + "[" + ConvertMetricImperial.strGpm + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pf ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pe ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Start Pressure ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("End Pressure ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Velocity ") + "[" + ConvertMetricImperial.strFPS + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pump Effect ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Curve Effect ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        // The same flag is tested again in every body row, so the header and each row gain these
        // two columns together.
        if (vCalcDataReports.table.projectInformation.isDarcy)
        {
            row.AddCell(res.Str("Reynolds"), string.Empty, string.Empty, string.Empty);
            row.AddCell(res.Str("dw_f"), string.Empty, string.Empty, string.Empty);
        }

        table.EndHead();
        table.StartBody(string.Empty, string.Empty);
        // Each iteration calls setRow(dr) first, so the simplePipes properties read after it in
        // the loop describe dr.
        foreach (DataRow dr in vCalcDataReports.table.simplePipes.dt.Rows)
        {
            vCalcDataReports.table.simplePipes.setRow(dr);
            row = table.AddRow(string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.StartNodeName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.EndNodeName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.ScheduleName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.DiameterName, string.Empty, string.Empty, string.Empty);
            // N3 and N2 are culture-aware formats with group separators, so 1234.5 prints as
            // 1,234.500 under en-US; pressure columns instead go through formatPressure.
            row.AddCell(vCalcDataReports.table.simplePipes.PipeLength.ToString("N3"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.EQL.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.Length.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.Components, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.StartElevation.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.EndElevation.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.Flow.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.pf), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.pe), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.StartPressure), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.EndPRessure), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.simplePipes.Velocity.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.PumpEffect), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.CurveEffect), string.Empty, string.Empty, string.Empty);
            if (vCalcDataReports.table.projectInformation.isDarcy)
            {
                row.AddCell(vCalcDataReports.table.simplePipes.Reynolds.ToString("N2"), string.Empty, string.Empty, string.Empty);
                row.AddCell(vCalcDataReports.table.simplePipes.dw_f.ToString("N2"), string.Empty, string.Empty, string.Empty);
            }
        }

        table.EndBody();
        // Dispose runs after EndBody and before sb is read, so anything the Table writes while
        // closing is in the returned string.
        table.Dispose();
        return sb.ToString();
    }

    /// <summary>
    /// Same shape as InsertSimplePipes, but over pipes.dt with a different column set. For each
    /// pipe it adds π·(Diameter/24)²·PipeLength to volume, and adds the same amount to dryVolume
    /// when the pipe's schedule is flagged dry. Both ref values are only added to and never reset,
    /// so the amounts the caller passes in carry into the totals.
    /// </summary>
    internal static string InsertPipes(ref double volume, ref double dryVolume)
    {
        var sb = new StringBuilder();
        // Maps ScheduleGID to that schedule's DryPipe flag for this call only, so components.read
        // runs once per distinct schedule rather than once per pipe.
        var scheduleMap = new Dictionary<string, bool>();

        var table = new Table(sb, "PipeSystem", string.Empty);
        table.StartHead(string.Empty, "PipeSystem");

        var row = table.AddRow(string.Empty, string.Empty);
        row.AddCell(res.Str("Start"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("End"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pipe Schedule"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pipe Length ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Diameter ") + "[" + ConvertMetricImperial.strInch + "]", string.Empty, string.Empty, string.Empty);
        // Labels the numeric Diameter column printed with N3, while the column before it shows
        // DiameterName.
        row.AddCell(res.Str("Diameter id "), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("C Factor"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Roughness"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Start Elevation") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("End Elevation ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Components"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("EQL ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Length ") + "[" + ConvertMetricImperial.strFeet + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Flow Direction"), string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Real Flow") + "[" + ConvertMetricImperial.strGpm + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pf ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Pe ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Start Pressure ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("End Pressure ") + "[" + ConvertMetricImperial.strPsi + "]", string.Empty, string.Empty, string.Empty);
        row.AddCell(res.Str("Velocity ") + "[" + ConvertMetricImperial.strFPS + "]", string.Empty, string.Empty, string.Empty);
        if (vCalcDataReports.table.projectInformation.isDarcy)
        {
            row.AddCell(res.Str("Reynolds"), string.Empty, string.Empty, string.Empty);
            row.AddCell(res.Str("dw_f"), string.Empty, string.Empty, string.Empty);
        }

        table.EndHead();
        table.StartBody(string.Empty, string.Empty);
        foreach (DataRow dr in vCalcDataReports.table.pipes.dt.Rows)
        {
            vCalcDataReports.table.pipes.setRow(dr);
            row = table.AddRow(string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.StartNodeName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.EndNodeName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.ScheduleName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.PipeLength.ToString("N3"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.DiameterName, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.Diameter.ToString("N3"), string.Empty, string.Empty, string.Empty);
            // The first time a schedule appears, its components record is read and DryPipe is
            // stored as a bool; later pipes with the same ScheduleGID reuse the cached value.
            if (!scheduleMap.ContainsKey(vCalcDataReports.table.pipes.ScheduleGID))
            {
                vCalcDataReports.table.components.read(vCalcDataReports.table.pipes.ScheduleGID);
                scheduleMap[vCalcDataReports.table.pipes.ScheduleGID] = Convert.ToBoolean(vCalcDataReports.table.components.DryPipe);
            }

            // Despite its name, this holds a volume. Dividing by 12 treats Diameter as inches and
            // turns it into feet, halving gives the radius, π·r² gives the cross-section, and
            // multiplying by PipeLength gives the volume. Example: Diameter 2 and PipeLength 10
            // give radius 0.0833, cross-section 0.0218 and 0.218 added to volume.
            var area = Math.PI * Math.Pow(vCalcDataReports.table.pipes.Diameter / 12.0 / 2.0, 2.0) * vCalcDataReports.table.pipes.PipeLength;
            volume += area;
            // Dry pipes count toward both totals: volume already holds this pipe's amount, and
            // dryVolume gets it too when the cached flag is true.
            if (scheduleMap.ContainsKey(vCalcDataReports.table.pipes.ScheduleGID) && scheduleMap[vCalcDataReports.table.pipes.ScheduleGID])
            {
                dryVolume += area;
            }

            // 0.#### prints up to four decimals and drops trailing zeros, so 120 prints as 120 and
            // 0.15 as 0.15, unlike the padded N formats around it.
            row.AddCell(vCalcDataReports.table.pipes.Cfactor.ToString("0.####"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.Roughness.ToString("N4"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.StartElevation.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.EndElevation.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.ComponentStr, string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.EQL.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.Length.ToString("N2"), string.Empty, string.Empty, string.Empty);
            // FlowDir uses its default ToString rather than a numeric format.
            row.AddCell(vCalcDataReports.table.pipes.FlowDir.ToString(), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.RealFlow.ToString("N2"), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.pf), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.pe), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.StartPressure), string.Empty, string.Empty, string.Empty);
            row.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.EndPRessure), string.Empty, string.Empty, string.Empty);
            row.AddCell(vCalcDataReports.table.pipes.Velocity.ToString("N2"), string.Empty, string.Empty, string.Empty);
            if (vCalcDataReports.table.projectInformation.isDarcy)
            {
                row.AddCell(vCalcDataReports.table.pipes.Reynolds.ToString("N2"), string.Empty, string.Empty, string.Empty);
                row.AddCell(vCalcDataReports.table.pipes.dw_f.ToString("N2"), string.Empty, string.Empty, string.Empty);
            }
        }

        table.EndBody();
        table.Dispose();
        return sb.ToString();
    }
}
