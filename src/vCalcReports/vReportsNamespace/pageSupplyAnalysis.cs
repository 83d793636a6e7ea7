/*
 * Builds the supply analysis summary as a two-column HTML table: the head row names the supply
 * node, and each body row pairs a localized label with a value. Values come from the shared supply
 * and results tables. Some are read as already formatted strings, while static pressure, residual
 * pressure and both safety margins go through formatPressure with the psi unit appended here. Rows
 * follow a fixed order: the demand figures without hose first, then the same figures with the hose
 * allowance.
 */
using System.Text;
using reportsNamespace.Html;
using BelsaVia;
using ZenbeRel;

namespace vReportsNamespace;

internal static class pageSupplyAnalysis
{
    /// <summary>
    /// Returns the table text from its own StringBuilder; the leading AppendLine puts a line break
    /// before the table markup.
    /// </summary>
    internal static string InsertSupplyAnalysis()
    {
        var sb = new StringBuilder();
        sb.AppendLine();

        var table = new Table(sb, "SupplyAnalysis", string.Empty);
        table.StartHead(string.Empty, "SupplyAnalysis");
        var row = table.AddRow(string.Empty, string.Empty);
        row.AddCell("<b>" + res.Str("Supply") + ":</b>", string.Empty, string.Empty, string.Empty);
        row.AddCell("<b>" + vCalcDataReports.table.supply.NodeName + "</b>", string.Empty, string.Empty, string.Empty);

        table.EndHead();
        table.StartBody(string.Empty, string.Empty);

        // Static and residual pressure are numbers formatted here, and residual flow below uses N2
        // with the gpm label.
        var r = table.AddRow(string.Empty, string.Empty);
        r.AddCell(res.Str("Static Pressure"), string.Empty, string.Empty, string.Empty);
        r.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.supply.StaticPressure) + " " + ConvertMetricImperial.strPsi, string.Empty, string.Empty, string.Empty);

        var r1 = table.AddRow(string.Empty, string.Empty);
        r1.AddCell(res.Str("Residual Pressure"), string.Empty, string.Empty, string.Empty);
        r1.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.supply.ResidualPressure) + " " + ConvertMetricImperial.strPsi, string.Empty, string.Empty, string.Empty);

        var r2 = table.AddRow(string.Empty, string.Empty);
        r2.AddCell(res.Str("Residual Flow"), string.Empty, string.Empty, string.Empty);
        r2.AddCell(vCalcDataReports.table.supply.ResidualFlow.ToString("N2") + " " + ConvertMetricImperial.strGpm, string.Empty, string.Empty, string.Empty);

        var r3 = table.AddRow(string.Empty, string.Empty);
        r3.AddCell(res.Str("Sprinkler Demand"), string.Empty, string.Empty, string.Empty);
        // The str-prefixed results values are inserted as stored, so their digits and units are
        // whatever results put in them.
        r3.AddCell(vCalcDataReports.table.results.strSprinklerDemand, string.Empty, string.Empty, string.Empty);

        var r4 = table.AddRow(string.Empty, string.Empty);
        r4.AddCell(res.Str("Fixed Flows"), string.Empty, string.Empty, string.Empty);
        r4.AddCell(vCalcDataReports.table.results.strFixedFlow, string.Empty, string.Empty, string.Empty);

        var r5 = table.AddRow(string.Empty, string.Empty);
        r5.AddCell(res.Str("System Demand"), string.Empty, string.Empty, string.Empty);
        r5.AddCell(vCalcDataReports.table.results.strSystemDemand, string.Empty, string.Empty, string.Empty);

        var r6 = table.AddRow(string.Empty, string.Empty);
        r6.AddCell(res.Str("System Pressure"), string.Empty, string.Empty, string.Empty);
        r6.AddCell(vCalcDataReports.table.results.strSystemPressure, string.Empty, string.Empty, string.Empty);

        var r7 = table.AddRow(string.Empty, string.Empty);
        r7.AddCell(res.Str("Supply Pressure Available"), string.Empty, string.Empty, string.Empty);
        r7.AddCell(vCalcDataReports.table.results.strSourcePsi, string.Empty, string.Empty, string.Empty);

        var r8 = table.AddRow(string.Empty, string.Empty);
        r8.AddCell(res.Str("Safety Margin"), string.Empty, string.Empty, string.Empty);
        // Safety margins are numeric, so they get formatPressure plus the psi label, unlike the
        // string results around them.
        r8.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.results.safetyMargin) + " " + ConvertMetricImperial.strPsi, string.Empty, string.Empty, string.Empty);

        var r9 = table.AddRow(string.Empty, string.Empty);
        r9.AddCell(res.Str("Hose Allowance"), string.Empty, string.Empty, string.Empty);
        r9.AddCell(vCalcDataReports.table.results.strHoseAllowance, string.Empty, string.Empty, string.Empty);

        var r10 = table.AddRow(string.Empty, string.Empty);
        r10.AddCell(res.Str("System Demand w/ Hose"), string.Empty, string.Empty, string.Empty);
        r10.AddCell(vCalcDataReports.table.results.strTotalDemand, string.Empty, string.Empty, string.Empty);

        var r11 = table.AddRow(string.Empty, string.Empty);
        r11.AddCell(res.Str("System Pressure w/ Hose"), string.Empty, string.Empty, string.Empty);
        r11.AddCell(vCalcDataReports.table.results.strSystemPressure, string.Empty, string.Empty, string.Empty);

        var r12 = table.AddRow(string.Empty, string.Empty);
        r12.AddCell(res.Str("Supply Pressure Available w/ Hose"), string.Empty, string.Empty, string.Empty);
        r12.AddCell(vCalcDataReports.table.results.strSourcePsiTotal, string.Empty, string.Empty, string.Empty);

        var r13 = table.AddRow(string.Empty, string.Empty);
        r13.AddCell(res.Str("Safety Margin w/ Hose"), string.Empty, string.Empty, string.Empty);
        r13.AddCell(ConvertMetricImperial.formatPressure(vCalcDataReports.table.results.safetyMarginHose) + " " + ConvertMetricImperial.strPsi, string.Empty, string.Empty, string.Empty);

        table.EndBody();
        // Dispose runs before sb is read, so anything the Table writes while closing is part of
        // the returned text.
        table.Dispose();
        return sb.ToString();
    }
}
