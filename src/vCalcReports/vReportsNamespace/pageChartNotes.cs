/*
 * Returns a definition-list HTML fragment: a translated Notes term and one entry pairing the chart
 * notes label with the project's chart notes text as stored.
 */
using System.Text;
using reportsNamespace.Html;
using vCalcDataReports;
using BelsaVia;

namespace vReportsNamespace
{
    static class pageChartNotes
    {
        internal static string InsertChartNotes()
        {
            StringBuilder s = new StringBuilder();

            string d2 = "<dd class=\"a\">";
            string c2 = "</dd>";

            s.AppendLine("<br><dt class=\"a\">" + ZenbeRel.res.Str("Notes") + "</dt>");
            s.AppendLine(d2 + table.projectInformation.strChartNotes + ": " + table.projectInformation.ChartNotes + c2);

            return s.ToString();
        }
    }
}
