/*
 * When the supply analysis flag is 1, draws one page of fifteen key-value rows describing the
 * supply and the computed demand, pressures and safety margins, with and without hose allowance.
 * Rows are drawn one after another with no NeedsPage check, so all of them go on the single page
 * begun here. Each call returns the Y for the next row.
 */
using Atalasoft.PdfDoc.Generating;
using BelsaVia;

namespace vReportsNamespace
{
    sealed class SupplyAnalysisReport : CalcPdfLayoutPage
    {
        internal SupplyAnalysisReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            // Returns before beginning a page when the flag is not 1, so the report adds nothing.
            if (vCalcDataReports.table.projectInformation.CheckedSupplyAnalysis != 1) return;

            bool alternate = false;
            PdfGeneratedPage page = BeginPage("Supply Analysis", false, out double currentY);

            // alternate is flipped inside each call, so the first row gets true and shading then
            // alternates.
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Supply"), vCalcDataReports.table.supply.NodeName, alternate = !alternate);
            // Raw pressures go through formatPressure with two decimals and get the strPsi label
            // appended. The str fields from results are used as already formatted.
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Static Pressure"), ConvertMetricImperial.formatPressure(vCalcDataReports.table.supply.StaticPressure, "N2") + " " + ConvertMetricImperial.strPsi, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Residual Pressure"), ConvertMetricImperial.formatPressure(vCalcDataReports.table.supply.ResidualPressure, "N2") + " " + ConvertMetricImperial.strPsi, alternate = !alternate);
            // Flow is formatted directly to two decimals and labeled with strGpm.
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Residual Flow"), vCalcDataReports.table.supply.ResidualFlow.ToString("N2") + " " + ConvertMetricImperial.strGpm, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Sprinkler Demand"), vCalcDataReports.table.results.strSprinklerDemand, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Fixed Flows"), vCalcDataReports.table.results.strFixedFlow, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("System Demand"), vCalcDataReports.table.results.strSystemDemand, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("System Pressure"), vCalcDataReports.table.results.strSystemPressure, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Supply Pressure Available"), vCalcDataReports.table.results.strSourcePsi, alternate = !alternate);
            // The safety margins are the only results values formatted here from numbers rather
            // than taken as prepared strings.
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Safety Margin"), ConvertMetricImperial.formatPressure(vCalcDataReports.table.results.safetyMargin, "N2") + " " + ConvertMetricImperial.strPsi, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Hose Allowance"), vCalcDataReports.table.results.strHoseAllowance, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("System Demand w/ Hose"), vCalcDataReports.table.results.strTotalDemand, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("System Pressure w/ Hose"), vCalcDataReports.table.results.strSystemPressure, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Supply Pressure Available w/ Hose"), vCalcDataReports.table.results.strSourcePsiTotal, alternate = !alternate);
            currentY = DrawKeyValueRow(page, currentY, ZenbeRel.res.Str("Safety Margin w/ Hose"), ConvertMetricImperial.formatPressure(vCalcDataReports.table.results.safetyMarginHose, "N2") + " " + ConvertMetricImperial.strPsi, alternate = !alternate);

            EndPage(page);
        }
    }
}
