/*
 * Builds a Pictures report section from the screenshot rows. Each selected row adds an h3 with its
 * HTML-encoded name and an inline PNG from its base64 image column. Returns an empty string when
 * there are no rows.
 */
using System;
using reportsNamespace.Html;
using System.Data;
using vCalcDataReports;
using BelsaVia;



namespace vReportsNamespace
{
    static class Pictures
    {
        internal static string InsertPictures()
        {
            table.vikingScreenshots.read();
            if(table.vikingScreenshots.dt == null || table.vikingScreenshots.dt.Rows.Count == 0)
                return "";

            String results = 
            "<p> &nbsp;</p>" +
            "<div style='break-after:page'><br></div>" +
            "<h2>" + ZenbeRel.res.Str("Pictures") + "</h2>";

            foreach (DataRow dr in table.vikingScreenshots.dt.Rows)
            {
                // selected is stored as Int64 and any nonzero value includes the picture. If rows
                // exist but none are selected, only the heading is emitted.
                if ((Int64)dr["selected"] != 0)
                {
                    results += "<h3>" + System.Net.WebUtility.HtmlEncode((string)dr["name"]) + "</h3>";
                    string sImage = (string)dr["image"];
                    results += "<img style='max-width: 1000px' src='data:image/png;base64," + sImage + "'>";
                }
            }
            return results;
        }
    }
}
