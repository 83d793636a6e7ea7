/*
 * Builds HTML tables describing components for a report. The first is an EQL table with one column
 * per pipe size. The second gives a curve point table for each component and size pair. The third
 * is a flex pipe table with one column per flex length. Data comes through the `table` objects:
 * each `read` call is made before the properties it fills (Name, ShortName, GID, dt) are used, so
 * that order must be kept. Each method returns an empty string for an empty input list. Column
 * labels use metric or imperial descriptions according to ConvertMetricImperial.isMetric.
 */
using System;
using System.Collections.Generic;
using System.Text;
using reportsNamespace.Html;
using System.Data;
using vCalcDataReports;
using configNameSpace;
using BelsaVia;

namespace vReportsNamespace
{
    static class ComponentDetails
    {
        /// <summary>
        /// The header holds Component, Short Name, then one column per row of the sizes table; each
        /// gid adds one body block with the same number of cells.
        /// </summary>
        internal static string InsertEqlDetails(List<string> gids)
        {
            if (gids.Count == 0)
                return "";
            StringBuilder s = new StringBuilder();

            using (Table t = new Table(s, "eqlDetails", ""))
            {
                t.StartHead("", "EQL Details");
                // The row returned here is reused for the body cells added later;
                // StartBody/EndBody bracket each component's cells.
                Row row = t.AddRow("", "");
                row.AddCell(ZenbeRel.res.Str("Component"), "", "", "");
                row.AddCell(ZenbeRel.res.Str( "Short Name"), "", "", "");
                foreach (DataRow dr in table.sizes.dt.Rows)
                {
                    row.AddCell(ConvertMetricImperial.isMetric ? (string)dr["metric_desc"] : (string)dr["imperial_desc"], "", "", "");
                }
                t.EndHead();
                foreach (string gid in gids)
                {
                    t.StartBody("", "");
                    table.components.read(gid);

                    row.AddCell(table.components.Name, "", "", "");
                    row.AddCell(table.components.ShortName, "", "", "");
                    // Values are looked up by size id; a size with no entry is printed as "0",
                    // which keeps every body the same width as the header.
                    var res = table.eqlCurve.readForSubmittal(gid);
                    foreach (DataRow dr in table.sizes.dt.Rows)
                    {
                        // The unboxing cast needs the id column to hold Int64; any other stored
                        // type throws.
                        var sizeId = (long)dr["id"];
                        // readForSubmittal has already converted the EQL value for metric, so both
                        // branches of the metric check format it the same way.
                        row.AddCell(res.ContainsKey(sizeId) ? ConvertMetricImperial.isMetric ?
                            res[sizeId].ToString("N2") : res[sizeId].ToString("N2") : 
                            "0", "", "", "");
                    }
                    t.EndBody();
                }
            }

            return s.ToString();
        }

        /// <summary>
        /// Each entry is a size id and a component gid joined by configHA.qtyIdxSeperator. Empty
        /// pieces are dropped, so an entry without a gid part throws when the second piece is read.
        /// </summary>
        internal static string InsertCurveDetails(List<string> gidSizes)
        {
            if (gidSizes.Count == 0)
                return "";
            StringBuilder s = new StringBuilder();

            string[] split = new string[1] { configHA.qtyIdxSeperator };
            foreach(var gid in gidSizes)
            {
                string[] gid_idx = gid.ToString().Split(split, StringSplitOptions.RemoveEmptyEntries);
                long pipeSizeId;
                // If the size part does not parse, pipeSizeId stays 0, and the size label below is
                // skipped.
                long.TryParse(gid_idx[0], out pipeSizeId);
                string gidNoSize = gid_idx[1];
                table.components.read(gidNoSize);

                string size = "";
                // With size id 0 the heading line starts with a blank in place of a size
                // description.
                if(pipeSizeId != 0L) {
                    table.sizes.setRow(pipeSizeId);
                    size = ConvertMetricImperial.isMetric ? table.sizes.MetricSizeDesc : table.sizes.ImperialSizeDesc;
                }

                s.AppendLine("<br>");
                s.AppendLine(size + " " + table.components.Name + " " + table.components.ShortName);
                // eqlCurve.read picks the record for this component and size; its GID then keys
                // the curve points read next.
                table.eqlCurve.read(gidNoSize, pipeSizeId);
                table.curves.read(table.eqlCurve.GID);
                // A component with no curve points still gets its heading line but no table.
                if( table.curves.dt.Rows.Count != 0 ) {
                StringBuilder t2 = new StringBuilder();
                // The table is built in its own builder so it can be wrapped in the flex div and
                // simple-class table below.
                using (Table t = new Table(t2, "curve details", ""))
                {
                    t.StartHead("", "Curve Details");
                    Row row = t.AddRow("", "");
                    row.AddCell(ZenbeRel.res.Str(ZenbeRel.res.Str("Flow") + " [" + ConvertMetricImperial.strGpm + "]"), "", "", "");
                    row.AddCell(ZenbeRel.res.Str(ZenbeRel.res.Str("Pressure") + " [" + ConvertMetricImperial.strPsi + "]"), "", "", "");
                    t.EndHead();

                    foreach (DataRow dr2 in table.curves.dt.Rows)
                    {
                        t.StartBody("", "");
                        // Flow is printed as stored with four decimals, while pressure goes
                        // through formatPressure.
                        row.AddCell(((double)dr2["x"]).ToString("N4"), "", "", "");
                        row.AddCell(ConvertMetricImperial.formatPressure((double)dr2["y"], "N4"), "", "", "");
                        t.EndBody();
                    }
                    s.AppendLine("<div style='display: flex; flex-wrap: wrap;'>" +
                    "<table class='simple' align=left>" + t2.ToString() + 
                    "</table></div>");
                }
                }
            }

            return s.ToString();
        }

        /// <summary>
        /// Works like InsertEqlDetails, but the columns come from the flexLengths rows and each
        /// body has one cell per row loaded by eqlCurve.read(gid).
        /// </summary>
        internal static string InsertFlexDetails(List<string> flexGids)
        {
            if (flexGids.Count == 0)
                return "";
            StringBuilder s = new StringBuilder();


            using (Table t = new Table(s, "eqlDetails", ""))
            {
                t.StartHead("", "Flex Pipe Details");
                Row row = t.AddRow("", "");
                row.AddCell(ZenbeRel.res.Str("Component"), "", "", "");
                row.AddCell(ZenbeRel.res.Str("Short Name"), "", "", "");
                foreach (DataRow dr in table.flexLengths.dt.Rows)
                {
                    row.AddCell(ConvertMetricImperial.isMetric ? (string)dr["metric_desc"] : (string)dr["imperial_desc"], "", "", "");
                }
                t.EndHead();
                foreach (string gid in flexGids)
                {
                    t.StartBody("", "");
                    table.components.read(gid);

                    row.AddCell(table.components.Name, "", "", "");
                    row.AddCell(table.components.ShortName, "", "", "");
                    table.eqlCurve.read(gid);
                    // The eql cells are matched to the length columns only by row order, not by
                    // any id.
                    foreach (DataRow dr in table.eqlCurve.dt.Rows)
                    {
                        row.AddCell(((double)dr["eql"]).ToString("N2"), "", "", "");
                    }
                    t.EndBody();
                }
            }

            return s.ToString();
        }
    }
}
