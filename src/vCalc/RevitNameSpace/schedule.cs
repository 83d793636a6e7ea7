/*
 * Builds a Revit schedule view whose header section holds a two-column summary of the current
 * design area and its hydraulic results. create() builds the four shared cell styles on its first
 * call, then createSystemSchedule opens one transaction, reuses or creates the schedule through
 * createSchedule, clears and refills its header rows, and commits. The schedule is found by a name
 * made from the design area name and project id, so running again for the same area overwrites
 * that schedule's header instead of adding another view. Every row helper appends at the end of
 * the header section, so rows appear in call order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZenbeRel;
using System.Collections.Generic;
using FenmeRia;
using vCalcData;
using BelsaVia;
using DalsaVia;
using RevitTraceUtils;

namespace RevitNameSpace
{
    /// <summary>
    ///     Builds the hydraulic information schedule in the model.
    /// </summary>
    internal static class schedule
    {
        /// <summary>
        /// The styles are static and shared across calls; they stay null until create() first runs
        /// setStyles, and create() checks only styleLeft to decide.
        /// </summary>
        private static TableCellStyle styleLeft = null;
        private static TableCellStyle styleRight = null;
        private static TableCellStyle styleCenter = null;
        private static TableCellStyle styleTitle = null;
        /// <summary>
        /// Width in feet used for column sizing; createSystemSchedule sets it to 1 before any
        /// schedule work, so the starting value of 2 is replaced on every create() run.
        /// </summary>
        private static double pageWidth = 2;

            /// <summary>
            /// Constant text used as the name argument to createSchedule and as the title row text.
            /// </summary>
            public static string Title   // property
        {
            get { return "Fabrikam Hydraulic Information"; }
        }

        public static void create()
        {
            if (styleLeft == null) setStyles();
            createSystemSchedule();
        }

        private static void setStyles()
        {
            // The override options enable alignment and bold on each style, so the
            // FontHorizontalAlignment and IsFontBold values set below are applied to cells.
            TableCellStyleOverrideOptions overrideOptions = new TableCellStyleOverrideOptions();
            overrideOptions.HorizontalAlignment = true;
            overrideOptions.Bold = true;

            styleLeft = new TableCellStyle();
            styleLeft.SetCellStyleOverrideOptions(overrideOptions);
            styleLeft.FontHorizontalAlignment = HorizontalAlignmentStyle.Left;
            styleLeft.IsFontBold = false;

            styleRight = new TableCellStyle();
            styleRight.SetCellStyleOverrideOptions(overrideOptions);
            styleRight.FontHorizontalAlignment = HorizontalAlignmentStyle.Right;
            styleRight.IsFontBold = false;

            styleCenter = new TableCellStyle();
            styleCenter.SetCellStyleOverrideOptions(overrideOptions);
            styleCenter.FontHorizontalAlignment = HorizontalAlignmentStyle.Center;
            styleCenter.IsFontBold = false;

            // Only the title style is bold; the other three differ only in alignment.
            styleTitle = new TableCellStyle();
            styleTitle.SetCellStyleOverrideOptions(overrideOptions);
            styleTitle.FontHorizontalAlignment = HorizontalAlignmentStyle.Left;
            styleTitle.IsFontBold = true;
        }

        /// <summary>
        /// Place a new schedule (or claim existing one) for our output in the model.
        /// </summary>
        private static ViewSchedule createSchedule(string name)
        {
            // Example: design area "A1" with project id "123" gives "Design area A1   ID=123". The
            // name argument is not used; this string alone decides whether a schedule is reused.
            string sname = "Design area " + table.designAreas.Name + "   ID=" + table.projectInformation.ProjectIdEnd;
            FilteredElementCollector collector =
                new FilteredElementCollector(appInfo.rt.doc).OfClass(typeof(ViewSchedule));
            foreach (ViewSchedule vs in collector)
            {
                if (vs.Name == sname)
                {
                    // A schedule found by name keeps its body field and filters; only its header
                    // rows and columns are cleared before reuse.
                    removeAllRowsAndColumns(vs);
                    return vs;
                }
            }

            // New schedules are made in the sprinkler category.
            ElementId categoryId = new ElementId(BuiltInCategory.OST_Sprinklers);
            ViewSchedule vsNew = ViewSchedule.CreateSchedule(appInfo.rt.doc, categoryId);
            vsNew.Name = sname;

            removeAllRowsAndColumns(vsNew);
            TableData vsTableData = vsNew.GetTableData();
            TableSectionData vsTableSectionData = vsTableData.GetSectionData(SectionType.Body);

            // The schedule must contain one filter.
            // But this filter can be no effect to our schedule.
            // Otherwise it will cause API failure.
            ScheduleField scheduleField = vsNew.Definition.AddField(
                ScheduleFieldType.RevitLinkType,
                new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH));

            scheduleField.ColumnHeading = "";
            // With pageWidth at 1 from createSystemSchedule, this body column is one foot wide.
            scheduleField.SheetColumnWidth = pageWidth;   // supposedly this sets column size in the free standing schedule. does it set it in the banner as well?!?!?  12 inch (1 foot) is the value

            ScheduleFilter lowerfilter = new ScheduleFilter(scheduleField.FieldId,
                    ScheduleFilterType.GreaterThan, "ZZ");
            ScheduleFilter upperfilter = new ScheduleFilter(scheduleField.FieldId,
                    ScheduleFilterType.GreaterThanOrEqual, "ZZ");

            // Both filters compare the same field with the value "ZZ"; they are added only when a
            // new schedule is created.
            vsNew.Definition.AddFilter(lowerfilter);
            vsNew.Definition.AddFilter(upperfilter);
            return vsNew;
        }

        private static void removeAllRowsAndColumns(ViewSchedule schedule)
        {
            // Create a section data var
            TableSectionData vsTableSectionData = schedule.GetTableData().GetSectionData(SectionType.Header);
            // Rows are removed from the last index down so the remaining indexes stay valid during
            // removal; columns are removed the same way. Only the header section is cleared; the
            // body is left as it is.
            for (int i = vsTableSectionData.NumberOfRows - 1; i >= 0; i--)
            {
                vsTableSectionData.RemoveRow(i);
            }
            for (int j = vsTableSectionData.NumberOfColumns - 1; j >= 0; j--)
            {
                vsTableSectionData.RemoveColumn(j);
            }
        }

        /// <summary>
        /// Call the various methods to save Project State and print out, etc.
        /// </summary>
        private static void createSystemSchedule()
        {

            // transaction nesting
            using (Transaction trans = new Transaction(appInfo.rt.doc, "create schedule"))
            {
                // All schedule changes below happen inside this transaction and are kept only if
                // Commit is reached.
                trans.Start();

                pageWidth = 1;  // in feet

                ViewSchedule vsNew = createSchedule(Title);

                TableData vsTableData = vsNew.GetTableData();
                TableSectionData vsTableSectionData = vsTableData.GetSectionData(SectionType.Header);

                // Add two columns first (assuming title is 2 columns)
                // we need at least two columns to set up the header ...
                vsTableSectionData.InsertColumn(vsTableSectionData.NumberOfColumns);
                // Each insert appends at the current column count, so after clearing the header
                // these calls give columns 0 and 1; the two-value addRow needs exactly two columns
                // to split at NumberOfColumns/2 = 1.
                vsTableSectionData.InsertColumn(vsTableSectionData.NumberOfColumns);


                // The title row is added first, then the labeled value rows in the order written
                // here.
                insertTitle(vsTableSectionData, Title);
                addRow(vsTableSectionData, table.projectInformation.strRemoteAreaName, table.designAreas.Name);
                addRow(vsTableSectionData, table.projectInformation.strOccupancy, table.designAreasInfo.Occupancy);
                addRow(vsTableSectionData, table.projectInformation.strSprinklerDensity, table.designAreasInfo.SprinklerDensity.ToString() + " " + table.projectInformation.strSprinklerDensityUnits);

                addRow(vsTableSectionData, table.projectInformation.strArea, table.designAreasInfo.Area.ToString() + " " + table.projectInformation.strAreaUnits);
                addRow(vsTableSectionData, table.projectInformation.strCoverage, table.designAreasInfo.Coverage.ToString() + " " + table.projectInformation.strCoverageUnits);
                addRow(vsTableSectionData, table.projectInformation.strSprinklerCount, table.designAreasInfo.SprinklerCount);
                addRow(vsTableSectionData, table.projectInformation.strHoseStreams, table.designAreasInfo.HoseStreams);
                // The total fixed flow goes through ConvertMetricImperial.gpmToLpm with its flag
                // set to true before the strGpm label is appended.
                addRow(vsTableSectionData, res.Str("Fixed flows"), ConvertMetricImperial.gpmToLpm(table.fixedFlows.GetTotalFixedFlow(), true).ToString() + " " + ConvertMetricImperial.strGpm);

                addRow(vsTableSectionData, res.Str("Sprinkler Demand"), table.results.strSprinklerDemand);
                // The system pressure text follows both the system demand and the total demand,
                // joined with " @ ".
                addRow(vsTableSectionData, res.Str("System Demand"), table.results.strSystemDemand + " @ " + table.results.strSystemPressure);
                addRow(vsTableSectionData, res.Str("Total water required (including hose streams)"), table.results.strTotalDemand + " @ " + table.results.strSystemPressure);



                trans.Commit();
            }
        }

        private static void insertTitle(TableSectionData section, string title)
        {
            // Appending at NumberOfRows puts the new row last, so LastRowNumber gives its index.
            section.InsertRow(section.NumberOfRows);
            int n = section.LastRowNumber;

            // Center
            TableMergedCell c = new TableMergedCell(n, 0, n, section.NumberOfColumns - 1);
            section.SetMergedCell(n, 0, c);
            // Writes the Title property, not the title parameter.
            section.SetCellText(n, 0, Title);
            section.SetColumnWidth(n, pageWidth);
            section.SetCellStyle(n, 0, styleTitle);
        }

        /// <summary>
        /// Insert a header line for given fields at the specified screen
        /// position.
        /// </summary>
        private static void addRow(TableSectionData section, TableCellStyle style, string desc)
        {
            section.InsertRow(section.NumberOfRows);
            int n = section.LastRowNumber;

            // merged column title
            TableMergedCell c = new TableMergedCell(n, 0, n, (section.NumberOfColumns) - 1);
            section.SetMergedCell(n, 0, c);

            section.SetCellText(n, 0, desc);
            section.SetColumnWidth(0, pageWidth);
            section.SetCellStyle(n, 0, style);
        }

        /// <summary>
        /// Insert a header line for given fields at the specified screen
        /// position.
        /// </summary>
        private static void addRow(TableSectionData section, string desc, string value)
        {
            section.InsertRow(section.NumberOfRows);
            int n = section.LastRowNumber;

            // With two columns m is 1, so the left cell covers column 0 and the right covers
            // column 1; each column gets half of pageWidth (0.5 ft when pageWidth is 1).
            int m = section.NumberOfColumns/2;

            // left colum title value
            // merged column title
            TableMergedCell c = new TableMergedCell(n, 0, n, m-1);
            section.SetMergedCell(n, 0, c);
            section.SetColumnWidth(0, pageWidth*0.5);

            c = new TableMergedCell(n, m, n, section.NumberOfColumns -1);
            section.SetMergedCell(n, m, c);
            section.SetColumnWidth(1, pageWidth*0.5);

            section.SetCellText(n, 0, desc);
            // The value is written to column 1, which is the start of the right merged cell only
            // when m is 1, that is with two columns.
            section.SetCellText(n, 1, value);
            section.SetCellStyle(n, 0, styleLeft);
            // Both label and value use the left-aligned, non-bold style.
            section.SetCellStyle(n, 1, styleLeft);
        }

        /// <summary>
        /// Insert a header line for given fields at the specified screen
        /// position.
        /// </summary>
        private static int addRow(TableSectionData section, TableCellStyle style, List<string> vals)
        {
            // insert a line after the previous.

            section.InsertRow(section.NumberOfRows);
            int n = section.LastRowNumber;

            // Writes one cell per list entry, starting at column 0, so the section needs at least
            // vals.Count columns. Each column is set to pageWidth/12, or one inch when pageWidth
            // is one foot.
            for (int i = 0; i < vals.Count; i++)
            {
                section.SetCellText(n, i, vals[i]);
                section.SetCellStyle(n, i, style);
                section.SetColumnWidth(i, pageWidth/12);
            }
            // Returns the index of the new row so callers can address it later.
            return n;
        }
    }
}
