/*
 * Builds an HTML submittal report for the current project and writes it next to the project file.
 * create loads a template, and for each %NAME% placeholder it finds, it calls a section builder
 * that returns "<h2>title</h2><table ...>…</table>" markup. The builders read from shared static
 * objects (table.*, selneRix, pipeFlow), and many of them move a row cursor with setRow or reload
 * a table, so a later section sees the state an earlier one left. The pipe-and-fittings section
 * fills dSystemPipes and dSystemFittings, and the %PIPE% and %FITTINGS% totals then read them, so
 * the order of the checks in create matters. BOM-only mode blanks the calculation-heavy sections
 * and writes to a different file name.
 */
using ElvoLix;
using reportsNamespace;
using configNameSpace;
using BelsaVia;
using ZenbeRel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using EvraRen;
using System.Text;
using System.Windows.Controls;
using ConvertMetricImperialCAA;
using static ElvoLix.PipeData;
using static ElvoLix.table;


namespace xReportsNamespace
{
    /// <summary>
    /// A static class with no instances. Its only state is the two dictionaries below, and that
    /// state persists between calls to create in the same process.
    /// </summary>
    static class submittalHtml
    {
        /// <summary>
        /// Fitting totals keyed by part number. insert_PipeAndFittingsMXDM fills it and
        /// insert_FittingTotalsMXDM reads it. The manifold and selector-valve sections later
        /// replace it with an empty dictionary, but create handles %FITTINGS% before those
        /// placeholders, so the totals already written are not affected.
        /// </summary>
        static public Dictionary<string, Fitting> dSystemFittings = new Dictionary<string, Fitting>();
        /// <summary>
        /// Accumulated pipe length in feet, keyed by pipe type and diameter joined with a tab, for
        /// example "A\t1". insert_PipeTotalsMXDM splits the key on that tab to rebuild the two
        /// columns, so neither part may contain a tab.
        /// </summary>
        static public Dictionary<string, double> dSystemPipes = new Dictionary<string, double>();

        /// <summary>
        /// One aggregated line of fitting totals. The description comes from the first pipe row
        /// that used the part number and is kept for every later row with that part.
        /// </summary>
        public class Fitting
        {
            public string partNumber { get; set; }
            public string description { get; set; }
            public int count { get; set; }
            public Fitting(string partNumber, string description)
            {
                this.partNumber = partNumber;
                this.description = description;
                // Starts at 1 because an instance is only created when a part number is first
                // seen; each later row with the same part increments count.
                count = 1;
            }
        }

        /// <summary>
        /// Derives the output path by replacing the project file's extension. For example,
        /// "D:\work\job.prj" gives "D:\work\job.html", or "D:\work\jobbom.html" in BOM-only mode;
        /// there is no dot before "bom". With no extension, the suffix is appended to the full
        /// path.
        /// </summary>
        static public string name(string prjFileName, bool isBOMOnly)
        {
            FileInfo fi = new FileInfo(prjFileName);
            string path = fi.FullName;
            string extension = fi.Extension;
            return path.Substring(0, path.Length - extension.Length) + (isBOMOnly ? "bom.html" : ".html");
        }
        static public void create(string prjFileName, bool isBOMOnly = false)
        {
            // Flow results and system values are loaded before any section is built. Several
            // builders reload the same data for their own scope.
            pipeFlow.read();
            systemValues.read();
            string templatePath = configCAA.zenvizoDesignManagerTemplates + "submittal2.html";
            // A missing template shows an informational message and returns without writing, so
            // any report file already at the output path is left unchanged.
            if (false == File.Exists(templatePath))
            {
                MsgBox.Show(string.Format(res.Str("The report template was not found :{0}"), templatePath), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string html = File.ReadAllText(templatePath);
            // The title is replaced in two ways: through its placeholder and as literal template
            // text, both localized with res.Str and HTML-encoded. The lang attribute is rewritten
            // only when the template contains exactly <html lang="en">.
            html = html.Replace("%REPORTLANGUAGE%", res.getCulture()).
                Replace("%REPORTTITLE%", WebUtility.HtmlEncode(res.Str("Viking Oxeo Report"))).
                Replace("<html lang=\"en\">", "<html lang=\"" + res.getCulture() + "\">").
                Replace("Viking Oxeo Report", WebUtility.HtmlEncode(res.Str("Viking Oxeo Report")));

            // Each section is built only if its placeholder occurs in the template. When a
            // placeholder is missing, that builder's side effects are skipped too, such as filling
            // the totals dictionaries or reloading tables.
            if (html.IndexOf("%PROJECTSPECIFICATIONS%") > 0)
            {
                string projectSpecifications = insert_ProjectSpecifications();
                html = html.Replace("%PROJECTSPECIFICATIONS%", projectSpecifications);
            }
            if (html.IndexOf("%SYSTEMDETAILS%") > 0)
            {
                string intro = insert_SystemDetails(isBOMOnly);
                html = html.Replace("%SYSTEMDETAILS%", intro);
            }
            if (html.IndexOf("%VERSION%") > 0)
            {
                // In BOM-only mode the placeholder is replaced with an empty string, so neither
                // the section nor the placeholder text appears in the output.
                string version = isBOMOnly ? "" : insert_version();
                html = html.Replace("%VERSION%", version);
            }
            if (html.IndexOf("%CALCULATION%") > 0)
            {
                string calculation = isBOMOnly ? "" : insert_Calculation();
                html = html.Replace("%CALCULATION%", calculation);
            }
            if (html.IndexOf("%ZONEINFO%") > 0)
            {
                string zoneinfo = insert_ZoneInfo();
                html = html.Replace("%ZONEINFO%", zoneinfo);
            }
            if (html.IndexOf("%PICTURES%") > 0)
            {
                string images = insert_Pictures();
                html = html.Replace("%PICTURES%", images);
            }
            if (html.IndexOf("%VOLUME%") > 0)
            {
                string volume = insert_Volume();
                html = html.Replace("%VOLUME%", volume);
            }
            if (html.IndexOf("%RESIDUALOXYGEN%") > 0)
            {
                // Residual oxygen is blanked both in BOM-only mode and when
                // table.systemConfig.isMX1230 is set.
                string residualOxygen = isBOMOnly || table.systemConfig.isMX1230 ? "" : insert_ResidualOxygen();
                html = html.Replace("%RESIDUALOXYGEN%", residualOxygen);
            }
            if (html.IndexOf("%CONTAINER%") > 0)
            {
                string container = isBOMOnly ? "" : insert_Container();
                html = html.Replace("%CONTAINER%", container);
            }
            if (html.IndexOf("%PIPESYSTEM%") > 0)
            {
                string container = isBOMOnly ? "" : insert_PipeSystem();
                html = html.Replace("%PIPESYSTEM%", container);
            }
            if (html.IndexOf("%NOZZLES%") > 0)
            {
                string nozzles = isBOMOnly ? "" : insert_Nozzles();
                html = html.Replace("%NOZZLES%", nozzles);
            }
            if (html.IndexOf("%PRESSURERELIEF%") > 0)
            {
                string pressureRelief = isBOMOnly ? "" : insert_PressureRelief();
                html = html.Replace("%PRESSURERELIEF%", pressureRelief);
            }
            if (html.IndexOf("%BOM%") > 0)
            {
                // The bill of materials is built in both modes.
                string bom = insert_BillOfMaterials();
                html = html.Replace("%BOM%", bom);
            }
            // This placeholder must be processed before %PIPE% and %FITTINGS%, because
            // insert_PipeAndFittingsMXDM resets and fills the dictionaries those totals read.
            if (html.IndexOf("%PIPEANDFITTINGS%") > 0)
            {
                string pipeAndFittings = insert_PipeAndFittings();
                html = html.Replace("%PIPEANDFITTINGS%", pipeAndFittings);
            }
            if (html.IndexOf("%PIPE%") > 0)
            {
                string pipeAndFittings = insert_PipeTotals();
                html = html.Replace("%PIPE%", pipeAndFittings);
            }
            if (html.IndexOf("%FITTINGS%") > 0)
            {
                string pipeAndFittings = insert_FittingTotals();
                html = html.Replace("%FITTINGS%", pipeAndFittings);
            }
            if (html.IndexOf("%SELECTORVALVEASSEMBLY_PIPEANDFITTINGS%") > 0)
            {
                // This runs after %FITTINGS% has been replaced.
                // insert_selectorValveAssembly_PipeAndFittings empties dSystemFittings, and doing
                // that earlier would leave the fitting totals blank.
                string pipeAndFittings = insert_selectorValveAssembly_PipeAndFittings();
                html = html.Replace("%SELECTORVALVEASSEMBLY_PIPEANDFITTINGS%", pipeAndFittings);
            }
            if (html.IndexOf("%SELECTORVALVEASSEMBLY_PIPE%") > 0)
            {
                string pipeAndFittings = insert_selectorValveAssembly_Pipe();
                html = html.Replace("%SELECTORVALVEASSEMBLY_PIPE%", pipeAndFittings);
            }
            if (html.IndexOf("%SELECTORVALVEASSEMBLY_FITTINGS%") > 0)
            {
                string pipeAndFittings = insert_selectorValveAssembly_FittingTotals();
                html = html.Replace("%SELECTORVALVEASSEMBLY_FITTINGS%", pipeAndFittings);
            }
            if (html.IndexOf("%MANIFOLD_PIPEANDFITTINGS%") > 0)
            {
                string pipeAndFittings = insert_manifold_PipeAndFittings();
                html = html.Replace("%MANIFOLD_PIPEANDFITTINGS%", pipeAndFittings);
            }
            if (html.IndexOf("%MANIFOLD_PIPE%") > 0)
            {
                string pipeAndFittings = insert_manifold_Pipe();
                html = html.Replace("%MANIFOLD_PIPE%", pipeAndFittings);
            }
            if (html.IndexOf("%MANIFOLD_FITTINGS%") > 0)
            {
                string pipeAndFittings = insert_manifold_FittingTotals();
                html = html.Replace("%MANIFOLD_FITTINGS%", pipeAndFittings);
            }
            // This is done last because insert_version emits %PROGRAMDATAVIKING% inside its image
            // URLs, and those URLs only exist after the earlier replacements. The placeholder
            // becomes configCommon.vikingProgramData.
            while (html.IndexOf("%PROGRAMDATAVIKING%") > 0)
            {
                html = html.Replace("%PROGRAMDATAVIKING%", configCommon.vikingProgramData);
            }
            // WriteAllText overwrites any existing report at the derived path.
            File.WriteAllText(name(prjFileName, isBOMOnly), html);

        }
        /// <summary>
        /// Builds a three-column table: room name, minimum agent concentration and minimum residual
        /// oxygen. It returns "" when table.nozzle.dt has no rows, and that check uses the rows
        /// already loaded by earlier calls.
        /// </summary>
        private static string insert_ResidualOxygen()
        {
            if (0 == table.nozzle.dt.Rows.Count)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "ResidualOxygen",""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.vent.RaumnameStr);//0
                h.AddCell(table.room.strAgentConcentrationMin);//1
                h.AddCell(table.room.strResidualOxygenMin);//2
                t.EndHead();
                t.StartBody();
                foreach (DataRow r in table.room.dtResidualOxygen.Rows)
                {
                    table.vent.setRow(r);
                    reportsNamespace.Html.Row b = t.AddRow();
                    // The cells are read by column name with direct casts, so "name" must be a
                    // string and "tMinAgent" and "tMinO2" must be doubles. A DBNull value throws
                    // InvalidCastException. "N2" turns 4.567 into "4.57".
                    b.AddCell((string)r["name"]);
                    b.AddCell(((double)r["tMinAgent"]).ToString("N2"));
                    b.AddCell(((double)r["tMinO2"]).ToString("N2"));
                }
                t.EndBody();
            }
            // Closes the current table and opens a new one, so the closing tag added by the return
            // statement still has an opening tag to match.
            sb.AppendLine("</table> <table>");
            sb.AppendLine();
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Residual Oxygen")) + "</h2>" + "<table id=ResidualOxygen align=center>" + sb.ToString() + "</table>";
        }
        private static string insert_version()
        {
            StringBuilder sb = new StringBuilder();
            string version = "MXDM Build 1.7.5.4628 Oxeo V1.1, Oxeo CF V2.2, MX1230 V2.0, MX200 V1.2" + "<br>vInert Version:" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            sb.AppendLine();
            sb.Append("<f1>" + version + "</f1>");
            sb.AppendLine();
            // The image sources contain %PROGRAMDATAVIKING%, which create replaces after all
            // sections have been built.
            return "<h2>Hydraulic Calculation Version " + "<img class=\"ul-img\" src=\"file://%PROGRAMDATAVIKING%\\vInert\\Templates\\ul.jpg\"><img class=\"fm-img\" src=\"file://%PROGRAMDATAVIKING%\\vInert\\Templates\\fm.jpg\"></h2>" + "<table id=Version align=center>" + sb.ToString() + "</table>";
        }
        private static string insert_ProjectSpecifications()
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "ProjectSpecification", ""))
            {
                t.StartBody();
                // Eight label/value rows taken from the project record, each placed in a
                // two-column row by addRow2column.
                t.addRow2column(table.project.strKunde, table.project.Kunde);
                t.addRow2column(table.project.strProjektname, table.project.Projektname);
                t.addRow2column(table.project.strDatum, table.project.Datum);
                t.addRow2column(table.project.strGebaeude, table.project.Gebaeude);
                t.addRow2column(table.project.strBenutzer, table.project.Benutzer);
                t.addRow2column(table.project.strProjektnr, table.project.Projektnr);
                t.addRow2column(table.project.strLoeschbereich, table.project.Loeschbereich);
                t.addRow2column(table.project.strInfo_prj, table.project.Info_prj);
                t.EndBody();
            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Project Specifications")) + "</h2>" + "<table id=ProjectSpecifications >" + sb.ToString() + "</table>";

        }
        private static string insert_SystemDetails(bool isBOMOnly)
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "SystemDetails", ""))
            {

                t.StartBody();
                t.addRow2column(table.project.strAgent, table.systemConfig.valAgent);
                // Pressure is always taken from the field with the _us suffix and is followed by
                // the current unit label from the converter.
                t.addRow2column(res.Str("Pressure"), table.plant.Flaschendruck_us.ToString("#### " + convertMetricImperialCAA.strPsi));
                if (!isBOMOnly)
                {
                    t.addRow2column(table.plant.AusbringzeitStr, table.plant.Ausbringzeit.ToString("###.## sec"));
                    // Only single-zone systems reload systemValues and show the Zeit_Q_spez time.
                    // Multi-zone reports omit that row.
                    if (!table.selneRix.isMultiZone)
                    {
                        table.systemValues.read();
                        t.addRow2column(table.systemValues.Zeit_Q_spezStr, table.systemValues.Zeit_Q_spez.ToString("###.## sec"));
                    }
                    // Divides by 100 because the "%" format specifier multiplies by 100 again. For
                    // example, 4.2 gives 0.042, which formats as "4.2%".
                    t.addRow2column(res.Str("Design concentration"), ((double)table.qty.Konzentration / 100.0).ToString("##.##%"));
                    t.addRow2column(table.plant.HoeheNNStr, table.plant.HoeheNN.ToString() + " " + convertMetricImperialCAA.strFeet);
                    t.addRow2column(table.project.strRichtlinie, table.project.valRichtlinie);
                    t.addRow2column(table.project.strApproval, table.project.valApproval);
                }
                // The pipe schedule is shown in both modes, as "ScheduleHD/ScheduleD".
                t.addRow2column(table.plant.ScheduleHDStr, table.plant.ScheduleHD + "/" + table.plant.ScheduleD);
                if (!isBOMOnly)
                {
                    t.addRow2column(table.plant.DuesenkatalogStr, table.plant.Duesenkatalog);
                    if (!table.selneRix.isMultiZone)
                    {
                        // Passes -1 instead of a zone id. insert_zones calls the same method with
                        // each zone's id.
                        t.addRow2column(res.Str("Total pipe volume"), table.pipe.totalVolume(-1).ToString()  +" " + convertMetricImperialCAA.strGallons);
                    }
                }
                t.EndBody();
            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("System Details")) + "</h2>" + "<table id=SystemDetails>" + sb.ToString() + "</table>";

        }
        private static string insert_Calculation()
        {
            // The error list is read before the state check, but it is only used when the
            // calculation state has errors or warnings.
            DataTable e = table.errorList.read2();
            string calcMessageStr;
            StringBuilder sb = new StringBuilder();
            // The calculation status text always goes first, even when no message table follows.
            calcMessageStr = designManager.getCalcStateText;
            sb.AppendLine();
            sb.Append("<f1>" + calcMessageStr + "</f1>");
            sb.AppendLine();

            // The id/message table is built only for the errors and warnings states. Any other
            // state produces just the status text.
            if ((designManager.calcState == eCalcStatus.errors) || (designManager.calcState == eCalcStatus.warnings))
            {
                using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "Calculation", ""))
                {
                    t.StartHead();
                    t.AddRow();
                    t.addRow2column(res.Str("Id"), res.Str("Message"));
                    t.EndHead();
                    t.StartBody();
                    foreach (DataRow r in e.Rows)
                    {
                        // Uses the first two columns of each error-list row as the id and the
                        // message.
                        t.addRow2column(r[0].ToString(), r[1].ToString());
                    }
                    t.EndBody();
                }
            }

            return "<h2>" + WebUtility.HtmlEncode(res.Str("Calculation Messages")) + "</h2>" + "<table id=Calculation>" + sb.ToString() + "</table>";
        }

        private static string insert_Volume() //%VOLUME%
        {
            StringBuilder sb = new StringBuilder();
            string ff;
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "Volume", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                // Multi-zone systems get a leading zone column. The body rows add ZoneName under
                // the same condition, so the columns stay aligned.
                if (table.selneRix.isMultiZone)
                {
                    h.AddCell(table.selneRix.strZone);
                }
                h.AddCell(table.room.strRaum + "|" + table.room.strBezeichnung);
                h.AddCell(table.room.strLaenge + "<br>  [ " + convertMetricImperialCAA.strFeet + " ]");
                h.AddCell(table.room.strBreite + "<br>  [ " + convertMetricImperialCAA.strFeet + " ]");
                h.AddCell(table.room.strHoehe + "<br>  [ " + convertMetricImperialCAA.strFeet + " ]");
                h.AddCell(table.room.strVol + "<br>  [ " + convertMetricImperialCAA.strFeet3 + " ]");
                h.AddCell(table.room.strVg + "<br>  [ " + convertMetricImperialCAA.strFeet3 + " ]");
                h.AddCell(table.room.strVeff + "<br>  [ " + convertMetricImperialCAA.strFeet3 + " ]");
                h.AddCell(table.qty.KonzentrationStr + "<br> [ % ]");
                h.AddCell(table.qty.UmgebungstempStr + "<br>  [ " + convertMetricImperialCAA.strDegrees + " ]");
                h.AddCell(table.room.strQ + "<br>  [ " + convertMetricImperialCAA.strLb + " ]");
                h.AddCell(table.room.strZusatzmenge + "<br>  [ " + convertMetricImperialCAA.strLb + " ]");
                h.AddCell(table.room.TotalAgentQtyStr + "<br>  [ " + convertMetricImperialCAA.strLb + " ]");
                t.EndHead();
                t.StartBody();
                //room
                double TotalVg = 0.0;
                double TotalReqQ = 0.0;
                double TotalZusatzmenge = 0.0;
                double TotalVolume = 0.0;
                // Reloads the room table. setRow then moves the cursor, so the table.room property
                // getters return that row's values.
                table.room.read();
                foreach (System.Data.DataRow r in table.room.dt.Rows)
                {
                    table.room.setRow(r);
                    h = t.AddRow();
                    // The required quantity excludes the extra quantity. For example, Q = 120 with
                    // Zusatzmenge = 20 shows 100 as required, 20 as extra and 120 as the total.
                    double reqQ = table.room.Q - table.room.Zusatzmenge;
                    if (table.selneRix.isMultiZone)
                    {
                        h.AddCell(table.room.ZoneName);
                    }
                    h.AddCell(table.room.Raum + " | " + table.room.Bezeichnung);
                    // "###,###.##" has no zero placeholder: 1234.5 gives "1,234.5" and 0 gives an
                    // empty cell.
                    h.AddCell(table.room.Laenge.ToString("###,###.##"));
                    h.AddCell(table.room.Breite.ToString("###,###.##"));
                    h.AddCell(table.room.Hoehe.ToString("###,###.##"));
                    h.AddCell(table.room.Vol.ToString("###,###.##"));
                    h.AddCell(table.room.Vg.ToString("###,###.##"));
                    h.AddCell(table.room.Veff.ToString("###,###.##"));

                    h.AddCell(table.room.Konzentration.ToString("##.##"));

                    // The ambient temperature comes from table.qty, not from the room, so every
                    // row shows the same value.
                    h.AddCell(table.qty.Umgebungstemp.ToString("###,###.##"));

                    h.AddCell(reqQ.ToString("###,###.##"));

                    h.AddCell(table.room.Zusatzmenge.ToString("###,###.##"));

                    double v = table.room.Q;
                    h.AddCell(v.ToString("###,###.##"));

              
                    TotalVolume += table.room.Vol;
                    TotalVg += table.room.Vg;
                    TotalReqQ += reqQ;
                    TotalZusatzmenge += table.room.Zusatzmenge;
                }
                t.EndBody();
                // The footer is added only for single-zone systems. It has twelve cells, matching
                // the twelve header columns. The effective-volume total comes from
                // table.room.TotalVolume and the agent total from table.room.TotalAgentQty, not
                // from sums in the loop.
                if (!table.selneRix.isMultiZone)
                {
                    t.StartFoot();
                    h = t.AddRow();
                    h.AddCell(res.Str("Total"));
                    h.AddCell("");
                    h.AddCell("");
                    h.AddCell("");
                    h.AddCell(TotalVolume.ToString("###,###.##"));
                    h.AddCell(TotalVg.ToString("###,###.##"));
                    h.AddCell(table.room.TotalVolume.ToString("###,###.##"));
                    h.AddCell("");
                    h.AddCell("");
                    h.AddCell(TotalReqQ.ToString("###,###.##"));
                    h.AddCell(TotalZusatzmenge.ToString("###,###.##"));
                    h.AddCell(table.room.TotalAgentQty.ToString("###,###.##"));
                    t.EndFoot();
                }
            }
            // A fixed explanation of how the length, width and height of non-rectangular rooms are
            // represented. It is written after the table.
            ff = "<f2> If the room is non - rectangular, the Length and Width displayed in the table above are that of a representative square.<br>This allows us to represent non-rectangular rooms in a consistent manner.<br>The Length *Width is an accurate representation of the volume’s floor area.In the event of a sloped ceiling, the height is a representative height throughout the volume, and the total volume is accurate.</f2>";
            sb.AppendLine("</table> <table>");
            sb.AppendLine();
            sb.Append("<f2>" + ff + "</f2><br>");
            sb.AppendLine();

            return "<h2>" + WebUtility.HtmlEncode(res.Str("Quantity Calculation")) + "</h2>" + "<table id=Volume align=center>" + sb.ToString() + "</table>";
        }

        private static string insert_Container() //%Container%
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "Container", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.flask.ArtNrStr);
                // When isMX1230 is set, a fill-ratio column is inserted after the valve column.
                // The body adds fillRatioSTR at the same position.
                h.AddCell(table.flask.VolumenStr + "<br>  [ L ]");
                h.AddCell(table.flask.DruckStr + "<br>  [ "+ convertMetricImperialCAA.strPsi + " ]");
                h.AddCell(table.containerCalculation.strFuellmengeGerundet + "<br> [ " + convertMetricImperialCAA.strLb + " ]");
                h.AddCell(table.flask.VentilStr);
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.containerCalculation.strFuellgrad + "<br> [ " + convertMetricImperialCAA.strLb3 + " ]");
                }
                h.AddCell(res.Str("Quantity"));
                h.AddCell("Req. Agent quantity<br>  [ " + convertMetricImperialCAA.strLb + " ]");
                h.AddCell("Tot. Agent quantity<br>  [ " + convertMetricImperialCAA.strLb + " ]");
                h.AddCell(table.plant.UmgebungstemperaturStr + "<br>  [ "+convertMetricImperialCAA.strDegrees+" ]");
                t.EndHead();
                t.StartBody();

                // Loads the flask record for the configured part number before Volumen, Druck and
                // Ventil are read from it.
                table.flask.readFlask(table.plant.FlaschenArtikelnummer);
                h = t.AddRow();
                h.AddCell(table.plant.FlaschenArtikelnummer.ToString());
                double v = table.flask.Volumen;
                h.AddCell(v.ToString("N0"));
                // Chooses the metric or the _us pressure field based on isMetric. The int cast
                // truncates, so 2900.7 shows as "2900".
                int pressureAbsolute = (int)(convertMetricImperialCAA.isMetric ? table.flask.Druck : table.flask.Druck_us);
                h.AddCell(pressureAbsolute.ToString("####"));

                // For isMX1230 the fill quantity is a preformatted string. Otherwise the nominal
                // fill quantity is converted from kg to lb and formatted with "##.##".
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.containerCalculation.fillQtyCVTSTR);
                }
                else
                {
                    h.AddCell(convertMetricImperialCAA.KgToLb(table.flask.NomFuellmenge, true).ToString("##.##"));
                }
                h.AddCell(table.flask.Ventil);
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.containerCalculation.fillRatioSTR);
                }
                h.AddCell(table.plant.FlaschenAnzahl.ToString());
                // The column headed "Req." shows selneRix.TotalAgentQty. The "Tot." column shows
                // the calculated quantity.
                h.AddCell(table.selneRix.TotalAgentQty.ToString("####.####"));
                if (table.systemConfig.isMX1230)
                {
                    // For isMX1230 the total is the container count times the per-container fill.
                    // For example, 4 × 50.5 = 202, formatted as "202".
                    double calcQty = (table.plant.FlaschenAnzahl * table.containerCalculation.fillQtyCVT);
                    h.AddCell(calcQty.ToString("####.###"));
                }
                else
                {
                    h.AddCell(table.selneRix.TotalCalculatedAgentQty.ToString("####.###"));
                }
                h.AddCell(table.plant.Umgebungstemperatur.ToString("N0"));

                t.EndBody();
            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Container")) + "</h2>" + "<table id=Container align=center>" + sb.ToString() + "</table>";
        }
        /// <summary>
        /// Maps direction codes to axis labels: 6 and 4 map to +X and -X, 8 and 2 to +Y and -Y, 9
        /// and 3 to +Z and -Z. Any other value gives an empty string.
        /// </summary>
        public static string getDirectionString(long v) //MXDM is different from Atlas, do not reuse
        {
            switch (v)
            {
                case 6:
                    return "+X";
                case 4:
                    return "-X";
                case 8:
                    return "+Y";
                case 2:
                    return "-Y";
                case 9:
                    return "+Z";
                case 3:
                    return "-Z";

            }
            return "";
        }
        private static string insert_ZoneInfo()
        {
            // The zone table is added only for multi-zone systems. Otherwise the placeholder is
            // replaced with nothing.
            if (!table.selneRix.isMultiZone) return "";
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Zone Information")) + "</h2>" + "<table id=zoneinfo align=center>" + insert_zones() + "</table>";
        }
        private static string insert_zones()
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "Zones", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(res.Str("Id"));
                h.AddCell(selneRix.strZone);
                h.AddCell(selneRix.strVolume);
                h.AddCell(selneRix.strAgentQty);
                h.AddCell(selneRix.strCalcContainers);
                h.AddCell(selneRix.strReqContainers);
                h.AddCell(selneRix.strCalcQty);
                // Eight header columns that match the eight cells of each body row. The last label
                // embeds a newline and the gallon unit.
                h.AddCell(string.Format(res.Str("Total pipe {0} volume [{1}]"),Environment.NewLine,convertMetricImperialCAA.strGallons));
                t.EndHead();
                t.StartBody();
                foreach (DataRow r in selneRix.dtZone.Rows)
                {
                    h = t.AddRow();
                    
                    // Direct casts require "id" and the container counts to be long, the
                    // quantities to be double and "name" to be a string. A DBNull value throws
                    // InvalidCastException.
                    h.AddCell(((long)r["id"]).ToString());
                    h.AddCell(((string)r["name"]).ToString());
                    h.AddCell(((double)r["volume"]).ToString("N2"));
                    h.AddCell(((double)r["agent_quantity"]).ToString("N2"));
                    h.AddCell(((long)r["calculated_containers"]).ToString());
                    h.AddCell(((long)r["requested_containers"]).ToString());
                    h.AddCell(((double)r["calculated_quantity"]).ToString("N2"));
                    // Per-zone pipe volume, computed by passing the zone's id to totalVolume.
                    h.AddCell(table.pipe.totalVolume((long)r["id"]).ToString("N2"));
                }
                t.EndBody();
            }
            return sb.ToString();
        }

        private static string insert_PipeSystem()
        {
            // With no pipes the section is empty in both single-zone and multi-zone mode.
            if (!table.pipe.hasPipes()) return "";
            if (selneRix.isMultiZone)
            {
                return insert_multiZonePipeSystems();
            };

            return "<h2>" + WebUtility.HtmlEncode(res.Str("Pipe System")) + "</h2>" + "<table id=PipeSystem align=center>" + insert_SinglePipeSystem() + "</table>";
        }
        private static string insert_multiZonePipeSystems()
        {
            // Rebuilds and rereads the zone list so that dtZone is current before the loop.
            selneRix.buildZones();
            selneRix.read();
            string responseStr = "";
            foreach (DataRow r in selneRix.dtZone.Rows)
            {
                // A return value of 0 from pipeFlow.read for a zone is treated as having results.
                // Any other value produces a "do not exist" heading for that zone instead of a
                // table.
                if (pipeFlow.read((long)r["id"]) == 0)
                {
                    // Sets the current zone before reloading the pipe table. After the loop it is
                    // left at the last zone that rendered, and later sections see that value.
                    selneRix.CurrentZoneId = ((long)r["id"]);
                    responseStr += "<h2>Pipe System for Zone " + (string)r["name"] + "</h2>" + "<table id=PipeSystem align=center>";
                    table.pipe.read();
                    responseStr += insert_SinglePipeSystem();
                    responseStr += "</table>";
                }
                else
                {
                    responseStr += "<h2>Calculations for Zone " + (string)r["name"] + " do not exist</h2>";
                }
            }
            return responseStr;
        }
        private static string insert_SinglePipeSystem()
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "PipeSystem", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.pipe.RP_einStr);
                h.AddCell(table.pipe.RP_ausStr);
                h.AddCell(table.pipe.NennweiteStr + "<br> [ " + convertMetricImperialCAA.strInch + " ]");
                h.AddCell(table.pipe.LaengeStr + "<br> [ " + convertMetricImperialCAA.strFeet + " ]");
                h.AddCell(table.pipe.AusrichtungStr);
                h.AddCell(table.pipe.SystemPartStr);
                h.AddCell(table.pipe.ComponentStr);
                h.AddCell(table.pipe.PipeTypeStr);
                h.AddCell(table.pipe.MPRohrStr + "<br> [ " + convertMetricImperialCAA.strLbSec + " ]");
                h.AddCell(table.pipeFlow.p_ausStartStr + "<br> [ " + convertMetricImperialCAA.strPsi + " ] ");
                h.AddCell(table.pipeFlow.p_ausStr + "<br> [ " + convertMetricImperialCAA.strPsi + " ] ");
                h.AddCell(table.pipe.DuesennrStr);
                t.EndHead();
                t.StartBody();
                // Reloads the pipe table on every call, so in multi-zone mode it is read twice per
                // zone.
                table.pipe.read();
                foreach (System.Data.DataRow r in table.pipe.dt.Rows)
                {
                    table.pipe.setRow(r);
                    h = t.AddRow();
                    // Container rows leave the node, size and length cells blank. The check
                    // compares the text to "Container" exactly.
                    if (table.pipe.SystemPartText == "Container")
                    {
                        h.AddCell("   ");
                        h.AddCell("   ");
                        h.AddCell("   ");
                        h.AddCell("   ");
                    }
                    else
                    {
                        h.AddCell(table.pipe.RP_ein.ToString());
                        // A negative outlet node is shown as a blank cell.
                        if (table.pipe.RP_aus >= 0)
                        {
                            h.AddCell(table.pipe.RP_aus.ToString());
                        }
                        else
                        {
                            h.AddCell("   ");
                        }
                        // The nominal size is mapped from millimetres to an inch size through the
                        // converter.
                        h.AddCell(convertMetricImperialCAA.mapMmToInch(table.pipe.Nennweite).ToString());
                        h.AddCell(table.pipe.LaengeText);
                    }
                    h.AddCell(getDirectionString(table.pipe.Ausrichtung));
                    h.AddCell(table.pipe.SystemPartText);
                    // getFitting also returns an adapter and a part number, but this table uses
                    // only the fitting text.
                    getFitting(r , out string Fitting , out eComponent eAdapter , out string partNumber );
                    h.AddCell(Fitting);
                    h.AddCell(table.pipe.PipeType.ToString());
                    h.AddCell(table.pipe.MPRohr.ToString());
                    // "####.#0" always shows two decimals but no leading zero: 12.5 gives "12.50"
                    // and 0.456 gives ".46".
                    h.AddCell(table.pipe.PressureStart.ToString("####.#0"));
                    h.AddCell(table.pipe.Pressure.ToString("####.#0"));
                    h.AddCell(table.pipe.DuesennrText);
                }
                t.EndBody();
            }
            return sb.ToString();
        }

        private static string insert_Nozzles() //%Nozzles%
        {
            // The emptiness check reads rows already loaded in table.nozzle.dt, before the reload
            // below.
            if (0 == table.nozzle.dt.Rows.Count)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "Nozzles", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.nozzle.DNrStr);
                h.AddCell(table.nozzle.RP_einStr);
                h.AddCell(table.nozzle.BezeichnungStr);
                h.AddCell(table.nozzle.ArtikelnummerStr);
                h.AddCell(table.nozzle.NennweiteStr + "<br> [ " + convertMetricImperialCAA.strInch + " ]");
                h.AddCell(table.nozzle.BlendeStr + "<br> [ " + convertMetricImperialCAA.strInch + " ]");
                // isMX1230 adds three columns: the adjusted orifice, the time and the travel time
                // to the nozzle. The body adds the matching cells under the same flag and in the
                // same order.
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.nozzle.BlendeStr + "<br>to .004 in");
                }
                h.AddCell(table.nozzle.p_vorStr + "<br> [ " + convertMetricImperialCAA.strPsi + " ]");
                h.AddCell(table.nozzle.RaumStr + "|" + table.nozzle.RaumteilStr);
                h.AddCell(table.nozzle.AustragStr + "<br> [ " + convertMetricImperialCAA.strLb + " ]");
                h.AddCell(table.nozzle.Austrag_LMStr + "<br> [ " + convertMetricImperialCAA.strLb + " ]");

                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.nozzle.ZeitStr + "<br> [ s ]");
                }
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.nozzle.LaufzeitZurDueseStr + "<br> [ s ]");
                }
                t.EndHead();
                t.StartBody();
                // Flow results and nozzle rows are reloaded before the loop, so the cells reflect
                // the latest calculation.
                pipeFlow.read();
                table.nozzle.read(false);
                foreach (System.Data.DataRow r in table.nozzle.dt.Rows)
                {
                    table.nozzle.setRow(r);
                    h = t.AddRow();
                    h.AddCell(table.nozzle.DNr.ToString());
                    h.AddCell(table.nozzle.RP_ein.ToString());
                    h.AddCell(table.nozzle.Bezeichnung);
                    h.AddCell(table.nozzle.PartNumber);
                    h.AddCell(table.nozzle.NennweiteText);
                    h.AddCell(table.nozzle.Blende.ToString());
                    if (table.systemConfig.isMX1230)
                    {
                        h.AddCell(table.nozzle.BlendeAdj.ToString());
                    }
                    h.AddCell(table.nozzle.p_vor.ToString());
                    h.AddCell(table.nozzle.Raum + "|" + table.nozzle.Raumteil);
                    h.AddCell(table.nozzle.AustragQty.ToString());
                    h.AddCell(table.nozzle.Austrag_LM.ToString());
                    if (table.systemConfig.isMX1230)
                    {
                        h.AddCell(table.nozzle.Zeit.ToString());
                    }
                    if (table.systemConfig.isMX1230)
                    {
                        h.AddCell(table.nozzle.LaufzeitZurDuese.ToString());
                    }
                }
                t.EndBody();


            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Nozzles")) + "</h2>" + "<table id=Nozzles align=center>" + sb.ToString() + "</table>";
        }

        private static string insert_PressureRelief()
        {
            // The section is omitted when there are no pipes or no loaded nozzle rows.
            if (!table.pipe.hasPipes())
            {
                return "";
            }
            if (0 == table.nozzle.dt.Rows.Count)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "PressureRelief", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.vent.RaumnameStr);
                h.AddCell(table.vent.Vol_RaumStr + "<br> [ " + convertMetricImperialCAA.strFeet3 + " ]");
                h.AddCell(table.vent.dp_Raum_oStr + "<br> [ " + convertMetricImperialCAA.strPsf + " ]");
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.vent.dp_Raum_uStr + "<br> [ " + convertMetricImperialCAA.strPsf + " ]");
                }
                h.AddCell(table.vent.XX_negStr + "<br> [ " + convertMetricImperialCAA.strInch2 + " ]");
                if (table.systemConfig.isMX1230)
                {
                    h.AddCell(table.vent.luftfeuchteStr + "<br> [ " + "%" + " ]");
                }
                // The vent-open column appears for isOXEOPR, or for isOXEOCF on a multi-zone
                // system. The body fills it with Oeffnungszeit in the first case and
                // DischargeTime95 in the second.
                if(table.systemConfig.isOXEOPR || (table.systemConfig.isOXEOCF && table.selneRix.isMultiZone))
                {
                    h.AddCell("Vent open <br> [ seconds ]");
                }
                t.EndHead();
                t.StartBody();
                // For each room name, the vent rows are loaded for that room and then walked row
                // by row, so each room can add several rows.
                foreach (string u in table.room.allRooms())
                {
                    table.vent.read(u);
                    foreach (System.Data.DataRow r in table.vent.dt.Rows)
                    {
                        table.vent.setRow(r);
                        h = t.AddRow();
                        h.AddCell(table.vent.Raumname);
                        // Room volume is converted from m³ to ft³ and pressures from Pa to psf
                        // before formatting with "##.##".
                        h.AddCell(convertMetricImperialCAA.M3toF3(table.vent.Vol_Raum).ToString("##.##"));
                        h.AddCell(convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_o).ToString("##.##"));
                        if (table.systemConfig.isMX1230)
                        {
                            h.AddCell(convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_u).ToString("##.##"));
                        }
                        // isMX1230 reports the XX_neg area. Other systems report XX_pos_val. Both
                        // are converted from cm² to in².
                        double XX = table.systemConfig.isMX1230 ? table.vent.XX_neg : table.vent.XX_pos_val;
                        h.AddCell(convertMetricImperialCAA.Cm2ToInch2(XX).ToString("##.##"));
                        if (table.systemConfig.isMX1230)
                        {
                            h.AddCell(table.vent.luftfeuchte.ToString("##.##"));
                        }
                        if (table.systemConfig.isOXEOPR)
                        {
                            h.AddCell(table.vent.Oeffnungszeit.ToString());
                        }
                        if (table.systemConfig.isOXEOCF &&  table.selneRix.isMultiZone)
                        {
                            h.AddCell(table.vent.DischargeTime95.ToString());
                        }
                    }
                }
                t.EndBody();
            }
            // A Richtlinie value of 12 on the last vent row read selects the ISO label. Any other
            // value selects the FSSA label.
            string v = table.vent.Richtlinie == 12 ? res.Str("ISO Calculation") : res.Str("FSSA Calculation");
            string v2 = res.Str("These values have been provided only for pre - layout of the pressure relief channel.They are not technically mandatory");
            sb.AppendLine("</table> <table>");
            sb.AppendLine();
            sb.Append("<f2>" + v + "</f2><br>");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine();
            sb.Append("<f2>" + v2 + "</f2>");
            sb.AppendLine();

            return "<h2>" + WebUtility.HtmlEncode(res.Str("Pressure Relief")) + "</h2>" + "<table id=PressureRelief align=center>" + sb.ToString() + "</table>";
        }

        private static string insert_BillOfMaterials()
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "BillOfMaterials", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(res.Str("Qty"));
                h.AddCell(res.Str("Part number"));
                h.AddCell(res.Str("Description"));
                t.EndHead();
                t.StartBody();
                // The catalog is initialized with "1230" or "OXEO" depending on isMX1230.
                // createBillOfMaterial must run before bom is enumerated.
                ProductCatalog.init(table.systemConfig.isMX1230? "1230" : "OXEO");
                ProductCatalog.productCatalog.createBillOfMaterial();
                foreach (ProductCatalog.billOfMaterial bomLine in ProductCatalog.productCatalog.bom)
                {
                    h = t.AddRow();
                    h.AddCell(bomLine.qty);
                    h.AddCell(bomLine.partNumber);
                    h.AddCell(bomLine.DisplayDescription);
                }
                t.EndBody();
            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Bill of Materials")) + "</h2>" + "<table id=BillOfMaterials align=center>" + sb.ToString() + "</table>";
        }

        private static string insert_PipeAndFittings()
        {
            // With no pipes this returns before insert_PipeAndFittingsMXDM resets the
            // dictionaries, so their earlier contents remain for the totals sections.
            if (!table.pipe.hasPipes()) return "";
            return insert_PipeAndFittingsMXDM();
        }


        private static string insert_PipeAndFittingsMXDM()
        {
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "PipeAndFittings", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.pipe.RP_einStr);
                h.AddCell(table.pipe.RP_ausStr);
                h.AddCell(table.pipe.NennweiteStr + " ["  + convertMetricImperialCAA.strInch + "]");
                h.AddCell(table.pipe.LaengeStr + " [" + convertMetricImperialCAA.strFeet + "]");
                h.AddCell(table.pipe.PipeTypeStr);
                h.AddCell(res.Str("Fitting"));
                t.EndHead();
                t.StartBody();
                // Both dictionaries are replaced here, at the start of each pipe-and-fittings
                // pass. This makes %PIPE% and %FITTINGS% reflect only this pass.
                dSystemFittings = new Dictionary<string, Fitting>(); //key = part number
                dSystemPipes = new Dictionary<string, double>();   //key = pipe type and diameter

                // In single-zone mode the filter becomes "where systemPart=903 or systemPart=
                // 904". In multi-zone mode it is replaced by a filter on pipes that start or end
                // at any node returned by getAllNetworkNodesNodes.
                string extraFilter = "where systemPart=" + 903;
                if (table.selneRix.isMultiZone)
                {
                   string nodes =  table.selneRix.getAllNetworkNodesNodes();
                    extraFilter = "where RP_aus in ("+nodes+") or RP_ein in ("+nodes+") ";
                }
                else
                {
                    extraFilter = extraFilter + " or systemPart=  " + 904;
                }
                foreach (System.Data.DataRow r in table.pipe.readAll(extraFilter).Rows)
                {
                    h = t.AddRow();
                    getFitting(r, out string Fitting, out eComponent eAdapter, out string partNumber);

                    if (partNumber != "")
                    {
                        // nPressure is stored as a double and truncated to long before the lookup,
                        // so 40.0 becomes 40.
                        string pipetype = PipeConfiguration.getPipeTypeBOM((long)(double)r["nPressure"], (string)r["Quality"]);
                        string pipeLength = convertMetricImperialCAA.MtoF((double)r["Laenge"], true).ToString();
                        // Manifold rows are reported as "Manifold" with no length shown. Their
                        // length still counts toward the Manifold entry in dSystemPipes.
                        if((long)r["systemPart"] == (int)PipeData.eSystemPart.Manifold)
                        {
                            pipeLength = "";
                            pipetype = "Manifold";
                        }
                        string pipeDiameter = getPipeDiameter((long)r["Nennweite"]);
                        h.AddCell(((long)r["RP_ein"]).ToString());
                        h.AddCell(((long)r["RP_aus"]).ToString());
                        h.AddCell(pipeDiameter);
                        h.AddCell(pipeLength);
                        h.AddCell(pipetype);
                        h.AddCell(Fitting);
                        // Lengths are summed per type and diameter. For example, rows of type "A"
                        // with diameter "1" and lengths of 3.0 ft and 2.5 ft both go under "A\t1",
                        // which totals 5.5. Manifold rows go under "Manifold\t<diameter>".
                        string key = pipetype + "\t" + pipeDiameter;
                        if (dSystemPipes.ContainsKey(key))
                        {
                            dSystemPipes[key] += convertMetricImperialCAA.MtoF((double)r["Laenge"], true);
                        }
                        else
                        {
                            dSystemPipes[key] = convertMetricImperialCAA.MtoF((double)r["Laenge"], true);
                        }

                        if (partNumber != "")
                        {
                            // The first row with a part number creates an entry with count 1, and
                            // each later row increments it. The description of the first row is
                            // kept.
                            if (dSystemFittings.ContainsKey(partNumber))
                            {
                                dSystemFittings[partNumber].count++;
                            }
                            else
                            {
                                dSystemFittings[partNumber] = new Fitting(partNumber, Fitting);
                            }
                        }
                    }
                }
                t.EndBody();
            }
            // The length note is appended inside this section's table markup. See
            // insertRevitWarning for when it is empty.
            sb.Append(insertRevitWarning());
            
            return "<h2>" + WebUtility.HtmlEncode(res.Str("System Pipe and Fittings")) + "</h2>" + "<table id=PipeAndFittings align=center>" + sb.ToString() + "</table>";
        }
        private static string insertRevitWarning()
        {
            // The length note is produced only when vikingRevitElements.dt is non-null and has no
            // rows. Otherwise the result is "".
            if( (vikingRevitElements.dt == null )|| vikingRevitElements.dt.Rows.Count > 0)
            {
                return "";
            }
            string need = res.Str("The length of the pipe is from Revit, and depending on the fittings used, may not be the actual cut length.");
            string noNeed = res.Str("Viking fittings have a thread takeout, and provide a more accurate length.");
            // Starts with "</table> <table>" so the notes sit in a fresh table and the caller's
            // closing tag still has a match.
            return  "</table> <table>" + 
                Environment.NewLine +"<f2>" + need + "</f2><br>" + 
                Environment.NewLine+             Environment.NewLine + "<f2>" + noNeed + "</f2><br>" + 
                Environment.NewLine;

        }

        private static string insert_PipeTotals()//%PIPE%
        {
            return insert_PipeTotalsMXDM();
        }

        private static string insert_PipeTotalsMXDM()
        {
            // An empty dictionary, either because %PIPEANDFITTINGS% found no parts or never ran,
            // produces no section.
            if (0 == dSystemPipes.Keys.Count) return "";
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "PipeTotals", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.pipe.PipeTypeStr);
                h.AddCell(table.pipe.NennweiteStr);
                h.AddCell("Total Length in feet");
                t.EndHead();
                t.StartBody();
                foreach (string kk in dSystemPipes.Keys)
                {
                    h = t.AddRow();
                    // Rebuilds the type and diameter columns from the tab-joined key written in
                    // insert_PipeAndFittingsMXDM. Lengths use "N2", so 5.5 shows as "5.50".
                    string[] keys = kk.Split('\t');
                    string pipetype = keys[0];
                    string diameter = keys[1];
                    h.AddCell(pipetype);
                    h.AddCell(diameter);
                    h.AddCell(dSystemPipes[kk].ToString("N2"));
                }
                t.EndBody();
            }
            sb.Append(insertRevitWarning());

            return "<h2>" + WebUtility.HtmlEncode(res.Str("System Pipe")) + "</h2>" + "<table id=TotalPipe align=center>" + sb.ToString() + "</table>";
        }
        private static string insert_FittingTotals()
        {
            return insert_FittingTotalsMXDM();
        }

        private static string insert_FittingTotalsMXDM()
        {
            // Produces nothing when no fitting part numbers were collected.
            if (0 == dSystemFittings.Keys.Count) return "";
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "FittingTotals", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell("Quantity");
                h.AddCell("Fitting");
                t.EndHead();
                t.StartBody();
                foreach (string kk in dSystemFittings.Keys)
                {
                    int kv = dSystemFittings[kk].count;
                    h = t.AddRow();
                    // "#,###" adds grouping: a count of 1200 shows as "1,200" and 1 as "1".
                    h.AddCell(kv.ToString("#,###"));
                    h.AddCell(res.Str((dSystemFittings)[kk].description));
                }
                t.EndBody();
            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("System Fittings")) + "</h2>" + "<table id=TotalFittings align=center>" + sb.ToString() + "</table>";
        }
        private static string insert_Pictures()
        {
            // Reloads the screenshot table. A null table or one with no rows gives "".
            table.vikingScreenshots.read();
            if (table.vikingScreenshots.dt == null || 0 == table.vikingScreenshots.dt.Rows.Count)
            {
                return "";
            }
            // The page-break block is emitted whenever rows exist, even if none of them is
            // selected for printing.
            string s = "<p> &nbsp;</p>" + 
                "<div style='break-after:page'><br></div><h2></h2>";
            foreach (DataRow r in table.vikingScreenshots.dt.Rows)
            {
                // Only rows whose selected_for_print value is non-zero are included. Each image is
                // embedded inline as a base64 PNG data URI, capped at 1000px wide.
                if ((long)r["selected_for_print"] != 0)
                {
                    s += "<h3> Image name: " + (string)r["name"] + "</h3>";
                    string base64image = (string)r["image"];
                    s += "<img style='max-width: 1000px' src='data:image/png;base64," + base64image + "'>";
                }
            }

            return s;
        }

        private static string insert_manifold_PipeAndFittings()
        {
            
            // The manifold lines come from ManifoldBomRules.build(). An empty list gives "".
            List<ManifoldBomRules.Line> mBOMLines = ManifoldBomRules.build();
            if (mBOMLines.Count == 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            // This reset happens after %FITTINGS% has already been rendered in create, so the
            // fitting totals in the report are unchanged.
            dSystemFittings = new Dictionary<string, Fitting>();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "ManifoldPipeAndFittings", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(res.Str("Qty"));
                h.AddCell(res.Str("Part number"));
                h.AddCell(res.Str("Description"));
                t.EndHead();
                t.StartBody();

                foreach (ManifoldBomRules.Line l in mBOMLines)
                {
                    h = t.AddRow();
                    h.AddCell(l.Qty);
                    h.AddCell(l.PartNumber);
                    // Descriptions are passed through res.Str for localization. Qty and part
                    // number are added as-is.
                    h.AddCell(res.Str(l.Description));
                }
                t.EndBody();
            }
            return "<h2>" + WebUtility.HtmlEncode(res.Str("Storage Manifold, Pipe and Fittings")) + "</h2>" + "<table id=ManifoldPipeAndFittings align=center>" + sb.ToString() + "</table>";

        }
        private static string insert_manifold_Pipe()
        {
            return ""; //handled in insert_manifold_PipeAndFittings()

        }
        private static string insert_manifold_FittingTotals()
        {
            return ""; //handled in insert_manifold_PipeAndFittings()
        }

        private static string insert_selectorValveAssembly_PipeAndFittings()
        {
            
            // Selector-valve sections exist only on multi-zone systems.
            if (!selneRix.isMultiZone) return "";
            // Gets the network node list with the true flag. A result of "," is treated as having
            // no nodes, and the section is skipped.
            string pipeNodesStr = selneRix.getAllNetworkNodesNodes(true);
            if (pipeNodesStr == ",") return "";
            StringBuilder sb = new StringBuilder();
            using (reportsNamespace.Html.Table t = new reportsNamespace.Html.Table(sb, "SelectorValveAssemblyPipeAndFittings", ""))
            {
                t.StartHead();
                reportsNamespace.Html.Row h = t.AddRow();
                h.AddCell(table.pipe.RP_einStr);
                h.AddCell(table.pipe.RP_ausStr);
                h.AddCell(table.pipe.NennweiteStr + " [" + convertMetricImperialCAA.strInch + "]");
                h.AddCell(table.pipe.LaengeStr + " [" + convertMetricImperialCAA.strFeet + "]");
                h.AddCell(table.pipe.PipeTypeStr);
                h.AddCell(res.Str("Fitting"));
                t.EndHead();
                t.StartBody();

                dSystemFittings = new Dictionary<string, Fitting>();

                // Keeps only pipes that neither start nor end at any of those nodes. The trailing
                // semicolon is part of the filter string.
                string extraFilter = "where RP_aus not in (" + pipeNodesStr + ") and RP_ein not in (" + pipeNodesStr + ");";
                    
                foreach (System.Data.DataRow r in table.pipe.readAll(extraFilter).Rows)
                {
                    // Unlike the system section, a table row is created only for pipes that have a
                    // part number. Nothing is added to the totals dictionaries here.
                    getFitting(r, out string Fitting, out eComponent eAdapter, out string partNumber);
                    if (partNumber != "")
                    {
                        h = t.AddRow();
                        string pipetype = PipeConfiguration.getPipeTypeBOM((long)(double)r["nPressure"], (string)r["Quality"]);
                        string pipeLength = convertMetricImperialCAA.MtoF((double)r["Laenge"], true).ToString();
                        string pipeDiameter = getPipeDiameter((long)r["Nennweite"]);
                        h.AddCell(((long)r["RP_ein"]).ToString());
                        h.AddCell(((long)r["RP_aus"]).ToString());
                        h.AddCell(pipeDiameter);
                        h.AddCell(pipeLength);
                        h.AddCell(pipetype);
                        h.AddCell(Fitting);                     
                    }
                }
                t.EndBody();
            }
            sb.Append(insertRevitWarning());
             // Uses the table id PipeAndFittings, the same id as the system pipe-and-fittings
             // section.
             return "<h2>" + WebUtility.HtmlEncode(res.Str("Selector Valve Pipe and Fittings")) + "</h2>" + "<table id=PipeAndFittings align=center>" + sb.ToString() + "</table>";
        }

        private static string insert_selectorValveAssembly_Pipe()
        {
            // Returns an empty string in both single-zone and multi-zone mode.
            if (!selneRix.isMultiZone) return "";

            return "";


        }
        private static string insert_selectorValveAssembly_FittingTotals()
        {
            // Returns an empty string in both single-zone and multi-zone mode.
            if (!selneRix.isMultiZone) return "";
            return "";
        }

    }
}
