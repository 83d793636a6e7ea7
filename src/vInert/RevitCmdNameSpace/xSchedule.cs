/*
 * Builds Revit schedule views that show project design data as text rows in each schedule's header
 * section. There is one schedule each for system information, hydraulic results, the bill of
 * materials and pipe-and-fitting lengths. create reloads shared data tables, builds the cell
 * styles once, and then calls one builder per checked option, each inside its own transaction.
 * Each builder sets the shared pageWidth, gets a cleared schedule from createSchedule, inserts its
 * header columns and appends rows through the addRow family, which reads pageWidth and the styles.
 * Several builders reread or switch state in the shared xDesignManagerData tables, so row contents
 * depend on the order in which sections are written.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using ZenbeRel;
using BelsaVia;
using EvraRen;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// All state lives in static fields, so pageWidth and the styles persist between calls to
    /// create and are shared by every builder.
    /// </summary>
    static class xSchedule

    {

        #region styles
        // -----------
        // table styles
        // for some reason the style is applied to every row after it is set, but the last style will be the default for the table
        private static TableCellStyle styleLeft = null;
        /// <summary>
        /// The styles stay null until setStyles runs. create checks only styleLeft before calling
        /// it, which covers all four because setStyles assigns them together.
        /// </summary>
        private static TableCellStyle styleRight = null;
        private static TableCellStyle styleCenter = null;
        private static TableCellStyle styleTitle = null;
        #endregion



        /// <summary>
        /// Each create* builder overwrites this before calling createSchedule (1.0 for system, BOM
        /// and spool, 2.0 for hydraulics). The row helpers therefore size columns with the value
        /// set by whichever builder is currently running.
        /// </summary>
        private static double pageWidth = 2.0;  // the width in inches that the page has to automatically distribute the accross the number of columns


        #region create

        // -------------
        // create data
        // -------------

        public static void create(bool checkedProject
                                , bool checkedHydraulics
                                , bool checkedBOM
                                , bool checkedSpool)
        {

            // These tables are loaded up front because later code reads them without reloading.
            // The spool builder walks vikingRevitElements.dt directly, and the pipe-system rows
            // read systemValues.Arbeitsdruck and pipeFlow nodes.
            xDesignManagerData.table.pipeFlow.read();
            xDesignManagerData.table.systemValues.read();
            xDesignManagerData.table.vikingRevitElements.read();



            // before any processing, establish format options
            if (styleLeft == null)
            {
                // Styles are built only on the first call, and later calls reuse the same
                // TableCellStyle objects. That matters because addRowBOM and addRowSpool detect
                // header rows by comparing the style argument with styleCenter by reference.
                setStyles();
            }

            // create another tab of the data, either 1) all system parameter / calcs, recreate tab if it exists
            // plus print BOM in seperate tab
            if (checkedProject)
            {
                // Each checked option commits in its own transaction, so a failure in one builder
                // leaves schedules already committed by earlier builders in place.
                createSystemSchedule();
            }
            if (checkedHydraulics)
            {
                createHydraulicsSchedule();
            }
            if (checkedBOM)
            {
                createBOMSchedule();
            }
            if (checkedSpool)
            {
                createSpoolSchedule();
            }

        }

        // --------------------
        // create project data
        // --------------------

        private static void setStyles()
        {
            // This single override options object, shared by all four styles, enables only
            // horizontal alignment and bold. Those two properties of each style therefore act as
            // overrides, and other formatting keeps the table defaults.
            TableCellStyleOverrideOptions options = new TableCellStyleOverrideOptions();
            options.HorizontalAlignment = true;
            options.Bold = true;


            styleLeft = new TableCellStyle();
            styleLeft.SetCellStyleOverrideOptions(options);
            styleLeft.FontHorizontalAlignment = HorizontalAlignmentStyle.Left;
            styleLeft.IsFontBold = false;



            styleRight = new TableCellStyle();
            styleRight.SetCellStyleOverrideOptions(options);
            styleRight.FontHorizontalAlignment = HorizontalAlignmentStyle.Right;
            styleRight.IsFontBold = false;

            styleCenter = new TableCellStyle();
            styleCenter.SetCellStyleOverrideOptions(options);
            styleCenter.FontHorizontalAlignment = HorizontalAlignmentStyle.Center;
            styleCenter.IsFontBold = false;

            styleTitle = new TableCellStyle();
            styleTitle.SetCellStyleOverrideOptions(options);
            styleTitle.FontHorizontalAlignment = HorizontalAlignmentStyle.Left;
            // styleTitle differs from styleLeft only by bold text; both align left.
            styleTitle.IsFontBold = true;


        }
        /// <summary>
        /// Writes customer and project fields as label/value pairs into a two-column header,
        /// following the same pattern as createSystemSchedule.
        /// </summary>
        private static void createProjectSchedule()
        {
            // Revit permits document changes only inside a started transaction. If an exception
            // leaves the using block before Commit, disposing the transaction rolls the schedule
            // changes back.
            using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc, "create schedule"))

            {

                t.Start();


                // pageWidth must be set before createSchedule, which copies it into the body
                // field's width.
                pageWidth = 1.0;
                ViewSchedule s;
                TableSectionData d;

                s = createSchedule("Project Information");
                TableData data = s.GetTableData();
                d = data.GetSectionData(SectionType.Header);

                // Two columns make addRow(desc, value) split at NumberOfColumns / 2 = 1, so each
                // label sits in column 0 and each value in column 1.
                d.InsertColumn(d.NumberOfColumns);
                d.InsertColumn(d.NumberOfColumns);

                insertTitle(d, "Project Information");


                addRow(d, xDesignManagerData.table.project.strKunde, xDesignManagerData.table.project.Kunde);
                addRow(d, xDesignManagerData.table.project.strProjektname, xDesignManagerData.table.project.Projektname);
                addRow(d, xDesignManagerData.table.project.strDatum, xDesignManagerData.table.project.Datum);
                addRow(d, xDesignManagerData.table.project.strGebaeude, xDesignManagerData.table.project.Gebaeude);
                addRow(d, xDesignManagerData.table.project.strBenutzer, xDesignManagerData.table.project.Benutzer);
                addRow(d, xDesignManagerData.table.project.strProjektnr, xDesignManagerData.table.project.Projektnr);
                addRow(d, xDesignManagerData.table.project.strLoeschbereich, xDesignManagerData.table.project.Loeschbereich);

                t.Commit();


            }

        }

        /// <summary>
        /// returns schedule of the given name or creates it if it does not exist
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static ViewSchedule createSchedule(string name)
        {
            // proper schedule name is ScheduleName plus the data set name
            string scheduleName = xDesignManagerData.table.velriRix.ScheduleName + " " + name + "   ID=" + xDesignManagerData.table.velriRix.ProjectIdEnd;

            // so if this is a new name, it should not find anything, but if it's the same Project_ID, it should find it

            FilteredElementCollector collector = new FilteredElementCollector(DalsaVia.appInfo.rt.doc);
            // Schedules are matched by exact name, so a schedule built earlier with the same
            // ScheduleName, data set name and ProjectIdEnd is reused. For example, "S", "Bill of
            // Material" and 42 give "S Bill of Material   ID=42".
            IEnumerable<Autodesk.Revit.DB.Element> viewSchedules = collector.OfClass(typeof(ViewSchedule));

            // find the schedule
            foreach (ViewSchedule s in viewSchedules)
            {
                if (s.Name == scheduleName)
                {
                    // use this schedule if we found it



                    removeAllRowsAndColumns(s);
                    // A reused schedule keeps the body field and filters it received when it was
                    // created; only its header section is cleared before the builder refills it.
                    return s;




                }

            }


            // create new schedule if we didn't find it
            ElementId catId = new ElementId((BuiltInCategory.OST_Sprinklers));
            // A new schedule is based on the Sprinklers category, and its body carries only the
            // single field added below.
            ViewSchedule schedule = ViewSchedule.CreateSchedule(DalsaVia.appInfo.rt.doc, catId);

            // name the new schedule

            schedule.Name = scheduleName;

            // now throw out all rows and columns, will add as we go
            removeAllRowsAndColumns(schedule);


            TableData data = schedule.GetTableData();
            TableSectionData d = data.GetSectionData(SectionType.Body);

            // The category parameter field gives the filters something to test. Its heading is
            // blanked and its sheet width comes from pageWidth.
            ScheduleField scheduleNameField = schedule.Definition.AddField(
                                ScheduleFieldType.Material,
                                new ElementId(BuiltInParameter.ELEM_CATEGORY_PARAM));

            scheduleNameField.ColumnHeading = "";
            scheduleNameField.SheetColumnWidth = pageWidth; // set to user-defined width


            // All schedule filters must hold at once, and no value is both not equal and equal to
            // the same text. The body therefore lists no elements, and only the header rows
            // written by the builders show.
            ScheduleFilter scheduleFilter = new ScheduleFilter(scheduleNameField.FieldId
                                                , ScheduleFilterType.NotEqual
                                                , "ZZ");
            ScheduleFilter scheduleFilter2 = new ScheduleFilter(scheduleNameField.FieldId
                                                , ScheduleFilterType.Equal
                                                , "ZZ");
            schedule.Definition.AddFilter(scheduleFilter);
            schedule.Definition.AddFilter(scheduleFilter2);



            return schedule;

        }


        /// <summary>
        /// Clears only the Header section, leaving the body untouched. Rows and then columns are
        /// deleted from the highest index down, so each removal leaves the remaining lower indices
        /// unchanged.
        /// </summary>
        private static void removeAllRowsAndColumns(ViewSchedule schedule)

        {

            // get table data
            TableData data = schedule.GetTableData();
            TableSectionData d = data.GetSectionData(SectionType.Header);

            // delete rows in current table data
            for (int i = d.NumberOfRows - 1; i >= 0; i--)
            {
                d.RemoveRow(i);
            }

            // delete columns in current table data
            for (int i = d.NumberOfColumns - 1; i >= 0; i--)
            {
                d.RemoveColumn(i);
            }

        }



        #endregion

        #region createView

        // ------------------------
        // create system calc data
        // ------------------------

        private static void createSystemSchedule()
        {

            // Two header columns give label/value rows split at column 1. The total pipe volume
            // row is added only for single-zone designs.
            using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc, "create schedule"))

            {

                t.Start();

                pageWidth = 1.0;

                ViewSchedule s;
                TableSectionData d;

                s = createSchedule("System Information");
                TableData data = s.GetTableData();
                // Rows go into the Header section, which createSchedule has just cleared, so every
                // run starts from an empty header.
                d = data.GetSectionData(SectionType.Header);


                d.InsertColumn( d.NumberOfColumns);
                d.InsertColumn(d.NumberOfColumns);

                insertTitle(d, "System Information");

                addRow(d, xDesignManagerData.table.project.strAgent, xDesignManagerData.table.systemConfig.valAgent);
                addRow(d, ZenbeRel.res.Str("Pressure"), xDesignManagerData.table.plant.Flaschendruck_us.ToString("#### " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi));
                addRow(d, xDesignManagerData.table.plant.AusbringzeitStr, xDesignManagerData.table.plant.Ausbringzeit.ToString("###.## sec"));
                // Konzentration is divided by 100 because the % format multiplies by 100: a stored
                // 5.6 becomes 0.056 and prints as "5.6%".
                addRow(d, ZenbeRel.res.Str("Design concentration"), (xDesignManagerData.table.qty.Konzentration / 100.0).ToString("##.##%"));
                addRow(d, xDesignManagerData.table.plant.HoeheNNStr, xDesignManagerData.table.plant.HoeheNN.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet);
                addRow(d, xDesignManagerData.table.project.strRichtlinie, xDesignManagerData.table.project.valRichtlinie);
                addRow(d, xDesignManagerData.table.project.strApproval, xDesignManagerData.table.project.valApproval);
                addRow(d, xDesignManagerData.table.plant.ScheduleHDStr, xDesignManagerData.table.plant.ScheduleHD + "/" + xDesignManagerData.table.plant.ScheduleD);
                addRow(d, xDesignManagerData.table.plant.DuesenkatalogStr, xDesignManagerData.table.plant.Duesenkatalog);

                // don't show total volume for multi zone.  makes no sense
                if (!xDesignManagerData.table.selneRix.isMultiZone)
                {
                    addRow(d, ZenbeRel.res.Str("Total pipe volume"), xDesignManagerData.table.pipe.totalVolume(-1).ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strGallons);
                }



                t.Commit();


            }

        }


        /// <summary>
        /// Appends two merged full-width rows: the first always shows velriRix.ScheduleName and the
        /// second shows the given title. The merge spans the columns present at call time, so
        /// builders insert their columns before calling this.
        /// </summary>
        private static void insertTitle(TableSectionData section, string title)
        {
            section.InsertRow(section.NumberOfRows);


            int row = section.LastRowNumber;
            TableMergedCell cell = new TableMergedCell(row, 0, row, section.NumberOfColumns - 1);
            section.SetMergedCell(row, 0, cell);
            section.SetCellText(row, 0, xDesignManagerData.table.velriRix.ScheduleName);
            section.SetColumnWidth(row, pageWidth);

            // apply style
            section.SetCellStyle(styleLeft);



            section.InsertRow(section.NumberOfRows);


            row = section.LastRowNumber;
            cell = new TableMergedCell(row, 0, row, section.NumberOfColumns - 1);
            section.SetMergedCell(row, 0, cell);
            section.SetCellText(row, 0, title);
            section.SetColumnWidth(row, pageWidth);

            // apply style
            section.SetCellStyle(styleLeft);

        }
        /// <summary>
        /// Writes one text line merged across every current column. It is used for spacer rows,
        /// section titles, status text and notes, and the style picks alignment and boldness, such
        /// as styleTitle for headings.
        /// </summary>
        private static void addRow(TableSectionData section, TableCellStyle style, string desc)
        {
            section.InsertRow(section.NumberOfRows);

            int row = section.LastRowNumber;
            TableMergedCell cell = new TableMergedCell(row, 0, row, section.NumberOfColumns - 1);
            section.SetMergedCell(row, 0, cell);

            section.SetCellText(row, 0, desc);
            section.SetColumnWidth(0, pageWidth);
            section.SetCellStyle(row, 0, style);
        }

        /// <summary>
        /// Splits the row at NumberOfColumns / 2 using integer division. With 2 columns the label
        /// is in column 0 and the value in column 1; with 12 columns the label merges over 0–5 and
        /// the value over 6–11.
        /// </summary>
        private static void addRow(TableSectionData section, string desc, string value)
        {

            section.InsertRow(section.NumberOfRows);

            int row = section.LastRowNumber;
            int column = section.NumberOfColumns / 2;


            TableMergedCell cell = new TableMergedCell(row, 0, row, column - 1);
            section.SetMergedCell(row, 0, cell);
            // Each half sets the width of its first column to half the page width; both halves use
            // styleLeft regardless of any section style.
            section.SetColumnWidth(0, pageWidth * 0.5);


            cell = new TableMergedCell(row, column, row, section.NumberOfColumns - 1);
            section.SetMergedCell(row, column, cell);
            section.SetColumnWidth(column, pageWidth * 0.5);


            section.SetCellText(row, 0, desc);
            section.SetCellText(row, column, value);

            section.SetCellStyle(row, 0, styleLeft);
            // Returning nothing here differs from the list overload, which returns the new row
            // index.
            section.SetCellStyle(row, column, styleLeft);
        }


        /// <summary>
        /// Places one value per column starting at column 0 and sets each used column to a twelfth
        /// of pageWidth. With the hydraulics width of 2.0 that gives about 0.167 inch per column.
        /// Returns the index of the new row.
        /// </summary>
        private static int addRow(TableSectionData section, TableCellStyle style, List<string> vals)
        {

            section.InsertRow(section.NumberOfRows);

            int row = section.LastRowNumber;

            for (int i = 0; i < vals.Count; i++)
            {

                section.SetCellText(row, i, vals[i]);
                section.SetCellStyle(row, i, style);
                section.SetColumnWidth(i, pageWidth / 12.0);
            }

            return row;
        }

        /// <summary>
        /// Fills one cell per value. Only rows written with styleCenter, the header style, also set
        /// widths: three columns at a tenth of pageWidth and a fourth at seven tenths when four or
        /// more values are given. With pageWidth 1.0 and three BOM columns, each column is 0.1.
        /// </summary>
        private static int addRowBOM(TableSectionData section, TableCellStyle style, List<string> vals)
        {

            section.InsertRow(section.NumberOfRows);

            int row = section.LastRowNumber;

            for (int i = 0; i < vals.Count; i++)
            {

                section.SetCellText(row, i, vals[i]);
                section.SetCellStyle(row, i, style);
            }

            if (style == styleCenter)
            {
                // we are making a header
                section.SetColumnWidth(0, pageWidth * 0.10);
                section.SetColumnWidth(1, pageWidth * 0.10);
                section.SetColumnWidth(2, pageWidth * 0.10);
                if (vals.Count > 3) section.SetColumnWidth(3, pageWidth * 0.7);
            }

            return row;
        }

        /// <summary>
        /// Works like addRowBOM but is sized for the five spool columns. With pageWidth 1.0 the
        /// header row sets four columns to 0.1 and the fitting column to 0.6, a total of 1.0.
        /// </summary>
        private static int addRowSpool(TableSectionData section, TableCellStyle style, List<string> vals)
        {

            section.InsertRow(section.NumberOfRows);

            int row = section.LastRowNumber;

            for (int i = 0; i < vals.Count; i++)
            {

                section.SetCellText(row, i, vals[i]);
                section.SetCellStyle(row, i, style);
            }

            if (style == styleCenter)
            {
                // we are making a header
                section.SetColumnWidth(0, pageWidth * 0.10);
                section.SetColumnWidth(1, pageWidth * 0.10);
                section.SetColumnWidth(2, pageWidth * 0.10);
                section.SetColumnWidth(3, pageWidth * 0.10);
                section.SetColumnWidth(4, pageWidth * 0.60);
            }

            return row;
        }


        // -------------------------
        // create hydraulic calc data
        // -------------------------

        private static void createHydraulicsSchedule()

        {


            // Hydraulics uses twice the page width on a twelve-column grid, so each column gets
            // 2.0 / 12 ≈ 0.167 from the list addRow.
            using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc, "create schedule"))

            {

                t.Start();

                pageWidth = 2.0;

                ViewSchedule s;
                TableSectionData d;

                s = createSchedule("Hydraulic Information");
                TableData data = s.GetTableData();
                d = data.GetSectionData(SectionType.Header);

                for (int i = 0; i < 12; i++)
                {
                    d.InsertColumn(i);
                }

                // This call order fixes the order of sections in the header. insert_Nozzles adds a
                // thirteenth column, so merged rows written after it span 13 columns while earlier
                // ones span 12.
                insert_Calculation(d);
                insert_Volume(d);
                insert_Container(d);
                insert_PipeSystem(d);
                insert_Nozzles(d);
                insert_PressureRelief(d);


                t.Commit();


            }

        }

        /// <summary>
        /// Optional columns depend on system flags. isMX1230 adds the dp_Raum_u and humidity
        /// columns, and isOXEOPR, or isOXEOCF in a multi-zone design, adds a vent-open time column.
        /// The data rows below test the same flags.
        /// </summary>
        private static void insert_PressureRelief(TableSectionData section)
        {
            addRow(section, styleTitle, "          ");
            addRow(section, styleTitle, "Pressure Relief");

            List<string> vals = new List<string>();
            vals.Add(xDesignManagerData.table.vent.RaumnameStr);
            vals.Add(xDesignManagerData.table.vent.Vol_RaumStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + " ]");
            vals.Add(xDesignManagerData.table.vent.dp_Raum_oStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf + " ]");
            if (xDesignManagerData.table.systemConfig.isMX1230)
            {
                vals.Add(xDesignManagerData.table.vent.dp_Raum_uStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf + " ]");
            }
            vals.Add(xDesignManagerData.table.vent.XX_negStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch2 + " ]");
            if (xDesignManagerData.table.systemConfig.isMX1230)
            {
                vals.Add(xDesignManagerData.table.vent.luftfeuchteStr + Environment.NewLine + " [ % ]");
            }
            if (xDesignManagerData.table.systemConfig.isOXEOPR
                  || (xDesignManagerData.table.systemConfig.isOXEOCF && xDesignManagerData.table.selneRix.isMultiZone))             
            {
                vals.Add("Vent open " + Environment.NewLine + " [ seconds ]");
            }
            addRow(section, styleCenter, vals);

            // vent.read is called once per room name and the inner loop walks vent.dt afterwards,
            // so each pass writes the vent rows read for that room.
            foreach (string item in xDesignManagerData.table.room.allRooms())
            {
                xDesignManagerData.table.vent.read(item);
                foreach (DataRow r in xDesignManagerData.table.vent.dt.Rows)
                {

                    // setRow loads the current DataRow into the table's properties, and every
                    // property read that follows depends on it.
                    xDesignManagerData.table.vent.setRow(r);
                    vals = new List<string>();
                    vals.Add(xDesignManagerData.table.vent.Raumname);
                    // Stored metric values are converted for display: cubic metres to cubic feet,
                    // pascals to psf and square centimetres to square inches. The "##.##" format
                    // prints zero as an empty cell.
                    vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3(xDesignManagerData.table.vent.Vol_Raum).ToString("##.##"));
                    vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.paToPsf(xDesignManagerData.table.vent.dp_Raum_o).ToString("##.##"));
                    if (xDesignManagerData.table.systemConfig.isMX1230)
                    {
                        vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.paToPsf(xDesignManagerData.table.vent.dp_Raum_u).ToString("##.##"));
                    }
                    // MX1230 systems report the XX_neg area and others report XX_pos_val; both go
                    // through the same cm²-to-in² conversion.
                    double dAreaCM2 = xDesignManagerData.table.systemConfig.isMX1230 ? xDesignManagerData.table.vent.XX_neg : xDesignManagerData.table.vent.XX_pos_val;
                    vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.Cm2ToInch2(dAreaCM2).ToString("##.##"));
                    if (xDesignManagerData.table.systemConfig.isMX1230)
                    {
                        vals.Add(xDesignManagerData.table.vent.luftfeuchte.ToString("##.##"));
                    }
                    if (xDesignManagerData.table.systemConfig.isOXEOPR)
                    {
                        vals.Add(xDesignManagerData.table.vent.Oeffnungszeit.ToString());
                    }
                    if (xDesignManagerData.table.systemConfig.isOXEOCF && xDesignManagerData.table.selneRix.isMultiZone)
                    {
                        vals.Add(xDesignManagerData.table.vent.DischargeTime95.ToString());
                    }


                    addRow(section, styleRight, vals);





                }
            }

        }
        /// <summary>
        /// Adds column 12 between the spacer row and the title. The title, the nozzle rows and
        /// later sections' merged rows therefore cover 13 columns, while the ten nozzle values fill
        /// columns 0–9.
        /// </summary>
        private static void insert_Nozzles(TableSectionData section)
        {

            addRow(section, styleTitle, "          ");
            section.InsertColumn(12);
            addRow(section, styleTitle, "Nozzles");

            List<string> vals = new List<string>();
            vals.Add(xDesignManagerData.table.nozzle.DNrStr);
            vals.Add(xDesignManagerData.table.nozzle.RP_einStr);
            vals.Add(xDesignManagerData.table.nozzle.BezeichnungStr);
            vals.Add(xDesignManagerData.table.nozzle.ArtikelnummerStr);
            vals.Add(xDesignManagerData.table.nozzle.NennweiteStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]");
            vals.Add(xDesignManagerData.table.nozzle.BlendeStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]");
            vals.Add(xDesignManagerData.table.nozzle.p_vorStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + " ]");
            vals.Add(xDesignManagerData.table.nozzle.RaumStr + "|" + xDesignManagerData.table.nozzle.RaumteilStr);
            // When Dueseneingabe_proz is 0 the discharge column is labelled in pounds, otherwise
            // in percent. The data rows print Austrag unchanged in both cases.
            if (xDesignManagerData.table.plant.Dueseneingabe_proz == 0)
            {
                vals.Add(xDesignManagerData.table.nozzle.AustragStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]");
            }
            else
            {
                vals.Add(xDesignManagerData.table.nozzle.AustragStr + Environment.NewLine + " [ % ]");
            }
            vals.Add(xDesignManagerData.table.nozzle.Austrag_LMStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]");

            addRow(section, styleCenter, vals);


            xDesignManagerData.table.nozzle.read(true);  // read with ZoneId
            xDesignManagerData.table.pipeFlow.read();

            // Every nozzle row, like the header, is written with styleCenter, and each call to the
            // list addRow resets the widths of the columns it fills.
            foreach (DataRow r in xDesignManagerData.table.nozzle.dt.Rows)
            {

                xDesignManagerData.table.nozzle.setRow(r);
                vals = new List<string>();
                vals.Add(xDesignManagerData.table.nozzle.DNr.ToString());
                vals.Add(xDesignManagerData.table.nozzle.RP_ein.ToString());
                vals.Add(xDesignManagerData.table.nozzle.Bezeichnung);
                vals.Add(xDesignManagerData.table.nozzle.Artikelnummer.ToString());
                vals.Add(xDesignManagerData.table.nozzle.NennweiteText);
                vals.Add(xDesignManagerData.table.nozzle.Blende.ToString());
                vals.Add(xDesignManagerData.table.nozzle.p_vor.ToString());
                vals.Add(xDesignManagerData.table.nozzle.Raum + "|" + xDesignManagerData.table.nozzle.Raumteil);
                vals.Add(xDesignManagerData.table.nozzle.Austrag.ToString());
                vals.Add(xDesignManagerData.table.nozzle.Austrag_LM.ToString());

                addRow(section, styleCenter, vals);





            }

        }
        /// <summary>
        /// Multi-zone designs get one titled block per zone from insert_multiZonePipeSystems, and
        /// the early return skips the single "Pipe System" block used otherwise.
        /// </summary>
        private static void insert_PipeSystem(TableSectionData section)
        {


            if (xDesignManagerData.table.selneRix.isMultiZone)
            {
                insert_multiZonePipeSystems(section);
                return;
            }

            addRow(section, styleTitle, "          ");
            addRow(section, styleTitle, "Pipe System");

            insert_SinglePipeSystem(section);
        }


        private static void insert_multiZonePipeSystems(TableSectionData section)
        {
            // make sure zones are built
            xDesignManagerData.table.selneRix.buildZones();
            // buildZones runs before read so that dtZone holds the current zone list when the loop
            // starts.
            xDesignManagerData.table.selneRix.read();

            // The current zone is saved because the loop switches CurrentZoneId and rereads pipe
            // for each zone. It is restored after the loop so that later sections see the original
            // zone.
            long originalZoneId = xDesignManagerData.table.selneRix.CurrentZoneId;

            // loop through each zone, and for each zone with calculated data, 
            foreach (DataRow r in xDesignManagerData.table.selneRix.dtZone.Rows)
            {


                // A return of 0 from pipeFlow.read for the zone id is treated as calculated flow
                // data being present. Any other value writes a "do not exist" line for that zone
                // instead of a table.
                if (xDesignManagerData.table.pipeFlow.read((long)r["id"]) == 0)
                {

                    addRow(section, styleTitle, "          ");
                    addRow(section, styleTitle, "Pipe System for Zone " + (string)r["name"]);


                    // CurrentZoneId is set before pipe.read, so the pipe table is reread after the
                    // switch to this zone and matches the pipeFlow data just read.
                    xDesignManagerData.table.selneRix.CurrentZoneId = (long)r["id"];
                    xDesignManagerData.table.pipe.read();

                    insert_SinglePipeSystem(section);
                }
                else
                {
                    addRow(section, styleTitle, "          ");
                    addRow(section, styleTitle, "Calculations for Zone " + (string)r["name"] + " do not exist");
                }


            }

            // Rereading both pipe and pipeFlow for the original zone leaves the shared tables in
            // the state they had before the loop.
            xDesignManagerData.table.selneRix.CurrentZoneId = originalZoneId;
            xDesignManagerData.table.pipe.read();
            xDesignManagerData.table.pipeFlow.read(originalZoneId);




        }
        /// <summary>
        /// Writes an eleven-column header and then one row per pipe in pipe.dt. It relies on pipe
        /// and pipeFlow having been read for the same zone.
        /// </summary>
        private static void insert_SinglePipeSystem(TableSectionData section)
        {



            List<string> vals = new List<string>();
            vals.Add(xDesignManagerData.table.pipe.RP_einStr);
            vals.Add(xDesignManagerData.table.pipe.RP_ausStr);
            vals.Add(xDesignManagerData.table.pipe.NennweiteStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + " ]");
            vals.Add(xDesignManagerData.table.pipe.LaengeStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + " ]");
            vals.Add(xDesignManagerData.table.pipe.AusrichtungStr);
            vals.Add(xDesignManagerData.table.pipe.SystemPartStr);
            vals.Add(xDesignManagerData.table.pipe.ComponentStr);
            vals.Add(xDesignManagerData.table.pipe.MPRohrStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLbSec + " ]");
            vals.Add(xDesignManagerData.table.pipeFlow.p_ausStartStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + " ] ");
            vals.Add(xDesignManagerData.table.pipeFlow.p_ausStr + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + " ] ");
            vals.Add(xDesignManagerData.table.pipe.DuesennrStr);





            addRow(section, styleCenter, vals);

            foreach (DataRow r in xDesignManagerData.table.pipe.dt.Rows)
            {

                xDesignManagerData.table.pipe.setRow(r);

                vals = new List<string>();

                // Container rows leave the node, diameter and length cells blank but still add
                // four placeholders, so all eleven values stay aligned with the header.
                if (xDesignManagerData.table.pipe.SystemPartText == "Container")
                {
                    vals.Add("   ");
                    vals.Add("   ");
                    vals.Add("   ");
                    vals.Add("   ");
                }
                else
                {
                    vals.Add(xDesignManagerData.table.pipe.RP_ein.ToString());
                    // A negative RP_aus prints as a blank outlet node cell.
                    if (xDesignManagerData.table.pipe.RP_aus >= 0)
                    {
                        vals.Add(xDesignManagerData.table.pipe.RP_aus.ToString());
                    }
                    else
                    {
                        vals.Add("   ");
                    }
                    // Nennweite is used as a key into dMmToInch, so a diameter absent from that
                    // table throws KeyNotFoundException.
                    vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.dMmToInch[xDesignManagerData.table.pipe.Nennweite].ToString());

                    vals.Add(xDesignManagerData.table.pipe.LaengeText);
                }

                vals.Add(getDirectionString(xDesignManagerData.table.pipe.Ausrichtung));
                vals.Add(xDesignManagerData.table.pipe.SystemPartText);
                vals.Add(xDesignManagerData.table.pipe.ComponentText);
                vals.Add(xDesignManagerData.table.pipe.MPRohr.ToString());
                double dPressure = 0;
                // A pipe starting at node 0 takes its inlet pressure from Arbeitsdruck on MX1230
                // systems or Flaschendruck otherwise. Every other pipe uses the outlet pressure
                // p_aus of its inlet node.
                if (xDesignManagerData.table.pipe.RP_ein == 0)
                {
                    if (xDesignManagerData.table.systemConfig.isMX1230)
                    {
                        dPressure = xDesignManagerData.table.systemValues.Arbeitsdruck;
                    }
                    else
                    {
                        dPressure = xDesignManagerData.table.plant.Flaschendruck;
                    }
                }
                else
                {
                    // getNode selects the node whose values pipeFlow.p_aus then returns, so it
                    // must run before each p_aus read. The second call below switches to the
                    // outlet node.
                    xDesignManagerData.table.pipeFlow.getNode(xDesignManagerData.table.pipe.RP_ein);
                    dPressure = xDesignManagerData.table.pipeFlow.p_aus;
                }
                // Bar is converted to psi, and "####.#0" prints two decimals with no leading zero
                // below 1: 123.456 gives "123.46" and 0.5 gives ".50".
                vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(dPressure, true).ToString("####.#0"));

                xDesignManagerData.table.pipeFlow.getNode(xDesignManagerData.table.pipe.RP_aus);
                vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(xDesignManagerData.table.pipeFlow.p_aus, true).ToString("####.#0"));
                vals.Add(xDesignManagerData.table.pipe.DuesennrText);

                addRow(section, styleCenter, vals);
            }
        }
        /// <summary>
        /// Maps the codes 6, 8, 9, 2, 3 and 4 to the axis labels shown; any other code returns an
        /// empty string.
        /// </summary>
        public static string getDirectionString(long v)
        {
            switch (v)
            {
                case 6:
                    return "+X";
                case 8:
                    return "+Y";
                case 9:
                    return "+Z";
                case 2:
                    return "-Y";
                case 3:
                    return "-Z";
                case 4:
                    return "-X";
                default:
                    return "";
            }

        }

        /// <summary>
        /// Writes one header row and one data row. plant and flask are reread here so that the row
        /// describes the flask selected by plant.FlaschenArtikelnummer.
        /// </summary>
        private static void insert_Container(TableSectionData section)
        {


            addRow(section, styleTitle, "          ");
            addRow(section, styleTitle, "Container");




            List<string> vals = new List<string>();
            vals.Add(xDesignManagerData.table.flask.ArtNrStr);
            vals.Add(xDesignManagerData.table.flask.VolumenStr + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + " ]");
            vals.Add(xDesignManagerData.table.flask.DruckStr + Environment.NewLine + "  [ psi ]");
            vals.Add(xDesignManagerData.table.containerCalculation.strFuellmengeGerundet + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]");
            vals.Add(xDesignManagerData.table.flask.VentilStr);
            vals.Add(xDesignManagerData.table.containerCalculation.strFuellgrad + Environment.NewLine + " [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb3 + " ]");
            vals.Add(ZenbeRel.res.Str("Quantity"));
            vals.Add("Req. Agent quantity" + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]");
            vals.Add("Tot. Agent quantity" + Environment.NewLine+ "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]");
            vals.Add(xDesignManagerData.table.plant.UmgebungstemperaturStr + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees + " ]");


            addRow(section, styleCenter, vals);

            xDesignManagerData.table.plant.read();
            xDesignManagerData.table.flask.readFlask(xDesignManagerData.table.plant.FlaschenArtikelnummer);


            vals = new List<string>();
            vals.Add(xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString());
            vals.Add(xDesignManagerData.table.flask.Volumen_us.ToString());
            vals.Add(xDesignManagerData.table.flask.Druck_us.ToString());

            // On MX1230 systems the fill quantity comes preformatted from containerCalculation;
            // other systems convert flask.NomFuellmenge from kilograms to pounds.
            if (xDesignManagerData.table.systemConfig.isMX1230)
            {
                vals.Add(xDesignManagerData.table.containerCalculation.fillQtyCVTSTR);

            }
            else
            {
                vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(xDesignManagerData.table.flask.NomFuellmenge, true, false).ToString("##.##"));
            }
            vals.Add(xDesignManagerData.table.flask.Ventil);
            vals.Add(xDesignManagerData.table.containerCalculation.fillRatioSTR);
            vals.Add(xDesignManagerData.table.plant.FlaschenAnzahl.ToString());
            vals.Add(xDesignManagerData.table.room.TotalAgentQty.ToString("####.#### "));
            // The total agent is the container count times fillQtyCVT, rounded to a whole number:
            // 3 containers of 45.6 give 136.8, shown as "137".
            double dTotalAgentQty = xDesignManagerData.table.plant.FlaschenAnzahl * xDesignManagerData.table.containerCalculation.fillQtyCVT;
            vals.Add(Math.Round(dTotalAgentQty, 0).ToString("####.#### "));
            // The int cast truncates the temperature before formatting, so 21.9 prints as "21".
            vals.Add(((int)xDesignManagerData.table.plant.Umgebungstemperatur).ToString("###,###.##"));




            addRow(section, styleRight, vals);
        }
        /// <summary>
        /// Writes a twelve-column header, one row per room, a totals row and, when running inside
        /// Revit, an explanatory note.
        /// </summary>
        private static void insert_Volume(TableSectionData section)
        {
            addRow(section, styleTitle, "          ");
            addRow(section, styleTitle, "Volume");



            List<string> vals = new List<string> {
                        xDesignManagerData.table.room.strRaum + "|" + xDesignManagerData.table.room.strRaumteil,
                        xDesignManagerData.table.room.strLaenge + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + " ]",
                        xDesignManagerData.table.room.strBreite + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + " ]",
                        xDesignManagerData.table.room.strHoehe + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + " ]",
                        xDesignManagerData.table.room.strVol + Environment.NewLine +"  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + " ]",
                        xDesignManagerData.table.room.strVg + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + " ]",
                        xDesignManagerData.table.room.strVeff + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + " ]",
                        xDesignManagerData.table.qty.KonzentrationStr + Environment.NewLine + " [ % ]",
                        xDesignManagerData.table.qty.UmgebungstempStr + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees + " ]",
                        xDesignManagerData.table.room.strQ + Environment.NewLine +"  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]",
                        xDesignManagerData.table.room.strZusatzmenge + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]",
                        xDesignManagerData.table.room.TotalAgentQtyStr + Environment.NewLine + "  [ " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " ]",
                    };

            addRow(section, styleCenter, vals);

            double dVol = 0;
            double dVoidVol = 0;
            double dTotalQty = 0;
            double dAddlQty = 0;
            double dAgentQty = 0;

            xDesignManagerData.table.room.read(false);  

            {
                // Each room row shows agent quantity as Q minus Zusatzmenge, with Q itself in the
                // last column. Volume, void volume, agent and additional quantities are summed
                // across rooms for the totals row.
                foreach (DataRow r in xDesignManagerData.table.room.dt.Rows)
                {
                    xDesignManagerData.table.room.setRow(r);
                    double dAgent = xDesignManagerData.table.room.Q - xDesignManagerData.table.room.Zusatzmenge;
                    vals = new List<string>
                    {
                        xDesignManagerData.table.room.Raum + " / " + xDesignManagerData.table.room.Bezeichnung,
                        xDesignManagerData.table.room.Laenge.ToString("###,###.##"),
                        xDesignManagerData.table.room.Breite.ToString("###,###.##"),
                        xDesignManagerData.table.room.Hoehe.ToString("###,###.##"),
                        xDesignManagerData.table.room.Vol.ToString("###,###.##"),
                        xDesignManagerData.table.room.Vg.ToString("###,###.##"),
                        xDesignManagerData.table.room.Veff.ToString("###,###.##"),
                        xDesignManagerData.table.qty.Konzentration.ToString("##.##"),
                        xDesignManagerData.table.qty.Umgebungstemp.ToString("###,###.##"),
                        dAgent.ToString("###,###.##"),
                        xDesignManagerData.table.room.Zusatzmenge.ToString("###,###.##"),
                        (dTotalQty = xDesignManagerData.table.room.Q).ToString("###,###.##")
                    };

                    dVol += xDesignManagerData.table.room.Vol;
                    dVoidVol += xDesignManagerData.table.room.Vg;
                    dAgentQty += dAgent;
                    dAddlQty += xDesignManagerData.table.room.Zusatzmenge;

                    addRow(section, styleRight, vals);
                }

                vals = new List<string>();
                vals.Add(ZenbeRel.res.Str("Total"));
                vals.Add("");
                vals.Add("");
                vals.Add("");
                vals.Add(dVol.ToString("###,###.##"));
                vals.Add(dVoidVol.ToString("###,###.##"));
                // The effective-volume and total-agent totals come from room.TotalVolume and
                // room.TotalAgentQty rather than from loop sums. Blank cells keep the twelve
                // columns aligned.
                vals.Add(xDesignManagerData.table.room.TotalVolume.ToString("###,###.##"));
                vals.Add("");
                vals.Add("");
                vals.Add(dAgentQty.ToString("###,###.##"));
                vals.Add(dAddlQty.ToString("###,###.##"));
                vals.Add(xDesignManagerData.table.room.TotalAgentQty.ToString("###,###.##"));

                addRow(section, styleRight, vals);

                // The note is written only when running inside Revit, as one merged full-width
                // line in styleLeft.
                if (DalsaVia.appInfo.isRevit )
                {
                    string strNote = "If the room is non-rectangular, " +
                        "the Length and Width displayed in the table above are that of a representative square. " +
                        "This allows us to represent non-rectangular rooms in a consistent manner. " +
                        "The Length * Width is an accurate representation of the volume’s floor area. " +
                        "In the event of a sloped ceiling, the height is a representative height throughout the volume, and the total volume is accurate.";

                    addRow(section, styleLeft, strNote);
                    
                }

            }

        }

        /// <summary>
        /// Starts the hydraulics schedule with the two title rows and the calculation status text.
        /// When the status is errors or warnings, each entry from errorList.read2 becomes a
        /// label/value row built from its first two items, split at column 6 of 12.
        /// </summary>
        private static void insert_Calculation(TableSectionData section)
        {
            // insert calc status
            insertTitle(section, "Hydraulic Calculation");
            string strCalc = Calculations.designManager.getCalcStateText;

            addRow(section, styleLeft, strCalc);

            if (Calculations.designManager.calcState == Calculations.eCalcStatus.errors
                                  || Calculations.designManager.calcState == Calculations.eCalcStatus.warnings)
            {
                foreach (DataRow r in xDesignManagerData.table.errorList.read2().Rows)
                {


                    addRow(section, r.ItemArray[0].ToString(), r.ItemArray[1].ToString());
                }

            }

        }




        // -------------------------
        // create bill of materials
        // -------------------------


        private static void createBOMSchedule()
        {


            // The bill of materials uses a page width of 1.0 and three columns for quantity, part
            // number and description.
            using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc, "create schedule"))

            {

                t.Start();

                pageWidth = 1.0;

                ViewSchedule s;
                TableSectionData d;

                s = createSchedule("Bill of Material");
                TableData data = s.GetTableData();
                d = data.GetSectionData(SectionType.Header);

                for (int i = 0; i < 3; i++)
                {
                    d.InsertColumn(i);
                }

                insert_BillOfMaterials(d);


                t.Commit();

            }
        }
        /// <summary>
        /// The catalog is initialised for "1230" or "OXEO" according to the system type before
        /// createBillOfMaterial fills productCatalog.bom. The entries are then written one per row
        /// under a centred header.
        /// </summary>
        private static void insert_BillOfMaterials(TableSectionData section)
        {

            insertTitle(section, "Bill Of Materials");

            List<string> vals = new List<string>();

            EvraRen.table.init(xDesignManagerData.table.systemConfig.isMX1230 ? "1230": "OXEO");



            EvraRen.table.productCatalog.createBillOfMaterial();


            vals.Add(ZenbeRel.res.Str("Qty"));
            vals.Add(ZenbeRel.res.Str("Part number"));
            vals.Add(ZenbeRel.res.Str("Description"));
            addRowBOM(section, styleCenter, vals);

            // Entries print in the order productCatalog.bom holds them, with all three values
            // already strings.
            foreach ( ProductCatalog.billOfMaterial b in EvraRen.table.productCatalog.bom )
            {
                vals = new List<string>();
                vals.Add(b.qty);
                vals.Add(b.partNumber);
                vals.Add(b.description);

                addRowBOM(section, styleLeft, vals);


            }

        }




        // -------------------
        // create spool
        // -------------------


        private static void createSpoolSchedule()
        {


            // Five columns at page width 1.0 match the widths addRowSpool sets for its header row.
            using (Transaction t = new Transaction(DalsaVia.appInfo.rt.doc, "create schedule"))

            {

                t.Start();

                pageWidth = 1.0;

                ViewSchedule s;
                TableSectionData d;

                s = createSchedule("Pipe and Fittings");
                TableData data = s.GetTableData();
                d = data.GetSectionData(SectionType.Header);

                for (int i = 0; i < 5; i++)
                {
                    d.InsertColumn(i);
                }

                insert_PipeAndFittings(d);


                t.Commit();

            }
        }
        /// <summary>
        /// Lists pipe segments from vikingRevitElements.dt, which create reads beforehand. Segments
        /// whose start node is DirtTrapCap, or whose end node is NoEndNode, produce no row.
        /// </summary>
        private static void insert_PipeAndFittings(TableSectionData section)
        {

            insertTitle(section, "Bill Of Materials");

            List<string> vals = new List<string>();

            vals.Add("Start Node");
            vals.Add("End Node");
            vals.Add("Diameter");
            vals.Add("Length");
            vals.Add("Fitting");


            addRowSpool(section, styleCenter, vals);


            foreach ( DataRow r in xDesignManagerData.table.vikingRevitElements.dt.Rows )
            {
                xDesignManagerData.table.vikingRevitElements.setRow(r);

                if ( xDesignManagerData.table.vikingRevitElements.StartNode !=  xDesignManagerData.VikingRevitElements.DirtTrapCap )
                {
                    vals = new List<string>();
                    if ( xDesignManagerData.table.vikingRevitElements.EndNode != xDesignManagerData.VikingRevitElements.NoEndNode )
                    {
                        vals.Add(xDesignManagerData.table.vikingRevitElements.StartNode.ToString());
                        // For a dirt trap, the end node cell is left blank and the fitting
                        // cell shows that part's name instead of the end node fittings.
                        if (xDesignManagerData.table.vikingRevitElements.SystemPart == (long)xDesignManagerData.PipeData.eSystemPart.DirtTrap)
                        {
                            // don't list the end node if it's a head, end the end node should be -1
                            vals.Add("");
                        }
                        else
                        {
                            vals.Add(xDesignManagerData.table.vikingRevitElements.EndNode.ToString());
                        }
                        // The diameter is looked up in dMmToInch as in the pipe-system rows, so
                        // the same key rule applies.
                        vals.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.dMmToInch[xDesignManagerData.table.vikingRevitElements.Diameter].ToString());
                        vals.Add(xDesignManagerData.table.vikingRevitElements.LengthActualString);

                        if (xDesignManagerData.table.vikingRevitElements.SystemPart == (long)xDesignManagerData.PipeData.eSystemPart.DirtTrap)
                        {
                            // don't list the end node if it's a head
                            string strHeadCode = xDesignManagerData.PipeData.dSystemPart[(int)xDesignManagerData.PipeData.eSystemPart.DirtTrap];
                            vals.Add(strHeadCode);
                        }
                        else
                        {
                            // get the end node fittings
                            Dictionary<long, string> textList = xDesignManagerData.table.vikingRevitElements.getNodeDescriptions(xDesignManagerData.table.vikingRevitElements.EndNode);
                            // For other parts, the end-node descriptions are kept only if they
                            // contain the elbow, tee, transition, union or nozzle component text,
                            // and are joined with ", ". Two matching descriptions "A" and "B" give
                            // "A, B", and no match leaves the cell empty.
                            string strValue = "";
                            foreach (KeyValuePair<long,string > d in textList)
                            {
                                string val = d.Value;
                                if (val.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Elbow]) || val.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Tee])
                                        || val.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Transition]) || val.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Union])
                                        || val.Contains(xDesignManagerData.PipeData.dComponentStr[(int)xDesignManagerData.PipeData.eComponent.Nozzle]))
                                {
                                    if (strValue != "")
                                    {
                                        strValue += ", ";
                                    }
                                    strValue += val;
                                }
                            }
                            vals.Add(strValue);
                        }

                        // Spool data rows use styleLeft, so addRowSpool leaves the header's column
                        // widths unchanged.
                        addRowSpool(section, styleLeft, vals);



                    }

                }


            }

        }



        #endregion

    }
}
