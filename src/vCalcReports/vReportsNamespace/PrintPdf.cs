/*
 * Names and generates a project's PDF report: the path is the project path with its extension
 * changed to .pdf, and create hands generation to CalcRptManager.
 */
using System.IO;
using vCalcReports;

namespace vReportsNamespace
{
    static class printPdf
    {
        public static string name(string prjFileName)
        {
            return Path.ChangeExtension(prjFileName, ".pdf");
        }

        public static void create(string prjFileName, MainWindow dlg)
        {
            var rptManager = new CalcRptManager(prjFileName, dlg);
            rptManager.GenerateReport();
        }

    }
}
