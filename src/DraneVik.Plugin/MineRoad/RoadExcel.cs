/*
 * Writes string tables to worksheets, storing each cell as a number when its text parses as one;
 * the shared invariant culture keeps the decimal point fixed whatever the machine's locale.
 */
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.MineRoad.Logic;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraneVik.Plugin.Features.MineRoad {
    public static partial class RoadExcel {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The header fills row 1 and data starts at row 2. The grid covers at least the header row
        /// when rows is empty.
        /// </summary>
        static void Sheet(XLWorkbook wb, string name, string[] header, List<string[]> rows) {
            var ws = wb.AddWorksheet(name);
            ws.HeaderRow(1, header);
            for (int i = 0; i < rows.Count; i++)
                for (int c = 0; c < rows[i].Length; c++)
                    Set(ws.Cell(i + 2, c + 1), rows[i][c]);
            ws.Grid(1, Math.Max(1, rows.Count + 1), header.Length);
            ws.Columns(1, header.Length).AdjustToContents();
        }
        static void Set(IXLCell cell, string s) {
            // Spaces are removed before parsing, so "1 234.5" is stored as 1234.5. Text starting
            // with "Km" always stays text.
            if (double.TryParse(s.Replace(" ", ""), NumberStyles.Float, Inv, out var d) && !s.StartsWith("Km", StringComparison.Ordinal))
                cell.Value = d;
            else cell.Value = s;
        }
    }
}
