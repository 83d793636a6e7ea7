/*
 * Builds the peak results sections of the report as HTML for the current design area,
 * table.designAreas.Id. InsertAllPeakResults lists peak pressure and flow per source.
 * InsertSpecificPeakResults loads the shift and sprinkler peak tables and emits one of them,
 * preferring shift results when they have rows. Each section is preceded by a spacer paragraph, a
 * page-break div and an h2 heading, then placed in a flex div around a simple-class table.
 * Pressures and flows pass through ConvertMetricImperial before printing.
 */
using System;
using System.Text;
using reportsNamespace.Html;
using System.Data;
using vCalcDataReports;
using BelsaVia;



namespace vReportsNamespace
{
    static class PeakResults
    {
        /// <summary>
        /// read loads dt for the design area and returns its row count; with no rows the whole
        /// section, heading included, is left out.
        /// </summary>
        internal static string InsertAllPeakResults()
        {
            int count = table.allPeakResults.read(table.designAreas.Id);
            if(count == 0)
                return "";

            StringBuilder s = new StringBuilder();

            using (Table t = new Table(s, "PeakResults", ""))
            {
                t.StartHead("", "PeakResults");
                // The header row is built once; each data row below gets its own AddRow inside a
                // single body.
                Row row = t.AddRow("", "");
                row.AddCell(ZenbeRel.res.Str("Design Area"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Source"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Peak Iteration"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Pressure ") + "[" + ConvertMetricImperial.strPsi + "]", "", "", "");
                row.AddCell(ZenbeRel.res.Str("Flow ") + "[" + ConvertMetricImperial.strGpm + "]", "", "", "");
                t.EndHead();
                t.StartBody("", "");

                foreach (DataRow dr in table.allPeakResults.dt.Rows)
                {
                    
                    row = t.AddRow("", "");
                    row.AddCell((string)dr["name"], "", "", "");
                    row.AddCell((string)dr["src_name"], "", "", "");
                    // These unboxing and string casts throw if a column holds DBNull or another
                    // type.
                    row.AddCell(((Int64)dr["peak_iteration_id"]).ToString(), "", "", "");
                    // The stored pressure goes through psiToBar and then formatPressure; flow goes
                    // through gpmToLpm.
                    row.AddCell(ConvertMetricImperial.formatPressure(ConvertMetricImperial.psiToBar((double)dr["pressure"]), "N2"), "", "", "");
                    row.AddCell(ConvertMetricImperial.gpmToLpm((double)dr["flow"], true).ToString("N2"), "", "", "");
                }
                t.EndBody();
            }
            // The spacer, page break and heading are put in front of the table so the section
            // starts on a new page.
            string results = 
            "<p> &nbsp;</p>" +
                "<div style='break-after:page'><br></div>" +
            "<h2>" + ZenbeRel.res.Str("Peak Results") + "</h2>" +
            "<div style='display: flex; flex-wrap: wrap;'>" +
            "<table class='simple' align=left>" + s.ToString() + 
            "</table></div>";
            return results;
        }

        /// <summary>
        /// Both tables are read here, which loads the dt that the two builders below iterate. Those
        /// builders do no read of their own.
        /// </summary>
        internal static string InsertSpecificPeakResults()
        {
            int shiftCount = table.shiftPeakResults.read(table.designAreas.Id);
            int revitCount = table.revitPeakResults.read(table.designAreas.Id);
            if (shiftCount == 0 && revitCount == 0)
                return "";

            // When both tables have rows, only the shift results are shown.
            if (shiftCount > 0)
                return InsertShiftPeakResults();
            return InsertRevitPeakResults();

        }

        /// <summary>
        /// Uses shiftPeakResults.dt as last loaded; called on its own it needs that read done
        /// first, and an empty dt still produces a heading with an empty table.
        /// </summary>
        internal static string InsertShiftPeakResults()
        {
            StringBuilder s = new StringBuilder();

            using (Table t = new Table(s, "ShiftPeakResults", ""))
            {
                t.StartHead("", "ShiftPeakResults");
                Row row = t.AddRow("", "");
                row.AddCell(ZenbeRel.res.Str("Peak Iteration"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Pipe ID"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Start Node"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("End Node"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Peak Length ") + "[" + ConvertMetricImperial.strFeet + "]", "", "", "");
                t.EndHead();
                t.StartBody("", "");

                foreach (DataRow dr in table.shiftPeakResults.dt.Rows)
                {
                    
                    row = t.AddRow("", "");
                    row.AddCell(((Int64)dr["peak_iteration_id"]).ToString(), "", "", "");
                    row.AddCell(((Int64)dr["pipe_id"]).ToString(), "", "", "");
                    row.AddCell((string)dr["start_name"], "", "", "");
                    row.AddCell((string)dr["end_name"], "", "", "");
                    // Peak length goes through FtoM before printing under the feet/metres label.
                    row.AddCell(ConvertMetricImperial.FtoM((double)dr["peak_length"], false).ToString("N2"), "", "", "");
                }
                t.EndBody();
            }
            string results = 
            "<p> &nbsp;</p>" +
                "<div style='break-after:page'><br></div>" +
            "<h2>" + ZenbeRel.res.Str("Shift Peak Results") + "</h2>" +
            "<div style='display: flex; flex-wrap: wrap;'>" +
            "<table class='simple' align=left>" + s.ToString() + 
            "</table></div>";
            return results;
        }

        /// <summary>
        /// Uses revitPeakResults.dt as last loaded by InsertSpecificPeakResults. Its flow cell
        /// reads real_flow, not flow.
        /// </summary>
        internal static string InsertRevitPeakResults()
        {
            StringBuilder s = new StringBuilder();

            using (Table t = new Table(s, "RevitPeakResults", ""))
            {
                t.StartHead("", "RevitPeakResults");
                Row row = t.AddRow("", "");
                row.AddCell(ZenbeRel.res.Str("Peak Iteration"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Sprinkler"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Pressure ") + "[" + ConvertMetricImperial.strPsi + "]", "", "", "");
                row.AddCell(ZenbeRel.res.Str("Flow ") + "[" + ConvertMetricImperial.strGpm + "]", "", "", "");
                t.EndHead();
                t.StartBody("", "");

                foreach (DataRow dr in table.revitPeakResults.dt.Rows)
                {
                    
                    row = t.AddRow("", "");
                    row.AddCell(((Int64)dr["peak_iteration_id"]).ToString(), "", "", "");
                    row.AddCell((string)dr["name"], "", "", "");
                    row.AddCell(ConvertMetricImperial.formatPressure(ConvertMetricImperial.psiToBar((double)dr["pressure"]), "N2"), "", "", "");
                    row.AddCell(ConvertMetricImperial.gpmToLpm((double)dr["real_flow"], true).ToString("N2"), "", "", "");
                }
                t.EndBody();
            }
            string results = 
            "<p> &nbsp;</p>" +
                "<div style='break-after:page'><br></div>" +
            "<h2>" + ZenbeRel.res.Str("Sprinkler Peak Results") + "</h2>" +
            "<div style='display: flex; flex-wrap: wrap;'>" +
            "<table class='simple' align=left>" + s.ToString() + 
            "</table></div>";
            return results;
        }
    }
}
