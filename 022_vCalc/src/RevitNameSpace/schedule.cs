/*
 * Builds a Revit schedule view whose header section shows a hydraulic summary of the current
 * design area. create() builds four shared cell styles once, then createSystemSchedule opens a
 * transaction, sets pageWidth and asks createSchedule for a schedule. That schedule is named from
 * the design area and project ID, and an existing one with the same name is reused and cleared
 * instead of a new sprinkler schedule being created. The header then gets two columns, a merged
 * title row and one label/value row per figure, each appended at the bottom by insertTitle or an
 * addRow overload. All document edits happen inside that one transaction, which is committed after
 * the last row.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BelsaVia;
using ZenbeRel;

namespace RevitNameSpace
{
    internal static class schedule
    {
        /// <summary>
        /// Constant text that insertTitle writes into the merged title row.
        /// </summary>
        public static string Title { get { return "Contoso Hydraulic Information"; } }

        /// <summary>
        /// Entry point: styles are built on the first call and kept in static fields for every
        /// later call.
        /// </summary>
        public static void create()
        {
            // styleLeft is the only one tested because setStyles assigns all four styles together.
            if (styleLeft == null) setStyles();

            createSystemSchedule();
        }

        /// <summary>
        /// All four styles share one options object that marks horizontal alignment and bold as
        /// overridden, so each style's own alignment and bold values apply to its cells.
        /// </summary>
        private static void setStyles()
        {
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

            // Same left alignment as styleLeft, but bold, for the title row.
            styleTitle = new TableCellStyle();
            styleTitle.SetCellStyleOverrideOptions(overrideOptions);
            styleTitle.FontHorizontalAlignment = HorizontalAlignmentStyle.Left;
            styleTitle.IsFontBold = true;
        }

        /// <summary>
        /// Returns the schedule to fill: it searches every ViewSchedule in the document for the
        /// generated name, so a second run refreshes the same view instead of adding another.
        /// </summary>
        private static ViewSchedule createSchedule(string name)
        {
            // Example: design area "A1" and project ID end "77" give "Design area A1   ID=77",
            // with three spaces before ID.
            string strName = "Design area " + vCalcData.table.designAreas.Name + "   ID=" + vCalcData.table.projectInformation.ProjectIdEnd;

            foreach (ViewSchedule schedule2 in new FilteredElementCollector(DalsaVia.appInfo.rt.doc).OfClass(typeof(ViewSchedule)))
            {
                if (schedule2.Name == strName)
                {
                    // A reused schedule keeps the field and filters from its creation; only its
                    // header section is emptied.
                    removeAllRowsAndColumns(schedule2);
                    return schedule2;
                }
            }

            ElementId categoryId = new ElementId(BuiltInCategory.OST_Sprinklers);
            // New schedules list elements of the sprinklers category.
            ViewSchedule schedule = ViewSchedule.CreateSchedule(DalsaVia.appInfo.rt.doc, categoryId);
            schedule.Name = strName;

            removeAllRowsAndColumns(schedule);

            TableData tableData = schedule.GetTableData();
            tableData.GetSectionData(SectionType.Body);

            // Adds the schedule's single field with a blank heading; its width reads pageWidth, so
            // pageWidth must already be set, as createSystemSchedule does before calling here.
            ScheduleField scheduleField = schedule.Definition.AddField((ScheduleFieldType)10, new ElementId((BuiltInParameter)(-1019005)));
            scheduleField.ColumnHeading = "";
            scheduleField.SheetColumnWidth = pageWidth;

            // Both filters test the same field against "ZZ", so the body lists only elements whose
            // value is above "ZZ".
            ScheduleFilter scheduleFilter = new ScheduleFilter(scheduleField.FieldId, ScheduleFilterType.GreaterThan, "ZZ");
            ScheduleFilter scheduleFilter2 = new ScheduleFilter(scheduleField.FieldId, ScheduleFilterType.GreaterThanOrEqual, "ZZ");

            schedule.Definition.AddFilter(scheduleFilter);
            schedule.Definition.AddFilter(scheduleFilter2);

            return schedule;
        }

        /// <summary>
        /// Empties the header section. Removal runs from the last index down, because removing
        /// upward would shift later rows onto indices the loop has already passed.
        /// </summary>
        private static void removeAllRowsAndColumns(ViewSchedule schedule)
        {
            TableSectionData tableSectionData = schedule.GetTableData().GetSectionData(SectionType.Header);

            for (int i = tableSectionData.NumberOfRows - 1; i >= 0; i--)
            {
                tableSectionData.RemoveRow(i);
            }

            for (int i = tableSectionData.NumberOfColumns - 1; i >= 0; i--)
            {
                tableSectionData.RemoveColumn(i);
            }
        }

        private static void createSystemSchedule()
        {
            // Every edit below belongs to this transaction, which is committed only after the last
            // row has been added.
            using (Transaction trans = new Transaction(DalsaVia.appInfo.rt.doc, "create schedule"))
            {
                trans.Start();
                // Replaces the 2.0 default; with 1.0 the two label/value columns are each set to
                // 0.5.
                pageWidth = 1.0;

                ViewSchedule schedule = createSchedule(Title);
                TableSectionData sectionData = schedule.GetTableData().GetSectionData(SectionType.Header);
                // Each insert appends a column at the end; addRow later splits each row at half
                // the column count, so the header needs these columns before any row is added.
                sectionData.InsertColumn(sectionData.NumberOfColumns);
                sectionData.InsertColumn(sectionData.NumberOfColumns);

                // The title merges across all current columns, so the columns have to be inserted
                // first.
                insertTitle(sectionData, Title);

                // Each row pairs a label string from project information with the matching
                // design-area value.
                addRow(sectionData, vCalcData.table.projectInformation.strRemoteAreaName, vCalcData.table.designAreas.Name);
                addRow(sectionData, vCalcData.table.projectInformation.strOccupancy, vCalcData.table.designAreasInfo.Occupancy);
                // Numeric values are converted to text with their unit label appended after a
                // space.
                addRow(sectionData, vCalcData.table.projectInformation.strSprinklerDensity, vCalcData.table.designAreasInfo.SprinklerDensity.ToString() + " " + vCalcData.table.projectInformation.strSprinklerDensityUnits);
                addRow(sectionData, vCalcData.table.projectInformation.strArea, vCalcData.table.designAreasInfo.Area.ToString() + " " + vCalcData.table.projectInformation.strAreaUnits);
                addRow(sectionData, vCalcData.table.projectInformation.strCoverage, vCalcData.table.designAreasInfo.Coverage.ToString() + " " + vCalcData.table.projectInformation.strCoverageUnits);
                addRow(sectionData, vCalcData.table.projectInformation.strSprinklerCount, vCalcData.table.designAreasInfo.SprinklerCount);
                addRow(sectionData, vCalcData.table.projectInformation.strHoseStreams, vCalcData.table.designAreasInfo.HoseStreams);

                // The total fixed flow is passed through gpmToLpm and then labelled with the
                // strGpm unit text.
                addRow(sectionData, res.Str("Fixed flows"), ConvertMetricImperial.gpmToLpm(vCalcData.table.fixedFlows.GetTotalFixedFlow(), true).ToString() + " " + ConvertMetricImperial.strGpm);
                addRow(sectionData, res.Str("Sprinkler Demand"), vCalcData.table.results.strSprinklerDemand);
                // System demand and total water are both followed by "@" and the system pressure.
                addRow(sectionData, res.Str("System Demand"), vCalcData.table.results.strSystemDemand + " @ " + vCalcData.table.results.strSystemPressure);
                addRow(sectionData, res.Str("Total water required (including hose streams)"), vCalcData.table.results.strTotalDemand + " @ " + vCalcData.table.results.strSystemPressure);

                trans.Commit();
            }
        }

        /// <summary>
        /// Null until setStyles runs on the first create(), then shared by every later schedule.
        /// </summary>
        private static TableCellStyle styleLeft = null;
        private static TableCellStyle styleRight = null;
        private static TableCellStyle styleCenter = null;
        private static TableCellStyle styleTitle = null;

        /// <summary>
        /// Appends a row, merges it from column 0 to the last column, and writes the Title property
        /// text in the bold title style.
        /// </summary>
        private static void insertTitle(TableSectionData section, string title)
        {
            section.InsertRow(section.NumberOfRows);

            int rowIndex = section.LastRowNumber;
            TableMergedCell tableMergedCell = new TableMergedCell(rowIndex, 0, rowIndex, section.NumberOfColumns - 1);
            section.SetMergedCell(rowIndex, 0, tableMergedCell);

            section.SetCellText(rowIndex, 0, Title);

            section.SetColumnWidth(rowIndex, pageWidth);
            section.SetCellStyle(rowIndex, 0, styleTitle);
        }

        /// <summary>
        /// Appends a single-cell row: the merge spans every column, desc goes in the first cell in
        /// the given style, and column 0 gets the full pageWidth.
        /// </summary>
        private static void addRow(TableSectionData section, TableCellStyle style, string desc)
        {
            section.InsertRow(section.NumberOfRows);

            int rowIndex = section.LastRowNumber;
            TableMergedCell tableMergedCell = new TableMergedCell(rowIndex, 0, rowIndex, section.NumberOfColumns - 1);
            section.SetMergedCell(rowIndex, 0, tableMergedCell);

            section.SetCellText(rowIndex, 0, desc);

            section.SetColumnWidth(0, pageWidth);
            section.SetCellStyle(rowIndex, 0, style);
        }

        /// <summary>
        /// Appends a label/value row. midPoint is NumberOfColumns / 2; with two columns it is 1, so
        /// the first merge covers column 0 only, the second covers column 1 only, and each column
        /// is set to half of pageWidth (0.5 at 1.0).
        /// </summary>
        private static void addRow(TableSectionData section, string desc, string value)
        {
            section.InsertRow(section.NumberOfRows);

            int rowIndex = section.LastRowNumber;
            int midPoint = section.NumberOfColumns / 2;

            TableMergedCell tableMergedCell = new TableMergedCell(rowIndex, 0, rowIndex, midPoint - 1);
            section.SetMergedCell(rowIndex, 0, tableMergedCell);
            section.SetColumnWidth(0, pageWidth * 0.5);

            tableMergedCell = new TableMergedCell(rowIndex, midPoint, rowIndex, section.NumberOfColumns - 1);
            section.SetMergedCell(rowIndex, midPoint, tableMergedCell);
            section.SetColumnWidth(1, pageWidth * 0.5);


            // Text goes to the first cell of each merged range; with two columns, column 1 is
            // where the second range starts.
            section.SetCellText(rowIndex, 0, desc);
            section.SetCellText(rowIndex, 1, value);

            section.SetCellStyle(rowIndex, 0, styleLeft);
            section.SetCellStyle(rowIndex, 1, styleLeft);
        }

        /// <summary>
        /// Appends a row with one cell per value, all in the given style, sets each of those
        /// columns to one twelfth of pageWidth (about 0.083 at 1.0), and returns the new row's
        /// index.
        /// </summary>
        private static int addRow(TableSectionData section, TableCellStyle style, List<string> vals)
        {
            section.InsertRow(section.NumberOfRows);

            int rowIndex = section.LastRowNumber;

            for (int c = 0; c < vals.Count; c++)
            {
                section.SetCellText(rowIndex, c, vals[c]);
                section.SetCellStyle(rowIndex, c, style);
                section.SetColumnWidth(c, pageWidth / 12.0);
            }

            return rowIndex;
        }

        /// <summary>
        /// Width unit for header columns; createSystemSchedule sets it to 1.0 before any column
        /// width is applied.
        /// </summary>
        private static double pageWidth = 2.0;
    }
}
