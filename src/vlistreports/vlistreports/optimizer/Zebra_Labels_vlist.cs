/*
 * Turns optimized welded and threaded pipe pieces into label output: ZPL command lines for a label
 * printer, HTML label previews, HTML pipe lists, and entries queued on NiceLabels.NiceLabelJob.
 * doWeldedLabels and doThreadedLabels are the entry points. Each one resets the shared static
 * lists, deletes the previous output files and builds one label object per piece from
 * Welded.weldedFabricationList or Threaded.threadedFabricationList (plus nipples). It then numbers
 * the labels in the order set by projOptimizer.optimization_type and reads each label's
 * generateZebraCode property, whose getter appends ZPL lines to lblFile and rows to the preview
 * list. The write methods run only after that, turning lblFile and the preview list into files and
 * applying the wFrom/wTo or tFrom/tTo range unless generation already applied it. Output paths are
 * taken from projOptimizer when an instance is constructed, with a second set keyed by
 * vfm_project_gid that is used when is_vfab is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelsaVia;
using vListReports.optimizer;
using Newtonsoft.Json;

namespace vListReports.optimizer
{
    /// <summary>
    /// All label state is held in static fields shared by the nested label classes, whose getters
    /// append straight into them. The private instance members only decide file paths and write the
    /// files. Each generate method recreates the lists before filling them, so an instance holds no
    /// results of its own between runs.
    /// </summary>
    public class Zebra_Labels_vlist
    {
        /// <summary>
        /// Flat buffer of ZPL command lines, shared by welded and threaded generation; each
        /// generate method replaces it with a new list. A label begins at a line starting "^XA" and
        /// ends at the first line containing "^XZ". The label writers count labels by that "^XZ",
        /// so each label must emit it exactly once.
        /// </summary>
        public static List<string> lblFile;

        /// <summary>
        /// One entry per printed welded label page, not per pipe. A pipe with more than five
        /// outlets adds one entry per extra page, and writeWeldedHTMLPreview numbers these pages
        /// the same way writeWeldedLabels counts "^XZ" lines.
        /// </summary>
        public static List<WeldedPreviewLabel> weldedLabelsPreview;
        /// <summary>
        /// One entry per threaded label page, appended by ThreadedLabel.generateZebraCode. Only
        /// labels that fall inside the thread range, when range selection is on, reach this list.
        /// </summary>
        public static List<ThreadedPreviewLabel> threadedLabelsPreview;

        public static List<WeldedFabPipeOutlet> weldedPipeOutlets;

        /// <summary>
        /// All threaded pipe pieces and nipples for the current run, whether or not they are
        /// printed. master_sort and sort_order are written into these objects during generation.
        /// </summary>
        public static List<ThreadedLabel> threadedLabels;
        /// <summary>
        /// All welded pipe pieces for the current run. addWeldedLabels empties it again if it hits
        /// an exception, so a failed load produces no welded output at all.
        /// </summary>
        public static List<WeldedLabel> weldedLabels;
        /// <summary>
        /// HTML fragments for one welded preview page. Each sLine property is written out as a
        /// single table row by writeWeldedHTMLPreview, and a property that was never set prints as
        /// an empty row.
        /// </summary>
        public class WeldedPreviewLabel
        {
            public string sLine1 { get; set; }
            public string sLine2 { get; set; }
            public string sLine3 { get; set; }
            public string sLine4 { get; set; }
            public string sLine5 { get; set; }
            public string sLine6 { get; set; }
            public string sLine7 { get; set; }
            public string sLine8 { get; set; }
            /// <summary>
            /// Holds the fifth outlet row; sLine5 to sLine8 hold outlets one to four. Five outlet
            /// rows match the five-outlet limit of one printed label.
            /// </summary>
            public string sLine8a { get; set; }
            public string sLine9 { get; set; }
            public string sLine10 { get; set; }
            /// <summary>
            /// Copied from the owning WeldedLabel, so every page of one pipe shares the same value.
            /// The stable OrderBy in the preview writer therefore keeps a pipe's continuation pages
            /// in the order they were generated.
            /// </summary>
            public int sort_order { get; set; } = 0;
        }
        /// <summary>
        /// Preview rows for one threaded label. sLine2 and sLine3 carry pipe data and sLine5 to
        /// sLine7 the optional start, end and second fittings. sLine10 is the footer. sLine4 is
        /// never set by generation, so it prints as an empty row.
        /// </summary>
        public class ThreadedPreviewLabel
        {
            public string sLine1 { get; set; }
            public string sLine2 { get; set; }
            public string sLine3 { get; set; }
            public string sLine4 { get; set; }
            public string sLine5 { get; set; }
            public string sLine6 { get; set; }
            public string sLine7 { get; set; }
            public string sLine8 { get; set; }
            public string sLine9 { get; set; }
            public string sLine10 { get; set; }
            public int sort_order { get; set; } = 0;
        }

        /// <summary>
        /// One welded pipe piece with its outlets, built by addWeldedLabels. Its generateZebraCode
        /// getter emits one or more printed labels.
        /// </summary>
        public class WeldedLabel
        {
            public int id { get; set; } = 0;
            /// <summary>
            /// 1-based position among the labels actually generated in this run. It stays 0 for
            /// pieces skipped by the weld range, so in range mode those pieces sort first in
            /// outputWeldedPipes.
            /// </summary>
            public int sort_order { get; set; } = 0;
            /// <summary>
            /// 1-based position in the ordering chosen by optimization_type, assigned in
            /// generateWeldedLabels before any label is generated. Range selection done at
            /// generation time counts positions in this order.
            /// </summary>
            public int master_sort { get; set; } = 0;
            public Guid qrCode { get; set; } = Guid.Empty;
            public string fab_so { get; set; } = "NO SO";
            public string job_name { get; set; } = "NO NAME";
            public string sectionDisp { get; set; }
            public string section_id { get; set; }
            public string line_name { get; set; }
            public string full_section_id { get; set; }
            public int pieceNumber { get; set; } = 0;
            public int pipe_qty { get; set; } = 0;
            public string diameter { get; set; }
            /// <summary>
            /// Rewrites the ½ and ¼ glyphs as ASCII fractions for the printed label. It needs a
            /// non-null diameter. Example: "1½" becomes "11/2", with no space added, because only
            /// the glyph is replaced.
            /// </summary>
            public string diameter_fractions_fixed => diameter.Replace("½", "1/2").Replace("¼", "1/4");
            public double diameter_dbl { get; set; } = 0.0;
            public string end_prep { get; set; }
            public string tot_length_str { get; set; }
            /// <summary>
            /// Builds the printed length text. It inserts " - " after the foot mark and appends an
            /// inch mark. Example: "10'6" becomes "10' - 6\"" and "10'6½" becomes "10' - 61/2\"".
            /// It needs a non-null tot_length_str.
            /// </summary>
            public string tot_length_hydra_str => tot_length_str.Replace("½", "1/2").Replace("¼", "1/4").Replace("'", "' - ") + "\"";
            public double tot_length_dbl { get; set; } = 0;
            public string color { get; set; }
            public string pipe_type { get; set; }
            /// <summary>
            /// Taken from the source piece and used, not outlets.Count, to decide how many pages to
            /// print and whether the no-outlet marker is drawn. The outlets list is filled
            /// separately from fp.Outlets.
            /// </summary>
            public int outletCount { get; set; } = 0;
            /// <summary>
            /// Filled by addWeldedLabels in source order. generateZebraCode sorts a copy by run
            /// dimension, so the order here does not affect the labels.
            /// </summary>
            public List<WeldedFabPipeOutlet> outlets { get; } = new List<WeldedFabPipeOutlet>() { };
            public string qr_url_prefix { get; set; } = "https://vfab.example/qr/";
            public string qr_url_suffix { get; set; } = "&e=1";
            /// <summary>
            /// GUID of the optimized pipe piece, placed in the QR URL. The qrCode property is left
            /// at Guid.Empty by addWeldedLabels.
            /// </summary>
            public Guid qr_qr_code { get; set; } = Guid.Empty;
            /// <summary>
            /// Pipe code from Barcode_Generator.robot_pipe. The QR URL puts it right before the
            /// concatenated per-outlet robot codes.
            /// </summary>
            public string qr_robot_pipe_code { get; set; } = "0000000000";
            public Guid weldPipeGid { get; set; } = Guid.Empty;
            /// <summary>
            /// Read-only property whose getter does the work: every read appends complete labels to
            /// lblFile, adds preview pages to weldedLabelsPreview and adds NiceLabels entries. It
            /// always returns 0. Callers read it exactly once per selected pipe, after setting
            /// sort_order, because that value is copied into each preview page. Outlets are printed
            /// five per page, sorted by run dimension. The first page carries the pipe details and
            /// any later page carries an "Additional Outlets" caption instead.
            /// </summary>
            public int generateZebraCode
            {
                get
                {
                    // Defaults to one page, which also covers a pipe with no outlets.
                    int additional_labels = 1;
                    bool is_zenvizo_machine = configNameSpace.configCommon.isZenvizoMachine ? true : false;
                    // Example: 12 outlets give Math.Ceiling(12 / 5.0) = Math.Ceiling(2.4) = 3
                    // pages. Exactly 5 outlets skip this branch and stay at one page.
                    if (outletCount > 5)
                    {
                        double d = Math.Ceiling(outletCount / 5d);
                        additional_labels = (int)d;
                    }

                    // Sorts by run dimension so each page lists outlets in order along the pipe,
                    // and the five-outlet slices below follow that order.
                    List<WeldedFabPipeOutlet> sortedOutlets = outlets.OrderBy(oo => oo.run_dim_dbl).ToList();

                    for (int l = 0; l < additional_labels; l++)
                    {
                        // Page l gets outlets l*5 to l*5+4. With 12 outlets, pages 0, 1 and 2
                        // receive 5, 5 and 2 outlets.
                        List<WeldedFabPipeOutlet> oo_outlets = sortedOutlets.Skip(l * 5).Take(5).ToList();
                        WeldedPreviewLabel prev = new WeldedPreviewLabel();
                        prev.sort_order = sort_order;
                        // The gap between SO and job name is a literal tab inside the verbatim
                        // string, not an escape sequence.
                        prev.sLine1 = $@"{fab_so.Trim()}	{job_name.Trim()}";
                        prev.sLine2 = $"\n\tMAIN({section_id.Trim()})";

                        // A new NiceLabels entry is made for every page, so a continuation page is
                        // queued as its own label with its own outlet_N variables.
                        NiceLabels.welded_nice_label nl = new NiceLabels.welded_nice_label();
                        nl.init();
                        // The printer location is a fixed value for every welded label.
                        nl.addVar("printer_location", "11099P01");
                        nl.addVar("label_type", "welded");
                        nl.addVar("fab_so_number", fab_so.Trim());
                        nl.addVar("job_name", job_name.Trim());
                        nl.addVar("section_id", section_id.Trim());


                        string all_nap_bar_codes = null;
                        string all_robot_bar_codes = null;

                        string cmd = null;

                        // Opens the label with "^XA". This line and the next one use CI28 to
                        // choose UTF-8 character handling, set a print rate, and make FWN set
                        // normal field orientation. These lines start every page, including
                        // continuation pages.
                        cmd = $"^XA^CI28^PRD^FS";
                        lblFile.Add(cmd);
                        cmd = $"^XA^CFD^FS^FWN";
                        lblFile.Add(cmd);

                        // ^A0N sets font 0 with height and width in dots, and ^FO places the field
                        // at x,y. The SO number is drawn top left at (10,35).
                        cmd = $"^A0N,43,36^FO10,35^FD{fab_so.Trim()}^FS";
                        lblFile.Add(cmd);
                        // FB500,2,0,C wraps the job name into a centred block 500 dots wide and at
                        // most two lines high. ^FH turns on hex escapes inside the field data.
                        cmd = $"^A0N,20,26^FO160,25^FB500,2,0,C^FH^FD{job_name.Trim()}^FS";
                        lblFile.Add(cmd);

                        // The section id is printed on every page, so a continuation page can be
                        // matched to its pipe.
                        cmd = $"^A0N,43,36^FO10,80^FDMAIN(" + section_id.Trim() + ")^FS";
                        lblFile.Add(cmd);
                        // Continuation pages (l > 0) leave out the size, type, length, end prep
                        // and colour, and show a caption in that space instead.
                        if (l > 0)
                        {
                            nl.addVar("additional_outlets", "yes");
                            cmd = $"^A0N,43,30^FO10,130^FDAdditional Outlets^FS";
                            lblFile.Add(cmd);
                            prev.sLine3 = "	Additional Outlets";
                        }
                        else
                        {
                            // Only the first page sends the pipe details to NiceLabels, so its
                            // continuation entries carry additional_outlets = "yes" and no pipe
                            // fields.
                            nl.addVar("additional_outlets", "no");
                            nl.addVar("pipe_diameter", diameter);
                            nl.addVar("pipe_type", pipe_type);
                            nl.addVar("end_preps", end_prep);
                            nl.addVar("pipe_length", tot_length_hydra_str);
                            nl.addVar("pipe_color", color.Trim());

                            cmd = $"^A0N,43,30^FO20,125^FD{diameter_fractions_fixed} {pipe_type}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,43,30^FO600,125^FD{end_prep}^FS";
                            lblFile.Add(cmd);
                            // The length is drawn three times at (412,125), (410,125) and
                            // (412,127). The 2-dot offsets overprint the same text and give it
                            // thicker strokes.
                            cmd = $"^A0N,46,33^FO412,125^FD{tot_length_hydra_str}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,46,33^FO410,125^FD{tot_length_hydra_str}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,46,33^FO412,127^FD{tot_length_hydra_str}^FS";
                            lblFile.Add(cmd);
                            // Colour is drawn in parentheses on the second row, to the right of
                            // MAIN(...). color must be non-null because of Trim.
                            cmd = $"^A0N,43,30^FO500,80^FD({color.Trim()})^FS";
                            lblFile.Add(cmd);
                            prev.sLine3 = $"<b>{diameter}\"&nbsp;&nbsp;{pipe_type}</b>";
                            prev.sLine4 = $"&nbsp;&nbsp;{tot_length_hydra_str}&nbsp;&nbsp;{end_prep}&nbsp;&nbsp;({color})";
                        }

                        // Tested on outletCount, not on the slice. A page whose slice holds only
                        // "No Fitting" outlets therefore prints no outlet rows and also no "*"
                        // marker.
                        if (outletCount > 0)
                        {
                            nl.addVar("has_outlets", "yes");
                            int oo_line = 1;
                            int vz_line = 1;
                            // The five-outlet slice for this page. vz_line and oo_line restart at
                            // 1 on each page, so NiceLabels variables and ZPL rows are numbered
                            // per page.
                            List<WeldedFabPipeOutlet> selected_outlets = oo_outlets;
                            foreach (WeldedFabPipeOutlet o in selected_outlets)
                            {
                                // Skips outlets whose fitting contains "No Fitting"
                                // (case-sensitive). They take no row and add no barcode, so the
                                // rows that remain close up without gaps.
                                if (o.fitting == null || !o.fitting.Contains("No Fitting"))
                                {
                                    // Replaces the index set in addWeldedLabels with the row on
                                    // this page (1 to 5). genZpl_OutletLine1 to 4 read it to
                                    // choose the y position, so it must be set before those
                                    // getters are read.
                                    o.outletLine = oo_line;

                                    // Reading run_dim_str also resets and recomputes the outlet's
                                    // private barcode_pos_ft/in fields as a side effect; the local
                                    // variable itself is not used later.
                                    string run_dim = o.run_dim_str;
                                    // Each outlet adds four ZPL fields: run dimension, fitting
                                    // sizes, fitting name and position. All four share the y of
                                    // the row.
                                    cmd = o.genZpl_OutletLine1;
                                    lblFile.Add(cmd);
                                    cmd    = o.genZpl_OutletLine2;
                                    lblFile.Add(cmd);
                                    cmd    = o.genZpl_OutletLine3;
                                    lblFile.Add(cmd);
                                    cmd    = o.genZpl_OutletLine4;
                                    lblFile.Add(cmd);
                                    // The codes of printed outlets are joined with no separator.
                                    // Concatenating onto null works in C#, because null is treated
                                    // as an empty string. With the default codes, two outlets give
                                    // 16 nap characters and 18 robot characters.
                                    all_nap_bar_codes += o.nap_bar_code;
                                    all_robot_bar_codes += o.robot_bar_code;

                                    // Maps row 1 to 5 onto sLine5, 6, 7, 8 and 8a. No more than
                                    // five rows can occur, because the slice holds at most five
                                    // outlets.
                                    if (oo_line == 1)
                                    {
                                        prev.sLine5 = o.genPreview;
                                    }
                                    if (oo_line == 2)
                                    {
                                        prev.sLine6 = o.genPreview;
                                    }
                                    if (oo_line == 3)
                                    {
                                        prev.sLine7 = o.genPreview;
                                    }
                                    if (oo_line == 4)
                                    {
                                        prev.sLine8 = o.genPreview;
                                    }
                                    if (oo_line == 5)
                                    {
                                        prev.sLine8a = o.genPreview;
                                    }
                                    // Variable names follow the pattern outlet_<n>_<field>, with n
                                    // from 1 to 5, counting only the outlets that were printed on
                                    // this page.
                                    nl.addVar("outlet_" + vz_line.ToString() + "_run_dim", o.run_dim_str);
                                    nl.addVar("outlet_" + vz_line.ToString() + "_fitting_sizes", o.fit_sizes_str);
                                    nl.addVar("outlet_" + vz_line.ToString() + "_fitting_name", o.fitting);
                                    nl.addVar("outlet_" + vz_line.ToString() + "_orientation", o.fit_pos_str);
                                    oo_line++;
                                    vz_line++;
                                }
                            }
                        }
                        else
                        {
                            // A pipe with outletCount 0 gets one large "*" in the outlet area, and
                            // the preview shows the no-outlet text in the middle outlet row.
                            nl.addVar("has_outlets", "no");
                            cmd = $"^A0N,150,512^FO100,250^FD*^FS";
                            lblFile.Add(cmd);
                            prev.sLine6 = "******NO OUTLETS****";
                        }
                        // Padding makes a fixed-width barcode: nap codes to 40 characters, which
                        // is five default 8-character codes, and robot codes to 45, which is five
                        // default 9-character codes. Example: two 8-character nap codes give 16
                        // characters plus 24 '0's. PadRight never truncates, so longer input keeps
                        // its full length.
                        all_nap_bar_codes    = (all_nap_bar_codes    ?? "").Trim().PadRight(40, '0');
                        all_robot_bar_codes  = (all_robot_bar_codes  ?? "").Trim().PadRight(45, '0');
                        prev.sLine9 = $"\n{all_nap_bar_codes.Trim()}";


                        // The barcode and the QR code are added only on machines where
                        // configCommon.isZenvizoMachine is set. On other machines the label
                        // carries text fields only.
                        if(is_zenvizo_machine)
                        {
                            nl.addVar("barcode_value", all_nap_bar_codes.Trim());
                            // ^BY2,3.0 sets the module width and ratio. ^BCN,50,N,N,N,A prints a
                            // Code 128 barcode 50 dots high with no human-readable line, in
                            // automatic mode, at (15,330).
                            cmd = $"^A0N,35,35^FO15,330^BY2,3.0^BCN,50,N,N,N,A^FD{all_nap_bar_codes.Trim()}^FS";
                            lblFile.Add(cmd);
                        }
                        if (is_zenvizo_machine)
                        {
                            // The QR payload joins the prefix, the piece GUID, "#robot=", the
                            // robot pipe code, the padded robot outlet codes and a fixed "&e=1".
                            // The qr_url_suffix property is not read here.
                            string qr_url = $"{qr_url_prefix + qr_qr_code.ToString() + "#robot=" + qr_robot_pipe_code + all_robot_bar_codes + "&e=1"}";
                            // ^BQN,2,3 prints a model-2 QR code at magnification 3 in the
                            // top-right corner (650,10). "MA," in the data selects automatic input
                            // mode; the H in the BQ parameters is the error-correction level.
                            cmd = $"^A0N,30,33^FO650,10^BQN,2,3,H,7 ^FDMA,{qr_url}^FS";
                            nl.addVar("qrcode_value", qr_url);
                            lblFile.Add(cmd);
                        }

                        // Closes the page. writeWeldedLabels and writeWeldedHTMLPreview both
                        // advance their page counter on this line.
                        cmd = $"^XZ";
                        lblFile.Add(cmd);
                        prev.sLine10 = $"Code128(vList) - V1.0";

                        // The NiceLabels entry and the preview page are added only after the ZPL
                        // for the page is complete, so all three outputs hold the same number of
                        // pages.
                        NiceLabels.NiceLabelJob.welded_labels.Add(nl);
                        weldedLabelsPreview.Add(prev);
                    }
                    return 0;
                }
            }
            /// <summary>
            /// Older variant of generateZebraCode with the same layout. It does not queue
            /// NiceLabels entries, always adds the barcode and QR code whatever the machine
            /// setting, and selects outlet slices with explicit cases. No caller reads it in this
            /// file.
            /// </summary>
            public int generateZebraCode_bak
            {
                get
                {
                    int additional_labels = 1;
                    if (outletCount > 5)
                    {
                        // Same page count as the current getter: Math.Ceiling(outletCount / 5.0).
                        additional_labels = (int)Math.Ceiling(outletCount / 5d);
                    }

                    List<WeldedFabPipeOutlet> sortedOutlets = outlets.OrderBy(oo => oo.run_dim_dbl).ToList();

                    for (int l = 0; l < additional_labels; l++)
                    {
                        WeldedPreviewLabel prev = new WeldedPreviewLabel();
                        prev.sort_order = sort_order;
                        prev.sLine1 = $"{fab_so.Trim()}\t{job_name.Trim()}";
                        prev.sLine2 = $"\n\tMAIN({section_id.Trim()})";

                        string all_nap_bar_codes = "";
                        string all_robot_bar_codes = "";

                        string cmd = "";

                        cmd = $"^XA^CI28^PRD^FS";
                        lblFile.Add(cmd);
                        cmd = $"^XA^CFD^FS^FWN";
                        lblFile.Add(cmd);
                        cmd = $"^A0N,43,36^FO10,35^FD{fab_so.Trim()}^FS";
                        lblFile.Add(cmd);
                        cmd = $"^A0N,20,26^FO160,25^FB500,2,0,C^FH^FD{job_name.Trim()}^FS";
                        lblFile.Add(cmd);
                        cmd = $"^A0N,43,36^FO10,80^FDMAIN({section_id.Trim()})^FS";
                        lblFile.Add(cmd);
                        if (l > 0)
                        {
                            cmd = $"^A0N,43,30^FO10,130^FDAdditional Outlets^FS";
                            lblFile.Add(cmd);
                            prev.sLine3 = "\tAdditional Outlets";
                        }
                        else
                        {
                            cmd = $"^A0N,43,30^FO20,125^FD{diameter_fractions_fixed} {pipe_type}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,43,30^FO600,125^FD{end_prep}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,46,33^FO412,125^FD{tot_length_hydra_str}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,46,33^FO410,125^FD{tot_length_hydra_str}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,46,33^FO412,127^FD{tot_length_hydra_str}^FS";
                            lblFile.Add(cmd);
                            cmd = $"^A0N,43,30^FO500,80^FD({color.Trim()})^FS";
                            lblFile.Add(cmd);
                            prev.sLine3 = $"<b>{diameter}\"&nbsp;&nbsp;{pipe_type}</b>";
                            prev.sLine4 = $"&nbsp;&nbsp;{tot_length_hydra_str}&nbsp;&nbsp;{end_prep}&nbsp;&nbsp;({color})";
                        }

                        if (outletCount > 0)
                        {
                            int oo_line = 1;
                            int preview_line = 1;
                            List<WeldedFabPipeOutlet> selected_outlets;
                            // Only pages 0, 1 and 2 get outlets (positions 1 to 15). A page with l
                            // of 3 or more falls through to an empty list and carries only its
                            // header, barcode and QR code.
                            if (l == 0)
                            {
                                selected_outlets = sortedOutlets.Take(5).ToList();
                            }
                            else if (l == 1)
                            {
                                selected_outlets = sortedOutlets.Skip(5).Take(5).ToList();
                            }
                            else if (l == 2)
                            {
                                selected_outlets = sortedOutlets.Skip(10).Take(5).ToList();
                            }
                            else
                            {
                                selected_outlets = new List<WeldedFabPipeOutlet>();
                            }
                            foreach (WeldedFabPipeOutlet o in selected_outlets)
                            {
                                if (o.fitting == null || !o.fitting.Contains("No Fitting"))
                                {
                                    o.outletLine = oo_line;

                                    string run_dim = o.run_dim_str;
                                    cmd = o.genZpl_OutletLine1;
                                    lblFile.Add(cmd);
                                    cmd = o.genZpl_OutletLine2;
                                    lblFile.Add(cmd);
                                    cmd = o.genZpl_OutletLine3;
                                    lblFile.Add(cmd);
                                    cmd = o.genZpl_OutletLine4;
                                    lblFile.Add(cmd);
                                    all_nap_bar_codes += o.nap_bar_code;
                                    all_robot_bar_codes += o.robot_bar_code;

                                    if (preview_line == 1)
                                    {
                                        prev.sLine5 = o.genPreview;
                                    }
                                    if (preview_line == 2)
                                    {
                                        prev.sLine6 = o.genPreview;
                                    }
                                    if (preview_line == 3)
                                    {
                                        prev.sLine7 = o.genPreview;
                                    }
                                    if (preview_line == 4)
                                    {
                                        prev.sLine8 = o.genPreview;
                                    }
                                    if (preview_line == 5)
                                    {
                                        prev.sLine8a = o.genPreview;
                                    }
                                    oo_line++;
                                    preview_line++;
                                }
                            }
                        }
                        else
                        {
                            cmd = $"^A0N,150,512^FO100,250^FD*^FS";
                            lblFile.Add(cmd);
                            prev.sLine6 = "******NO OUTLETS****";
                        }
                        all_nap_bar_codes = (all_nap_bar_codes ?? "").Trim().PadRight(40, '0');
                        all_robot_bar_codes = (all_robot_bar_codes ?? "").Trim().PadRight(45, '0');

                        // The barcode is always emitted here, using the same Code 128 settings as
                        // the current getter.
                        cmd = $"^A0N,35,35^FO15,330^BY2,3.0^BCN,50,N,N,N,A^FD{all_nap_bar_codes.Trim()}^FS";
                        lblFile.Add(cmd);
                        prev.sLine9 = $"\n{all_nap_bar_codes.Trim()}";

                        // The QR payload is built inline from the same parts as the current
                        // getter's qr_url.
                        cmd = $"^A0N,30,33^FO650,10^BQN,2,3,H,7 ^FDMA,{qr_url_prefix}{qr_qr_code.ToString()}#robot={qr_robot_pipe_code}{all_robot_bar_codes}&e=1^FS";
                        lblFile.Add(cmd);

                        cmd = $"^XZ";
                        lblFile.Add(cmd);
                        prev.sLine10 = $"Code128(vList) - V1.0";

                        weldedLabelsPreview.Add(prev);
                    }
                    return 0;
                }
            }
        }


        /// <summary>
        /// One threaded pipe piece or nipple, built by addThreadedLabels or addNippleLabels. Its
        /// generateZebraCode getter emits exactly one label.
        /// </summary>
        public class ThreadedLabel
        {
            public int id { get; set; } = 0;
            public int sort_order { get; set; } = 0;
            /// <summary>
            /// 1 for nipples from addNippleLabels, 0 for threaded pipe pieces. Sort keys use it to
            /// put all pipes (0) ahead of all nipples (1) when nipples are kept apart.
            /// </summary>
            public int is_nipple_label { get; set; } = 0;
            public int master_sort { get; set; } = 0;
            public Guid qrCode { get; set; } = Guid.Empty;
            public string fab_so { get; set; }
            public string job_name { get; set; }
            public string section_id { get; set; }
            public string piece_name { get; set; }
            public string line_name { get; set; }
            /// <summary>
            /// Removes every whitespace character. Example: "A 12 B" becomes "A12B". An empty
            /// string returns "" directly. A null section_id is not equal to "", so it reaches the
            /// foreach, which needs a non-null string.
            /// </summary>
            public string section_id_stripped
            {
                get
                {
                    if (section_id != "")
                    {
                        string sb = "";
                        foreach (char c in section_id)
                        {
                            if (c.ToString().Trim() != "")
                            {
                                sb += c.ToString();
                            }
                        }
                        return sb;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            public string full_section_id { get; set; }
            public int pieceNumber { get; set; } = 0;
            public int pipe_qty { get; set; } = 0;
            public string diameter { get; set; }
            public string diameter_fractions_fixed => diameter.Replace("½", "1/2").Replace("¼", "1/4");
            public double diameter_dbl { get; set; } = 0.0;
            public string end_prep { get; set; }
            public string tot_length_str { get; set; }
            public string tot_length_hydra_str => tot_length_str.Replace("½", "1/2").Replace("¼", "1/4").Replace("'", "' - ") + "\"";
            public double tot_length_dbl { get; set; } = 0;
            public string color { get; set; }
            public string pipe_type { get; set; }
            public Guid threadPipeGid { get; set; } = Guid.Empty;
            public string fitting { get; set; }
            public string fit_sizes { get; set; }
            /// <summary>
            /// Returns "" for null or blank sizes. Otherwise it converts the ½ and ¼ glyphs to
            /// ASCII fractions. The _second and _start variants below work the same way on their
            /// own fields.
            /// </summary>
            public string fit_sizes_str
            {
                get
                {
                    if (fit_sizes != null && fit_sizes.Trim().Length > 0)
                        return fit_sizes.Replace("½", "1/2").Replace("¼", "1/4");
                    else
                        return "";
                }
            }
            public string fitting_second { get; set; }
            public string fit_sizes_second {get;set; }
            public string fit_sizes_str_second
            {
                get
                {
                    if (fit_sizes_second != null && fit_sizes_second.Trim().Length > 0)
                        return fit_sizes_second.Replace("½", "1/2").Replace("¼", "1/4");
                    else
                        return "";
                }
            }

            public string fitting_start { get; set; }
            public string fit_sizes_start { get; set; }
            public string fit_sizes_str_start
            {
                get
                {
                    if (fit_sizes_start != null && fit_sizes_start.Trim().Length > 0)
                        return fit_sizes_start.Replace("½", "1/2").Replace("¼", "1/4");
                    else
                        return "";
                }
            }


            /// <summary>
            /// Getter with side effects, read once per selected label after sort_order is set. It
            /// appends one ZPL label to lblFile, one page to threadedLabelsPreview and one
            /// NiceLabels entry, and returns 0. Up to three fitting rows (start, end, second) are
            /// stacked under the pipe details.
            /// </summary>
            public int generateZebraCode
            {
                get
                {
                    // Fixed at 1, so the loop body runs once per label.
                    int additional_labels = 1;

                    // Created before the loop. This is one entry per label because the loop runs
                    // only once.
                    NiceLabels.threaded_nice_label nl = new NiceLabels.threaded_nice_label();
                    nl.init();
                    nl.addVar("printer_location", "11099P01");
                    nl.addVar("label_type", "threaded");

                    for (int i = 0; i < additional_labels; i++)
                    {
                        ThreadedPreviewLabel prev = new ThreadedPreviewLabel();
                        prev.sort_order = sort_order;
                        // Verbatim string; the &nbsp; entities separate SO, job name and line name
                        // in the HTML preview. line_name is not trimmed here, unlike the printed
                        // copy.
                        prev.sLine1 = $@"{fab_so.Trim()}&nbsp;{job_name.Trim()}&nbsp;&nbsp;({line_name})";

                        string all_nap_bar_codes = null;
                        string cmd = null;

                        // "^XA" opens the label. Unlike the welded labels, no ^CI28 is sent, so
                        // the printer's current character set is used.
                        cmd = $@"^XA^PRD^FS";
                        lblFile.Add(cmd);
                        cmd = $@"^XA^CFD^FS^FWN";
                        lblFile.Add(cmd);
                        cmd = $@"^A0N,40,55^FO25,35^FD{fab_so.Trim()}^FS";
                        lblFile.Add(cmd);
                        // The line name is drawn in parentheses at the top right (610,35).
                        // line_name must be non-null because of Trim.
                        cmd = $@"^A0N,40,44^FO610,35^FD({line_name.Trim()})^FS";
                        lblFile.Add(cmd);
                        cmd = $@"^A0N,20,26^FO235,45^FD{job_name.Trim()}^FS";
                        lblFile.Add(cmd);
                        // Diameter and the upper-cased pipe type on the second row at (50,78).
                        // pipe_type must be non-null.
                        cmd = $@"^A0N,40,55^FO50,78^FD{diameter_fractions_fixed} {pipe_type.ToUpper()}^FS";
                        lblFile.Add(cmd);
                        cmd = $@"^A0N,40,55^FO475,121^FD{end_prep}^FS";
                        lblFile.Add(cmd);
                        cmd = $@"^A0N,40,35^FO605,121^FD({color.Trim()})^FS";
                        lblFile.Add(cmd);

                        // The length is drawn once with a wide font (height 40, width 66) on the
                        // third row, to the left of end prep and colour.
                        cmd = $@"^A0N,40,66^FO50,121^FD{tot_length_hydra_str}^FS";
                        lblFile.Add(cmd);
                        prev.sLine2 = $"<b>{diameter_fractions_fixed}\"&nbsp;&nbsp;{pipe_type.ToUpper()}</b>";
                        prev.sLine3 = $"&nbsp;&nbsp;{tot_length_hydra_str}&nbsp;&nbsp;{end_prep}&nbsp;&nbsp;({color})";

                        {
                            // Rows start at y=200 and move down 50 dots only after a fitting is
                            // printed, so absent fittings leave no gap. Example: with no start
                            // fitting, the end fitting goes to 200 and the second fitting to 250.
                            int y = 200;
                            if (fitting_start != null && !fitting_start.Contains("No Fitting") && fitting_start.Trim().Length > 0)
                            {
                                // A fitting prints only when it is non-null, not blank and free of
                                // "No Fitting" (case-sensitive). A value set to "NO FITTING" by
                                // the builders passes this test and prints as text.
                                cmd = $@"^A0N,40,33^FO50,{y}^FD&ST{fit_sizes_str_start} {fitting_start}^FS";
                                prev.sLine5 = $"&nbsp;ST & {fit_sizes_str_start.Trim()} {fitting_start.Trim()}";
                                lblFile.Add(cmd);
                                y = y + 50;
                            }
                            if (fitting != null && !fitting.Contains("No Fitting") && fitting.Trim().Length > 0)
                            {
                                // The end fitting (E1) comes after the start fitting and takes its
                                // y from how many rows were printed above it.
                                cmd = $@"^A0N,40,33^FO50,{y}^FD&E1{fit_sizes_str} {fitting}^FS";
                                prev.sLine6 = $"&nbsp;E1 & {fit_sizes_str.Trim()} {fitting.Trim()}";
                                lblFile.Add(cmd);
                                y = y + 50;
                            }
                            if (fitting_second != null && !fitting_second.Contains("No Fitting")  && fitting_second.Trim().Length > 0)
                            {
                                // The last possible row, so y is not advanced after it.
                                cmd = $@"^A0N,40,33^FO50,{y}^FD&E2{fit_sizes_str_second} {fitting_second}^FS";
                                prev.sLine7 = $"&nbsp;E2 & {fit_sizes_str_second.Trim()} {fitting_second.Trim()}";
                                lblFile.Add(cmd);
                            }
                        }
                        


                        all_nap_bar_codes = (all_nap_bar_codes ?? "").Trim().PadRight(40, '0');


                        // The footer line also ends the label with "^XZ"; writeThreadedLabels
                        // counts labels by that marker.
                        cmd = $@"^A0N,20,20^FO50,385^FDZenvizo Fabrication Management^XZ";
                        lblFile.Add(cmd);

                        prev.sLine10 = $"Zenvizo Fabrication Management";
                        threadedLabelsPreview.Add(prev);

                        // NiceLabels gets the whole-label data, including both end fittings. The
                        // start fitting is not sent. The whitespace-free section id is used here,
                        // while the printed label shows none.
                        nl.addVar("fab_so", fab_so.Trim());
                        nl.addVar("job_name", job_name.Trim());
                        nl.addVar("section_id", section_id_stripped.Trim());
                        nl.addVar("pipe_type", pipe_type.ToUpper().Trim());
                        nl.addVar("pipe_diameter", diameter_fractions_fixed.Trim());
                        nl.addVar("end_prep", end_prep.Trim());
                        nl.addVar("pipe_color", color);
                        nl.addVar("pipe_length", tot_length_hydra_str);
                        nl.addVar("fitting_sizes", fit_sizes_str);
                        nl.addVar("fitting_name", fitting);
                        nl.addVar("fitting_sizes_2", fit_sizes_str_second.Trim());
                        // fitting_second may be null when the builders skipped it, so it falls
                        // back to "".
                        nl.addVar("fitting_name_2", fitting_second?.Trim() ?? "");
                        nl.addVar("qr_code", "https://webtools.example/qr/?qr=" + qrCode.ToString());
                        NiceLabels.NiceLabelJob.threaded_labels.Add(nl);
                    }
                    return 0;
                }
            }
        }


        /// <summary>
        /// One outlet on a welded pipe. It converts its run and centre positions to feet and inch
        /// text, and generates its own ZPL row fields and preview text from outletLine.
        /// </summary>
        public class WeldedFabPipeOutlet
        {
            public Guid weld_piece_gid { get; set; } = Guid.Empty;
            public double run_dim_dbl { get; set; } = 0;
            public double center_dim_dbl { get; set; } = 0;
            /// <summary>
            /// Converts run_dim_dbl, in inches, to feet-inches text and rounds the leftover
            /// fraction to 0, 1/4, 1/2, 3/4 or the next whole inch. Examples: 30 gives "2' - 6\"",
            /// 30.3 gives "2' - 6 1/2\"" (remainder about 0.3), and 35.9 gives "3' - 0\"" (11.9
            /// inches rounds up to 12 and carries into the feet). Every read also sets
            /// barcode_pos_ft/in.
            /// </summary>
            public string run_dim_str
            {
                get
                {
                    barcode_pos_ft = "00";
                    barcode_pos_in = "00";

                    // Zero or negative input returns "0' - 0\"", and the barcode fields stay at
                    // "00".
                    if (run_dim_dbl > 0)
                    {
                        double a = run_dim_dbl / 12d;
                        double ft = Math.Floor(a);
                        // Whole feet. Example: 24 gives a = 2 and returns "2' - 0\"".
                        if (a == ft)
                        {
                            barcode_pos_ft = ft.ToString();
                            barcode_pos_in = "00";
                            return $@"{ft.ToString()}' - 0""";
                        }
                        else
                        {
                            double ft_rem = (a - ft) * 12.0;
                            double in_ = Math.Floor(ft_rem);
                            // Whole inches, so no fraction. barcode_pos_in gets ft_rem's own text,
                            // such as "6", not a two-digit form.
                            if (in_ == ft_rem)
                            {
                                barcode_pos_ft = ft.ToString();
                                barcode_pos_in = ft_rem.ToString();
                                return $@"{ft.ToString()}' - {ft_rem.ToString()}""";
                            }
                            else
                            {
                                double remainder = ft_rem - in_;
                                // The bands are tested in order: up to 0.1 rounds down, above that
                                // up to 0.26 gives 1/4, then up to 0.51 gives 1/2, up to 0.76
                                // gives 3/4, and above 0.76 rounds up. Because 0.1 is tested
                                // first, a remainder of 0.05 prints as a whole inch.
                                if (remainder > 0.0 && remainder <= 0.1)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()}""";
                                }
                                if (remainder > 0.0 && remainder <= .26)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()} 1/4""";
                                }
                                if (remainder > 0.26 && remainder <= .51)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()} 1/2""";
                                }
                                if (remainder > 0.51 && remainder <= .76)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()} 3/4""";
                                }
                                // Rounding up can reach 12 inches. In that case the feet go up by
                                // one and the inches reset to 0. Example: 11.9 becomes 12, which
                                // becomes the next foot plus 0 inches.
                                if (remainder > 0.76)
                                {
                                    ft_rem = Math.Floor(ft_rem) + 1;
                                    if (ft_rem == 12)
                                    {
                                        ft = ft + 1;
                                        ft_rem = 0;
                                    }
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()}""";
                                }
                                // Fallback text when no band matches the remainder.
                                return "???";
                            }
                        }
                    }
                    else
                    {
                        // Returns the zero text for any run dimension of 0 or less.
                        return "0' - 0\"";
                    }
                }
            }
            /// <summary>
            /// Same rounding rules as run_dim_str, applied to center_dim_dbl. Example: 18.8 inches
            /// gives a remainder of 0.8, which rounds up to "1' - 7\"". It writes the same
            /// barcode_pos_ft/in fields, so the last of the two getters to run decides their
            /// values.
            /// </summary>
            public string center_dim_str
            {
                get
                {
                    barcode_pos_ft = "00";
                    barcode_pos_in = "00";

                    if (center_dim_dbl > 0)
                    {
                        double a = center_dim_dbl / 12d;
                        double ft = Math.Floor(a);
                        if (a == ft)
                        {
                            barcode_pos_ft = ft.ToString();
                            barcode_pos_in = "00";
                            return $@"{ft.ToString()}' - 0""";
                        }
                        else
                        {
                            double ft_rem = (a - ft) * 12.0;
                            double in_ = Math.Floor(ft_rem);
                            if (in_ == ft_rem)
                            {
                                barcode_pos_ft = ft.ToString();
                                barcode_pos_in = ft_rem.ToString();
                                return $@"{ft.ToString()}' - {ft_rem.ToString()}""";
                            }
                            else
                            {
                                double remainder = ft_rem - in_;
                                if (remainder > 0.0 && remainder <= 0.1)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()}""";
                                }
                                if (remainder > 0.0 && remainder <= .26)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()} 1/4""";
                                }
                                if (remainder > 0.26 && remainder <= .51)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()} 1/2""";
                                }
                                if (remainder > 0.51 && remainder <= .76)
                                {
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()} 3/4""";
                                }
                                if (remainder > 0.76)
                                {
                                    ft_rem = Math.Floor(ft_rem) + 1;
                                    if (ft_rem == 12)
                                    {
                                        ft = ft + 1;
                                        ft_rem = 0;
                                    }
                                    barcode_pos_ft = ft.ToString();
                                    barcode_pos_in = (Math.Floor(ft_rem)).ToString();
                                    return $@"{ft.ToString()}' - {Math.Floor(ft_rem).ToString()}""";
                                }
                                return "???";
                            }
                        }
                    }
                    else
                    {
                        return $@"0' - 0""";
                    }
                }
            }
            /// <summary>
            /// Feet and whole-inch text from the last read of run_dim_str or center_dim_str. They
            /// are reset to "00" at the start of each read.
            /// </summary>
            private string barcode_pos_ft;
            private string barcode_pos_in;
            /// <summary>
            /// The zero defaults stay in place for outlets whose fitting contains "no fitting", so
            /// such outlets still add fixed-length filler when their codes are joined.
            /// </summary>
            public string nap_bar_code { get; set; } = "00000000";
            public string robot_bar_code { get; set; } = "000000000";
            public string fitting { get; set; }
            public string fit_pos { get; set; }
            /// <summary>
            /// Converts position codes "1" to "4" to UP, RT, DN and LT. "5" to "8" come back as the
            /// same digit, and any other value, including null, is returned unchanged.
            /// </summary>
            public string fit_pos_str
            {
                get
                {
                    if (fit_pos == "1")
                    {
                        return "UP";
                    }
                    else if (fit_pos == "2")
                    {
                        return "RT";
                    }
                    else if (fit_pos == "3")
                    {
                        return "DN";
                    }
                    else if (fit_pos == "4")
                    {
                        return "LT";
                    }
                    else if (fit_pos == "5")
                    {
                        return $@"5";
                    }
                    else if (fit_pos == "6")
                    {
                        return $@"6";
                    }
                    else if (fit_pos == "7")
                    {
                        return $@"7";
                    }
                    else if (fit_pos == "8")
                    {
                        return $@"8";
                    }
                    return (string)fit_pos;
                }
            }
            public string fit_sizes { get; set; }
            /// <summary>
            /// Needs a non-null fit_sizes. Only the ½ and ¼ glyphs are rewritten.
            /// </summary>
            public string fit_sizes_str => fit_sizes.Replace("½", "1/2").Replace("¼", "1/4");
            public int outletLine { get; set; } = 0;
            /// <summary>
            /// One preview line of run dimension, sizes, fitting and position, separated by tabs.
            /// It returns "" only when fitting is exactly "No Fitting". generateZebraCode already
            /// skips any fitting that contains that text.
            /// </summary>
            public string genPreview
            {
                get
                {
                    if (fitting != "No Fitting")
                    {
                        string s = run_dim_str + "	" + fit_sizes_str + "	" + fitting + "	" + fit_pos_str;
                        return $@"{s}";
                    }
                    return "";
                }
            }
            /// <summary>
            /// Run dimension column at x=50. outletLine 1 to 5 maps to y = 170, 202, 234, 266 and
            /// 301. Any other outletLine returns "", which the caller still adds to lblFile as an
            /// empty line.
            /// </summary>
            public string genZpl_OutletLine1
            {
                get
                {
                    string resp = $@"";
                    if (outletLine == 1)
                        resp += $"^A0N,30,33^FO50,170^FD{run_dim_str}^FS";
                    if (outletLine == 2)
                        resp += $"^A0N,30,33^FO50,202^FD{run_dim_str}^FS";
                    if (outletLine == 3)
                        resp += $"^A0N,30,33^FO50,234^FD{run_dim_str}^FS";
                    if (outletLine == 4)
                        resp += $"^A0N,30,33^FO50,266^FD{run_dim_str}^FS";
                    if (outletLine == 5)
                        resp += $"^A0N,30,33^FO50,301^FD{run_dim_str}^FS";
                    return resp;
                }
            }
            /// <summary>
            /// Fitting sizes column at x=245, on the same rows as genZpl_OutletLine1.
            /// </summary>
            public string genZpl_OutletLine2
            {
                get
                {
                    string resp = $@"";
                    if (outletLine == 1)
                        resp += $"^A0N,30,33^FO245,170^FD{fit_sizes_str}^FS";
                    if (outletLine == 2)
                        resp += $"^A0N,30,33^FO245,202^FD{fit_sizes_str}^FS";
                    if (outletLine == 3)
                        resp += $"^A0N,30,33^FO245,234^FD{fit_sizes_str}^FS";
                    if (outletLine == 4)
                        resp += $"^A0N,30,33^FO245,266^FD{fit_sizes_str}^FS";
                    if (outletLine == 5)
                        resp += $"^A0N,30,33^FO245,301^FD{fit_sizes_str}^FS";
                    return resp;
                }
            }
            /// <summary>
            /// Fitting name column at x=445. The name is printed as stored, so "^" or "~"
            /// characters would be read as ZPL.
            /// </summary>
            public string genZpl_OutletLine3
            {
                get
                {
                    string resp = $@"";
                    if (outletLine == 1)
                        resp += $"^A0N,30,33^FO445,170^FD{fitting}^FS";
                    if (outletLine == 2)
                        resp += $"^A0N,30,33^FO445,202^FD{fitting}^FS";
                    if (outletLine == 3)
                        resp += $"^A0N,30,33^FO445,234^FD{fitting}^FS";
                    if (outletLine == 4)
                        resp += $"^A0N,30,33^FO445,266^FD{fitting}^FS";
                    if (outletLine == 5)
                        resp += $"^A0N,30,33^FO445,301^FD{fitting}^FS";
                    return resp;
                }
            }
            /// <summary>
            /// Position column at x=725, showing the UP/RT/DN/LT form from fit_pos_str.
            /// </summary>
            public string genZpl_OutletLine4
            {
                get
                {
                    string resp = $@"";
                    if (outletLine == 1)
                        resp += $"^A0N,30,33^FO725,170^FD{fit_pos_str}^FS";
                    if (outletLine == 2)
                        resp += $"^A0N,30,33^FO725,202^FD{fit_pos_str}^FS";
                    if (outletLine == 3)
                        resp += $"^A0N,30,33^FO725,234^FD{fit_pos_str}^FS";
                    if (outletLine == 4)
                        resp += $"^A0N,30,33^FO725,266^FD{fit_pos_str}^FS";
                    if (outletLine == 5)
                        resp += $"^A0N,30,33^FO725,301^FD{fit_pos_str}^FS";
                    return resp;
                }
            }
        }

        /// <summary>
        /// Instance fields, so the paths are fixed from projOptimizer.output_folder and
        /// project_name when the object is constructed. Later changes to those values do not move
        /// the files. Example: folder "out/" and project "P1" give "out/P1_wld_lbl_preview.html".
        /// </summary>
        private readonly string file_welded_preview = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_wld_lbl_preview.html");
        private readonly string file_threaded_preview = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_thd_lbl_preview.html");
        private readonly string file_welded_labels = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_wld_labels.lbl");
        private readonly string file_threaded_labels = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_thd_labels.lbl");

        private readonly string file_welded_pipe = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_wld_pipe.html");
        private readonly string file_threaded_pipe = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_thd_pipe.html");
        /// <summary>
        /// Same file set named by vfm_project_gid instead of the project name. Every read and write
        /// chooses this set when projOptimizer.is_vfab is set.
        /// </summary>
        private readonly string file_welded_preview_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_wld_lbl_preview.html");
        private readonly string file_threaded_preview_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_thd_lbl_preview.html");
        private readonly string file_welded_labels_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_wld_labels.lbl");
        private readonly string file_threaded_labels_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_thd_labels.lbl");
        private readonly string file_welded_pipe_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_wld_pipe.html");
        private readonly string file_threaded_pipe_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_thd_pipe.html");

        /// <summary>
        /// NiceLabels XML paths, deleted along with the other outputs. Writing them is handled by
        /// NiceLabels.writeNiceLabelFiles_welded/_threaded.
        /// </summary>
        private readonly string file_welded_nice = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_NICE_W.XML");
        private readonly string file_threaded_nice = string.Concat(projOptimizer.output_folder, projOptimizer.project_name, "_NICE_T.XML");
        private readonly string file_welded_nice_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_NICE_W.XML");
        private readonly string file_threaded_nice_vfab = string.Concat(projOptimizer.output_folder, projOptimizer.vfm_project_gid.ToString(), "_NICE_T.XML");

        /// <summary>
        /// Deletes the four welded outputs of the active naming mode (preview, .lbl, pipe list,
        /// NiceLabels XML) and leaves the other mode's files alone. File.Delete exceptions
        /// propagate to the caller.
        /// </summary>
        private int clearWldLabelfile()
        {
            if (projOptimizer.is_vfab)
            {
                if (File.Exists(file_welded_preview_vfab))
                {
                    File.Delete(file_welded_preview_vfab);
                }
                if (File.Exists(file_welded_labels_vfab))
                {
                    File.Delete(file_welded_labels_vfab);
                }
                if (File.Exists(file_welded_pipe_vfab))
                {
                    File.Delete(file_welded_pipe_vfab);
                }
                if (File.Exists(file_welded_nice_vfab))
                {
                    File.Delete(file_welded_nice_vfab);
                }
            }
            else
            {
                if (File.Exists(file_welded_preview))
                {
                    File.Delete(file_welded_preview);
                }
                if (File.Exists(file_welded_labels))
                {
                    File.Delete(file_welded_labels);
                }
                if (File.Exists(file_welded_pipe))
                {
                    File.Delete(file_welded_pipe);
                }
                if (File.Exists(file_welded_nice))
                {
                    File.Delete(file_welded_nice);
                }
            }

            // Also empties the shared ZPL buffer, which holds threaded lines too. Each generate
            // method creates a new lblFile before calling this, so the clear there acts on an
            // empty list.
            if (lblFile != null)
            {
                lblFile.Clear();
            }
            return 0;
        }
        /// <summary>
        /// Threaded counterpart of clearWldLabelfile. It follows the same rules, including clearing
        /// lblFile.
        /// </summary>
        private int clearThdLabelfile()
        {
            if (projOptimizer.is_vfab)
            {
                if (File.Exists(file_threaded_preview_vfab))
                {
                    File.Delete(file_threaded_preview_vfab);
                }
                if (File.Exists(file_threaded_labels_vfab))
                {
                    File.Delete(file_threaded_labels_vfab);
                }
                if (File.Exists(file_threaded_pipe_vfab))
                {
                    File.Delete(file_threaded_pipe_vfab);
                }
                if (File.Exists(file_threaded_nice_vfab))
                {
                    File.Delete(file_threaded_nice_vfab);
                }
            }
            else
            {
                if (File.Exists(file_threaded_preview))
                {
                    File.Delete(file_threaded_preview);
                }
                if (File.Exists(file_threaded_labels))
                {
                    File.Delete(file_threaded_labels);
                }
                if (File.Exists(file_threaded_pipe))
                {
                    File.Delete(file_threaded_pipe);
                }
                if (File.Exists(file_threaded_nice))
                {
                    File.Delete(file_threaded_nice);
                }
            }

            if (lblFile != null)
            {
                lblFile.Clear();
            }
            return 0;
        }
        /// <summary>
        /// Writes lblFile to the .lbl file, one command per line, in UTF-8. When the weld range is
        /// to be applied here, it keeps only the lines of labels wFrom to wTo. Returns -1 on any
        /// I/O exception and 0 otherwise.
        /// </summary>
        private int writeWeldedLabels()
        {
            int counter = 1;
            
            int my_from = optimizer.projOptimizer.wFrom;
            int my_to = optimizer.projOptimizer.wTo;

            string sFilePath_Show = file_welded_labels;
            if(optimizer.projOptimizer.is_vfab)
            {
                sFilePath_Show = file_welded_labels_vfab;
            }

            if (File.Exists(sFilePath_Show))
            {
                File.Delete(sFilePath_Show);
            }
            try
            {
                // Opened in append mode, but the file was deleted just before, so each run starts
                // an empty file.
                using (StreamWriter objStreamWriter = new StreamWriter(sFilePath_Show, true, System.Text.Encoding.UTF8, 65536))
                {
                    foreach (string lbl in lblFile)
                    {
                        // Filters here only when range selection did not already happen during
                        // generation (doWeldRange != 1) and both bounds are non-zero. Here the
                        // counter counts printed pages, while generation counts pipes. Example:
                        // wFrom=3, wTo=5 writes pages 3, 4 and 5, even when two of them belong to
                        // the same multi-outlet pipe.
                        if (optimizer.projOptimizer.doWeldRange != 1 && my_from != 0 && my_to != 0)
                        {
                            if (counter >= my_from && counter <= my_to)
                            {
                                objStreamWriter.WriteLine(lbl);
                            }
                        }
                        else
                        {
                            objStreamWriter.WriteLine(lbl);
                        }

                        // The counter advances after the "^XZ" line has been written, so that
                        // closing line still belongs to the current label.
                        if (lbl.Contains("^XZ"))
                        {
                            counter++;
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Writes the welded HTML preview, one table block per page in sort_order. It uses the same
        /// range filter and page numbering as writeWeldedLabels, so the preview matches the .lbl
        /// file. There is no catch here, so I/O exceptions reach the caller.
        /// </summary>
        private int writeWeldedHTMLPreview()
        {

            int counter = 1;
            bool write_label = false;
            int my_from = optimizer.projOptimizer.wFrom;
            int my_to = optimizer.projOptimizer.wTo;

            string sFilePath_Show = file_welded_preview;
            if (optimizer.projOptimizer.is_vfab)
            {
                sFilePath_Show = file_welded_preview_vfab;
            }

            string SBODY = @"<!DOCTYPE html><head><meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
    <meta http-equiv=""X-UA-Compatible"" content=""ie=edge"">    
    <meta http-equiv=""cache-control"" content=""no-cache""> <!-- tells browser not to cache -->
    <meta http-equiv=""expires"" content=""0""> <!-- says that the cache expires 'now' -->
    <meta http-equiv=""pragma"" content=""no-cache""> <!-- says not to use cached stuff, if there is any --></head><body><table style='font-family:arial;margin-left:auto; margin-right:auto;'>";
            string EBODY = "</TABLE></body></ html> ";

            // Adds a caption row naming the optimisation mode to the header. Values outside the
            // four known types get the "Unknown" caption.
            switch (optimizer.projOptimizer.optimization_type)
            {
                case optimizer.projOptimizer.eOptimizationType.Standard:
                    SBODY += "<tr><td><i>Best Cut</td></tr>";
                    break;
                case optimizer.projOptimizer.eOptimizationType.ById:
                    SBODY += "<tr><td><i>By Id</td></tr>";
                    break;
                case optimizer.projOptimizer.eOptimizationType.ByColor:
                    SBODY += "<tr><td><i>By Color</td></tr>";
                    break;
                case optimizer.projOptimizer.eOptimizationType.ByColorById:
                    SBODY += "<tr><td><i>By Color By Id</td></tr>";
                    break;
                default:
                    SBODY += "<tr><td><i><b>Unknown?!?</td></tr>";
                    break;
            }

            if (File.Exists(sFilePath_Show))
            {
                File.Delete(sFilePath_Show);
            }
            // With no preview pages, nothing is written, and the file deleted above stays absent.
            if (weldedLabelsPreview.Count > 0)
            {
                if (File.Exists(sFilePath_Show))
                {
                    File.Delete(sFilePath_Show);
                }
                int counter2 = 1;
                // OrderBy is stable, and all pages of one pipe share its sort_order, so
                // continuation pages stay right after their first page.
                var prevPreviewLabelSort = weldedLabelsPreview.OrderBy(p => p.sort_order);
                using (StreamWriter objStreamWriter = new StreamWriter(sFilePath_Show, true, System.Text.Encoding.UTF8, 65536))
                {
                    foreach (WeldedPreviewLabel dr2 in prevPreviewLabelSort)
                    {
                        // Same condition as writeWeldedLabels. When doWeldRange == 1, the range
                        // was already applied during generation, so every page is written.
                        if (optimizer.projOptimizer.doWeldRange != 1 && my_from != 0 && my_to != 0)
                        {
                            if (counter >= my_from && counter <= my_to)
                            {
                                write_label = true;
                            }
                            else
                            {
                                write_label = false;
                            }
                        }
                        else
                        {
                            write_label = true;
                        }
                        // The header and footer are tied to the first and last list items, not to
                        // write_label, so the page structure is complete even when the range
                        // filters out the first or last page.
                        if (counter2 == 1)
                        {
                            objStreamWriter.WriteLine($"{SBODY}");
                        }
                        if (write_label)
                        {
                            // Shows the range text whenever both bounds are set, even when
                            // generation already filtered. Then the counter restarts at 1 for the
                            // first generated page. Example: range 3-5 applied during generation
                            // gives "1 OF [Range(3-5)]".
                            if (my_from != 0 && my_to != 0)
                            {
                                objStreamWriter.WriteLine($"<tr height='30'><td style='border-top:solid 1px silver;border-bottom:solid 1px silver;' align='center' >WELD LINE LABEL {counter.ToString()} OF [Range({my_from.ToString()}-{my_to.ToString()})]</td></tr>");
                            }
                            else
                            {
                                objStreamWriter.WriteLine($"<tr height='30'><td style='border-top:solid 1px silver;border-bottom:solid 1px silver;' align='center' >WELD LINE LABEL {counter2.ToString()} OF {weldedLabelsPreview.Count.ToString()}</td></tr>");
                            }
                            objStreamWriter.WriteLine($"<tr height='30'><td>{dr2.sLine1}</td></tr>");
                            objStreamWriter.WriteLine($"<tr height='30'><td>{dr2.sLine2}</td></tr>");
                            objStreamWriter.WriteLine($"<tr height='30'><td>{dr2.sLine3}</td></tr>");
                            objStreamWriter.WriteLine($"<tr height='30'><td>{dr2.sLine4}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;{dr2.sLine5}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;{dr2.sLine6}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;{dr2.sLine7}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;{dr2.sLine8}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;{dr2.sLine8a}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td style='font-size:10px;border-top:solid 1px silver;border-bottom:solid 1px silver;'>{dr2.sLine9}</td></tr>");
                            objStreamWriter.WriteLine($"<tr><td>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</td></tr>");
                        }

                        // Closes the table after the last page; the writer flushes when the using
                        // block ends.
                        if (counter2 == weldedLabelsPreview.Count)
                        {
                            objStreamWriter.WriteLine($"{EBODY}");
                        }

                        counter2++;
                        counter++;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Writes an HTML table of all welded pipes ordered by sort_order, whether or not they were
        /// printed. The page reloads itself in the browser. Returns -1 on any exception.
        /// </summary>
        private int outputWeldedPipes()
        {
            string sFilePath_Show = file_welded_pipe;
            if (optimizer.projOptimizer.is_vfab)
            {
                sFilePath_Show = file_welded_pipe_vfab;
            }

            int counter2 = 1;
            if (File.Exists(sFilePath_Show))
            {
                File.Delete(sFilePath_Show);
            }
            string SBODY = @"<!DOCTYPE html><head><meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
    <meta http-equiv=""X-UA-Compatible"" content=""ie=edge"">    
    <meta http-equiv=""cache-control"" content=""no-cache""> <!-- tells browser not to cache -->
    <meta http-equiv=""expires"" content=""0""> <!-- says that the cache expires 'now' -->
    <meta http-equiv=""pragma"" content=""no-cache""> <!-- says not to use cached stuff, if there is any --></head><body><table style='font-family:arial;border-color:silver;' width='90%' border='1' cellpadding='0' cellspacing='0'>";
            // 300000 ms is 5 minutes between automatic reloads.
            string EBODY = @"</TABLE><script>
    window.setTimeout( function() {
  window.location.reload();
}, 300000);
</script></body></ html> ";

            try
            {
                if (weldedLabels.Count > 0)
                {
                    // When the range was applied during generation, pipes outside it keep
                    // sort_order 0 and appear first, ahead of the printed ones.
                    var prevPipeLabelSort = weldedLabels.OrderBy(p => p.sort_order);
                    using (StreamWriter objStreamWriter = new StreamWriter(sFilePath_Show, true, System.Text.Encoding.UTF8, 65536))
                    {
                        objStreamWriter.WriteLine($"{SBODY}");
                        switch (optimizer.projOptimizer.optimization_type)
                        {
                            case optimizer.projOptimizer.eOptimizationType.Standard:
                                objStreamWriter.WriteLine("<tr height = '30'><td colspan='11'>Standard Optimization (Best Cut)</td></tr>");
                                break;
                            case optimizer.projOptimizer.eOptimizationType.ById:
                                objStreamWriter.WriteLine("<tr height = '30'><td colspan='11'>Optimization By Id</td></tr>");
                                break;
                            case optimizer.projOptimizer.eOptimizationType.ByColor:
                                objStreamWriter.WriteLine($"<tr height = '30'><td colspan='11'>Optimization By Color</td></tr>");
                                break;
                            case optimizer.projOptimizer.eOptimizationType.ByColorById:
                                objStreamWriter.WriteLine($"<tr height = '30'><td colspan='11'>Optimization By Color By Id</td></tr>");
                                break;

                            default:
                                objStreamWriter.WriteLine();
                                break;
                        }
                        objStreamWriter.WriteLine("<tr height='30'>");
                        objStreamWriter.WriteLine($"<th>Type</th>");
                        objStreamWriter.WriteLine($"<th>MS</th>");
                        objStreamWriter.WriteLine($"<th>S</th>");
                        objStreamWriter.WriteLine($"<th>#</th>");
                        objStreamWriter.WriteLine($"<th>ID</th>");
                        objStreamWriter.WriteLine($"<th>Line</th>");
                        objStreamWriter.WriteLine($"<th>Size</th>");
                        objStreamWriter.WriteLine($"<th>Type</th>");
                        objStreamWriter.WriteLine($"<th>Length</th>");
                        objStreamWriter.WriteLine($"<th>EP</th>");
                        objStreamWriter.WriteLine($"<th>Color</th>");
                        objStreamWriter.WriteLine($"<th>Weld Lines GID</th>");

                        objStreamWriter.WriteLine("</tr>");
                        foreach (WeldedLabel dr2 in prevPipeLabelSort)
                        {
                            // Pipes whose outletCount is 0 are marked "NW" and shown in navy; all
                            // others are marked "W".
                            if (dr2.outletCount == 0)
                            {
                                objStreamWriter.WriteLine($"<tr height='30' style='font-weight:normal;color:navy;'>");
                                objStreamWriter.WriteLine($"<td align='center'>NW</td>");
                            }
                            else
                            {
                                objStreamWriter.WriteLine($"<tr height='30'>");
                                objStreamWriter.WriteLine($"<td align='center'>W</td>");
                            }
                            objStreamWriter.WriteLine($"<td>{dr2.master_sort}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.sort_order}</td>");
                            objStreamWriter.WriteLine($"<td>{counter2.ToString()}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.section_id}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.line_name}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.diameter}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.pipe_type}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.tot_length_str}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.end_prep}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.color}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.weldPipeGid.ToString()}</td>");
                            objStreamWriter.WriteLine("</tr>");
                            // The footer is written after the last row, so no footer is written
                            // when the list is empty, and in that case no file is created either.
                            if (counter2 == weldedLabels.Count)
                            {
                                objStreamWriter.WriteLine($"{EBODY}");
                            }
                            counter2++;
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Threaded counterpart of writeWeldedLabels. It applies tFrom/tTo unless doThreadRange ==
        /// 1. Each threaded pipe prints one label, so page and pipe positions are the same here.
        /// </summary>
        private int writeThreadedLabels()
        {
            int counter = 1;
            int my_from = optimizer.projOptimizer.tFrom;
            int my_to = optimizer.projOptimizer.tTo;

            string sFilePath_Show = file_threaded_labels;
            if(optimizer.projOptimizer.is_vfab)
            {
                sFilePath_Show = file_threaded_labels_vfab;
            }

            if (File.Exists(sFilePath_Show))
            {
                File.Delete(sFilePath_Show);
            }

            try
            {
                using (StreamWriter objStreamWriter = new StreamWriter(sFilePath_Show, true, System.Text.Encoding.UTF8, 65536))
                {
                    foreach (string lbl in lblFile)
                    {
                        if (optimizer.projOptimizer.doThreadRange != 1 && my_from != 0 && my_to != 0)
                        {
                            if (counter >= my_from && counter <= my_to)
                            {
                                objStreamWriter.WriteLine(lbl);
                            }
                        }
                        else
                        {
                            objStreamWriter.WriteLine(lbl);
                        }

                        // The threaded footer command contains "^XZ", so the counter moves once
                        // per label after its last line.
                        if (lbl.Contains("^XZ"))
                        {
                            counter++;
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Writes the threaded HTML preview with the same header, footer and range rules as the
        /// welded preview. Fitting rows are written only when they are non-empty, so each block has
        /// only as many rows as the label has fittings.
        /// </summary>
        private int writeThreadedHTMLPreview()
        {

            int counter = 1;
            bool write_label = false;
            string sFilePath_Show = file_threaded_preview;
            if (optimizer.projOptimizer.is_vfab)
            {
                sFilePath_Show = file_threaded_preview_vfab;
            }


            string SBODY = @"<!DOCTYPE html><head><meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
    <meta http-equiv=""X-UA-Compatible"" content=""ie=edge"">    
    <meta http-equiv=""cache-control"" content=""no-cache""> <!-- tells browser not to cache -->
    <meta http-equiv=""expires"" content=""0""> <!-- says that the cache expires 'now' -->
    <meta http-equiv=""pragma"" content=""no-cache""> <!-- says not to use cached stuff, if there is any --></head><body><table style='font-family:arial;margin-left:auto; margin-right:auto;'>";
            string EBODY = "</TABLE></body></html> ";

            int my_from = optimizer.projOptimizer.tFrom;
            int my_to = optimizer.projOptimizer.tTo;
            switch (optimizer.projOptimizer.optimization_type)
            {
                case optimizer.projOptimizer.eOptimizationType.Standard:
                    SBODY = SBODY + "<tr><td><i>Best Cut</td></tr>";
                    break;
                case optimizer.projOptimizer.eOptimizationType.ById:
                    SBODY = SBODY + "<tr><td><i>By Id</td></tr>";
                    break;
                case optimizer.projOptimizer.eOptimizationType.ByColor:
                    SBODY = SBODY + "<tr><td><i>By Color</td></tr>";
                    break;
                case optimizer.projOptimizer.eOptimizationType.ByColorById:
                    SBODY = SBODY + "<tr><td><i>By Color By Id</td></tr>";
                    break;
                default:
                    SBODY = SBODY + "<tr><td><i><b>Unknown?!?</td></tr>";
                    break;
            }

            if (File.Exists(sFilePath_Show))
            {
                File.Delete(sFilePath_Show);
            }

            // An empty preview list leaves no file behind, because it was deleted above.
            if (threadedLabelsPreview.Count > 0)
            {
                if (File.Exists(sFilePath_Show))
                {
                    File.Delete(sFilePath_Show);
                }
                int counter2 = 1;
                var prevPreviewLabelSort = threadedLabelsPreview.OrderBy(p => p.sort_order);
                using (StreamWriter objStreamWriter = new StreamWriter(sFilePath_Show, true, System.Text.Encoding.UTF8, 65536))
                {
                    foreach (ThreadedPreviewLabel dr2 in prevPreviewLabelSort)
                    {
                        // This filters by position in sort_order, unless the labels were already
                        // selected by range when they were generated.
                        if (optimizer.projOptimizer.doThreadRange != 1 && my_from != 0 && my_to != 0)
                        {
                            if (counter >= my_from && counter <= my_to)
                            {
                                write_label = true;
                            }
                            else
                            {
                                write_label = false;
                            }
                        }
                        else
                        {
                            write_label = true;
                        }
                        if (counter2 == 1)
                        {
                            objStreamWriter.WriteLine($"{SBODY}");
                        }
                        if (write_label)
                        {
                            if (my_from != 0 && my_to != 0)
                            {
                                objStreamWriter.WriteLine($"<tr height='30'><td style='border-top:solid 1px silver;border-bottom:solid 1px silver;' align='center' >THREAD LINE LABEL {counter.ToString()} OF [Range({my_from.ToString()}-{my_to.ToString()})]</td></tr>");
                            }
                            else
                            {
                                objStreamWriter.WriteLine(
                                    $"<tr height='30'><td style='border-top:solid 1px silver;border-bottom:solid 1px silver;' align='center' >THREAD LINE LABEL {counter2.ToString()} OF {threadedLabelsPreview.Count.ToString()}</td></tr>");
                            }
                            objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine1}</td></tr>");
                            objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine2}</td></tr>");
                            objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine3}</td></tr>");
                            objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine4}</td></tr>");
                            // The fitting rows can be null or empty when the label had no such
                            // fitting, and those rows are skipped instead of being written blank.
                            if (dr2.sLine5 != null && dr2.sLine5 != "")
                            {
                                objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine5}</td></tr>");
                            }
                            if (dr2.sLine6 != null && dr2.sLine6 != "")
                            {
                                objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine6}</td></tr>");
                            }
                            if (dr2.sLine7 != null && dr2.sLine7 != "")
                            {
                                objStreamWriter.WriteLine($"<tr height='30'><td NOWRAP>{dr2.sLine7}</td></tr>");
                            }
                            // Only the footer row (sLine10) follows the fitting rows; sLine8 and
                            // sLine9 are not written for threaded previews.
                            objStreamWriter.WriteLine($"<tr><td style='font-size:10px;'>{dr2.sLine10}</td></tr>");
                        }
                        if (counter2 == threadedLabelsPreview.Count)
                        {
                            objStreamWriter.WriteLine($"{EBODY}");
                        }
                        counter2++;
                        counter++;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Writes an HTML table of every threaded pipe and nipple, including fitting columns.
        /// Unlike the welded list, it orders rows by master_sort. Returns -1 on any exception.
        /// </summary>
        private int outputThreadedPipes()
        {

            string sFilePath_Show = file_threaded_pipe;
            if (optimizer.projOptimizer.is_vfab)
            {
                sFilePath_Show = file_threaded_pipe_vfab;
            }

            int counter2 = 1;

            if (File.Exists(sFilePath_Show))
            {
                File.Delete(sFilePath_Show);
            }
            string SBODY = @"<!DOCTYPE html><head><meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
    <meta http-equiv=""X-UA-Compatible"" content=""ie=edge"">    
    <meta http-equiv=""cache-control"" content=""no-cache""> <!-- tells browser not to cache -->
    <meta http-equiv=""expires"" content=""0""> <!-- says that the cache expires 'now' -->
    <meta http-equiv=""pragma"" content=""no-cache""> <!-- says not to use cached stuff, if there is any --></head><body><table style='font-family:arial;border-color:silver;' width='90%' border='1' cellpadding='0' cellspacing='0'>";
            string EBODY = @"</TABLE><script>
    window.setTimeout( function() {
  window.location.reload();
}, 300000);
</script></body></ html> ";

            try
            {
                if (threadedLabels.Count > 0)
                {
                    // Ordered by master_sort, so the rows follow the optimisation order even when
                    // range selection left many labels at sort_order 0.
                    var prevPipeLabelSort = threadedLabels.OrderBy(p => p.master_sort);
                    using (StreamWriter objStreamWriter = new StreamWriter(sFilePath_Show, true, System.Text.Encoding.UTF8, 65536))
                    {
                        objStreamWriter.WriteLine($"{SBODY}");
                        switch(optimizer.projOptimizer.optimization_type)
                        {
                            case optimizer.projOptimizer.eOptimizationType.Standard:
                                objStreamWriter.WriteLine($"<tr height = '30'><td colspan='11'>Standard Optimization (Best Cut)</td></tr>");
                                break;
                            case optimizer.projOptimizer.eOptimizationType.ById:
                                objStreamWriter.WriteLine($"<tr height = '30'><td colspan='11'>Optimization By ID</td></tr>");
                                break;
                            case optimizer.projOptimizer.eOptimizationType.ByColor:
                                objStreamWriter.WriteLine($"<tr height = '30'><td colspan='11'>Optimization By Color</td></tr>");
                                break;
                            case optimizer.projOptimizer.eOptimizationType.ByColorById:
                                objStreamWriter.WriteLine($"<tr height = '30'><td colspan='11'>Optimization By Color By Id</td></tr>");
                                break;

                            default:
                                objStreamWriter.WriteLine();
                                break;
                        }
                        objStreamWriter.WriteLine("<tr height='30'>");
                        objStreamWriter.WriteLine($"<th>Type</th>");
                        objStreamWriter.WriteLine($"<th>MS</th>");
                        objStreamWriter.WriteLine($"<th>S</th>");
                        objStreamWriter.WriteLine($"<th>#</th>");
                        objStreamWriter.WriteLine($"<th>ID</th>");
                        objStreamWriter.WriteLine($"<th>Line</th>");
                        objStreamWriter.WriteLine($"<th>Size</th>");
                        objStreamWriter.WriteLine($"<th>Type</th>");
                        objStreamWriter.WriteLine($"<th>Length</th>");
                        objStreamWriter.WriteLine($"<th>EP</th>");
                        objStreamWriter.WriteLine($"<th>Color</th>");
                        objStreamWriter.WriteLine($"<th>Fitting</th>");
                        objStreamWriter.WriteLine($"<th>Fitting Sizes</th>");
                        objStreamWriter.WriteLine($"<th>Thread Lines GID</th>");
                        objStreamWriter.WriteLine($"</tr>");
                        foreach (ThreadedLabel dr2 in prevPipeLabelSort)
                        {
                            // A length of 12 or less combined with end prep "TT" is marked "N" and
                            // shown in navy; everything else is marked "P". Nipples built by
                            // addNippleLabels always have end prep "TT".
                            if (dr2.tot_length_dbl <= 12 && dr2.end_prep == "TT")
                            {
                                objStreamWriter.WriteLine($"<tr height='30' style='font-weight:normal;color:navy;'>");
                                objStreamWriter.WriteLine($"<td align='center'>N</td>");
                            }
                            else
                            {
                                objStreamWriter.WriteLine($"<tr height='30'>");
                                objStreamWriter.WriteLine($"<td align='center'>P</td>");
                            }
                            objStreamWriter.WriteLine($"<td>{dr2.master_sort}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.sort_order}</td>");
                            objStreamWriter.WriteLine($"<td>{counter2.ToString()}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.section_id}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.line_name}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.diameter}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.pipe_type}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.tot_length_str}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.end_prep}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.color}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.fitting}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.fit_sizes}</td>");
                            objStreamWriter.WriteLine($"<td>{dr2.threadPipeGid.ToString()}</td>");
                            objStreamWriter.WriteLine("</tr>");
                            if (counter2 == threadedLabels.Count)
                            {
                                objStreamWriter.WriteLine($"{EBODY}");
                            }
                            counter2++;
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Public entry point for welded labels. It returns the number of printed pages; a pipe
        /// with more than five outlets counts more than once.
        /// </summary>
        public int doWeldedLabels()
        {
            weldedLabelsPreview = generateWeldedLabels();
            return weldedLabelsPreview.Count;
        }
        /// <summary>
        /// Public entry point for threaded labels. It returns the number of labels generated after
        /// range selection.
        /// </summary>
        public int doThreadedLabels()
        {
            threadedLabelsPreview = generateThreadedLabels();
            return threadedLabelsPreview.Count;
        }

        /// <summary>
        /// Runs the whole threaded pipeline in this order: reset lists and delete old files, load
        /// nipples and pipes, reset the NiceLabels job, assign master_sort for the optimisation
        /// type, then set sort_order and generate ZPL for the labels in range. Files are written
        /// only when at least one threaded label exists.
        /// </summary>
        private List<ThreadedPreviewLabel> generateThreadedLabels()
        {
            threadedLabelsPreview = new List<ThreadedPreviewLabel>();
            threadedLabels = new List<ThreadedLabel>();
            lblFile = new List<string>();
            clearThdLabelfile();

            // Nipples are added first, but in most orderings their position comes from the
            // is_nipple_label sort key, not from the order they were added.
            if (optimizer.projOptimizer.doNipples == 1)
            {
                addNippleLabels();
            }
            // The return values of both loaders are ignored. After an exception, whatever was
            // added before it is still used.
            addThreadedLabels();

            // The job is reset and configured before any label is generated, because
            // generateZebraCode adds entries to NiceLabels.NiceLabelJob.threaded_labels.
            NiceLabels.NiceLabelJob.init();
            NiceLabels.NiceLabelJob.user = "vList";
            NiceLabels.clearNiceLabelFiles_threaded();
            NiceLabels.NiceLabelJob.doWeldLabels = false;
            NiceLabels.NiceLabelJob.doThreadLabels = true;
            NiceLabels.NiceLabelJob.weldFrom = optimizer.projOptimizer.wFrom;
            NiceLabels.NiceLabelJob.weldTo = optimizer.projOptimizer.wTo;
            NiceLabels.NiceLabelJob.threadFrom = optimizer.projOptimizer.tFrom;
            NiceLabels.NiceLabelJob.threadTo = optimizer.projOptimizer.tTo;

            // With an unknown optimisation type, no branch matches and master_sort stays 0 for
            // every label. The stable OrderBy below then keeps the order the labels were added in.
            if (threadedLabels.Count > 0)
            {
                int incrementor = 1;
                int masterIncrementor = 1;
                int i = 1;
                // When doSepNipples == 0, nipples mix with pipes by line name, diameter and
                // length. Otherwise is_nipple_label puts all pipes before all nipples.
                if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.ById)
                {
                    if (optimizer.projOptimizer.doSepNipples == 0)
                    {
                        foreach (ThreadedLabel tt in threadedLabels.OrderBy(p => p.line_name).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))
                        {
                            tt.master_sort = masterIncrementor;
                            masterIncrementor++;
                        }
                    }
                    else
                    {
                        foreach (ThreadedLabel tt in threadedLabels.OrderBy(p => p.is_nipple_label).ThenBy(p => p.line_name).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))
                        {
                            tt.master_sort = masterIncrementor;
                            masterIncrementor++;
                        }
                    }
                }
                else if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.Standard)
                {
                    // Nipple labels keep the default id 0, so among nipples the sort falls back to
                    // their load order, while pipes use their sequential ids. Nipples always come
                    // after pipes here.
                    foreach (ThreadedLabel tt in threadedLabels.OrderBy(p => p.is_nipple_label).ThenBy(p => p.id))
                    {



                        tt.master_sort = masterIncrementor;
                        masterIncrementor++;
                    }

                }
                else if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.ByColor)
                {
                    // By colour always separates nipples from pipes, whatever doSepNipples is set
                    // to.
                    foreach (ThreadedLabel tt in threadedLabels.OrderBy(p => p.is_nipple_label).ThenBy(p => p.color).ThenBy(p => p.id))
                    {


                        tt.master_sort = masterIncrementor;
                        masterIncrementor++;
                    }

                }
                else if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.ByColorById)
                {
                    // Same as ById with colour as the leading key. doSepNipples again decides
                    // whether the nipple flag goes in front.
                    if (optimizer.projOptimizer.doSepNipples == 0)
                    {
                        foreach (ThreadedLabel tt in threadedLabels.OrderBy(p => p.color).ThenBy(p => p.line_name).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))
                        {

                            tt.master_sort = masterIncrementor;
                            masterIncrementor++;
                        }
                    }
                    else
                    {
                        foreach (ThreadedLabel tt in threadedLabels.OrderBy(p => p.is_nipple_label).ThenBy(p => p.color).ThenBy(p => p.line_name).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))
                        {
                            tt.master_sort = masterIncrementor;
                            masterIncrementor++;
                        }
                    }
                }

                // The master_sort values are complete at this point, so this ordering runs the
                // numbering pass on the final order.
                var prevLabelSort = threadedLabels.OrderBy(p => p.master_sort);
                foreach (ThreadedLabel l in prevLabelSort)
                {
                    // When doThreadRange == 1 and both bounds are positive, only positions tFrom
                    // to tTo in master order are generated. Their sort_order restarts at 1.
                    // Example: tFrom=3, tTo=5 generates three labels with sort_order 1, 2 and 3,
                    // and every other label keeps sort_order 0.
                    if (optimizer.projOptimizer.doThreadRange == 1 && optimizer.projOptimizer.tFrom > 0 && optimizer.projOptimizer.tTo > 0)
                    {
                        if (i >= optimizer.projOptimizer.tFrom && i <= optimizer.projOptimizer.tTo)
                        {
                            l.sort_order = incrementor;
                            incrementor++;
                            // The discard reads the property only for its side effects: the ZPL,
                            // preview and NiceLabels entries.
                            _ = l.generateZebraCode;
                        }

                    }
                    else
                    {
                        l.sort_order = incrementor;
                        incrementor++;
                        _ = l.generateZebraCode;
                    }
                    i++;
                }
                // Writers run only after every label has been generated, because they read the
                // finished lblFile and preview list.
                writeThreadedLabels();
                writeThreadedHTMLPreview();

                NiceLabels.writeNiceLabelFiles_threaded();
                // The pipe list HTML is written only on machines where
                // configCommon.isFenmenixMachine is set.
                if (configNameSpace.configCommon.isFenmenixMachine)
                {
                    outputThreadedPipes();
                }
            }
            return threadedLabelsPreview;
        }
        /// <summary>
        /// Adds one threaded label per nipple from Threaded.nippleList. Fab SO and job name fall
        /// back to placeholder text when they are blank. Returns the count added, or -1 on any
        /// exception, with the labels added so far kept.
        /// </summary>
        private int addNippleLabels()
        {
            int nip_count = 0;
            try
            {
                // Nipples are added only when loadNipples reports a positive result and the list
                // is non-empty.
                int resp = Threaded.loadNipples(optimizer.projOptimizer.optimization_type);
                if (resp > 0 && Threaded.nippleList.Count > 0)
                {
                    foreach (Threaded.Nipple n in Threaded.nippleList)
                    {
                        // is_nipple_label = 1 and end_prep "TT" mark the label as a nipple. id is
                        // not set and stays 0.
                        ThreadedLabel newThread = new ThreadedLabel()
                        {
                            color = n.color_name,
                            diameter = n.diameter_str,
                            diameter_dbl = (double)n.diameter,
                            end_prep = "TT",
                            fab_so = string.IsNullOrWhiteSpace(optimizer.projOptimizer.project_number) ? "ENTER FAB SO" : optimizer.projOptimizer.project_number.Trim(),
                            job_name = string.IsNullOrWhiteSpace(optimizer.projOptimizer.project_name) ? "ENTER JOB NAME" : optimizer.projOptimizer.project_name.Trim(),
                            pipe_type = n.pipe_sched,
                            section_id = n.section_id,
                            piece_name = n.piece_name,
                            line_name = n.line_name,
                            full_section_id = n.section_id,
                            tot_length_dbl = n.length,
                            tot_length_str = n.length_str,
                            pieceNumber = n.piece_id,
                            qrCode = Guid.Empty,
                            pipe_qty = 1,
                            threadPipeGid = n.line_gid,
                            is_nipple_label = 1
                        };
                        // The end fitting is kept only when neither the fitting nor its sizes
                        // contain "No Fitting" and make_on is "B" or "Y". The sizes then get that
                        // flag as a prefix. Example: make_on "Y" with sizes "1x1/2" gives "(Y)
                        // 1x1/2".
                        if (!n.fitting.Contains("No Fitting") && !n.fit_sizes.Contains("No Fitting") && (n.make_on == "B" || n.make_on == "Y"))
                        {
                            newThread.fitting = n.fitting;
                            newThread.fit_sizes = $@"({n.make_on}) {n.fit_sizes}";
                        }
                        else
                        {
                            // A "No Fitting" entry becomes the upper-case text "NO FITTING". Other
                            // rejected fittings become blank, and the label skips blank fittings.
                            if (n.fitting.Contains("No Fitting"))
                            {
                                newThread.fitting = $@"NO FITTING";
                                newThread.fit_sizes = $@"";
                            }
                            else
                            {
                                newThread.fitting = $@"";
                                newThread.fit_sizes = $@"";
                            }
                        }
                        // The start fitting is copied only when it is non-blank, has no "No
                        // Fitting" and its own make_on_start is "B" or "Y". Otherwise it stays
                        // null. n.fitting_start must be non-null for Trim.
                        if (n.fitting_start.Trim().Length > 0)
                        {
                            if (!n.fitting_start.Contains("No Fitting"))
                            {
                                if (n.make_on_start == "B" || n.make_on_start == "Y")
                                {
                                    newThread.fitting_start = n.fitting_start;
                                    newThread.fit_sizes_start = $@"({n.make_on_start}) {n.fit_start_sizes}";
                                }
                            }
                        }
                        // The second fitting is gated on n.make_on, the same flag as the end
                        // fitting, and its sizes get that flag as a prefix.
                        if (n.fitting_second.Trim().Length > 0)
                        {
                            if (!n.fitting_second.Contains("No Fitting"))
                            {
                                if (n.make_on == "B" || n.make_on == "Y")
                                {
                                    newThread.fitting_second = n.fitting_second;
                                    newThread.fit_sizes_second = $@"({n.make_on}) {n.fit_second_sizes}";
                                }
                            }
                        }
                        threadedLabels.Add(newThread);
                        nip_count++;
                    }
                }
                return nip_count;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Adds one threaded label per piece in every optimized stock pipe, in list order. Each
        /// label gets an id from a 1-based counter shared across all stock pipes. Returns the count
        /// added, or -1 on any exception, with labels added so far kept.
        /// </summary>
        private int addThreadedLabels()
        {
            int pipe_count = 0;
            int incrementor = 1;
            
            try
            {
                foreach (Threaded.ThreadedFabOptimizedStockPipe sp in Threaded.threadedFabricationList)
                {
                    if (sp.fabPipePieces.Count > 0)
                    {
                        foreach (Threaded.TRawPipe fp in sp.fabPipePieces)
                        {
                            // pipe_type comes from the stock pipe's schedule, not from the piece.
                            // The id order is the source order that the Standard and ByColor sorts
                            // fall back on.
                            ThreadedLabel newThread = new ThreadedLabel()
                            {
                                color = fp.color_code,
                                diameter = fp.pipe_diameter_str,
                                diameter_dbl = (double)fp.pipe_diameter_dbl,
                                end_prep = fp.end_prep,
                                fab_so = string.IsNullOrWhiteSpace(optimizer.projOptimizer.project_number) ? "ENTER FAB SO" : optimizer.projOptimizer.project_number.Trim(),
                                job_name = string.IsNullOrWhiteSpace(optimizer.projOptimizer.project_name) ? "ENTER JOB NAME" : optimizer.projOptimizer.project_name.Trim(),
                                pipe_type = sp.stockPipe.pipe_schedule,
                                section_id = fp.section_id,
                                piece_name = fp.piece_name,
                                line_name = fp.line_name,
                                full_section_id = fp.section_id,
                                tot_length_dbl = (double)fp.pipe_length_dbl,
                                tot_length_str = fp.pipe_length_str.Trim(),
                                pieceNumber = 1,
                                qrCode = Guid.Empty,
                                pipe_qty = 1,
                                threadPipeGid = fp.thread_pieces_gid,
                                is_nipple_label = 0,
                                id = incrementor
                            };
                            // Same fitting rule as for nipples, using fp.fit_make_on. A "No
                            // Fitting" entry becomes "NO FITTING", and any other rejected fitting
                            // becomes blank.
                            if (!fp.fitting.Contains("No Fitting") && !fp.fit_sizes.Contains("No Fitting") && (fp.fit_make_on == "B" || fp.fit_make_on == "Y"))
                            {
                                newThread.fitting = fp.fitting;
                                newThread.fit_sizes = $@"({fp.fit_make_on}) {fp.fit_sizes}";
                            }
                            else if (fp.fitting.Contains("No Fitting"))
                            {
                                newThread.fitting = $@"NO FITTING";
                                newThread.fit_sizes = $@"";
                            }
                            else
                            {
                                newThread.fitting = $@"";
                                newThread.fit_sizes = $@"";
                            }

                            // The start fitting needs a non-blank value, no "No Fitting" and
                            // fit_start_make_on of "B" or "Y".
                            if (fp.fitting_start.Trim().Length > 0)
                            {
                                if (!fp.fitting_start.Contains("No Fitting"))
                                {
                                    if (fp.fit_start_make_on == "B" || fp.fit_start_make_on == "Y")
                                    {
                                        newThread.fitting_start = fp.fitting_start;
                                        newThread.fit_sizes_start = $@"({fp.fit_start_make_on}) {fp.fit_start_sizes}";
                                    }
                                }
                            }

                            // Unlike the nipple path, the second fitting here is gated on its own
                            // fit_second_make_on flag.
                            if (fp.fitting_second.Trim().Length > 0)
                            {
                                if (!fp.fitting_second.Contains("No Fitting"))
                                {
                                    if (fp.fit_second_make_on == "B" || fp.fit_second_make_on == "Y")
                                    {
                                        newThread.fitting_second = fp.fitting_second;
                                        newThread.fit_sizes_second = $@"({fp.fit_second_make_on}) {fp.fit_second_sizes}";
                                    }
                                }
                            }

                            threadedLabels.Add(newThread);
                            pipe_count++;
                            incrementor++;
                        }
                    }
                }
                return pipe_count;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds one WeldedLabel per piece in every optimized stock pipe. Each gets a robot pipe
        /// code and, for each outlet, nap and robot barcode segments from Barcode_Generator.
        /// Returns the count added, or -1 on any exception; generateWeldedLabels then discards all
        /// welded labels.
        /// </summary>
        private int addWeldedLabels()
        {

            int incrementor = 1;
            int pipe_count = 0;

            try
            {
                foreach (Welded.WeldedFabOptimizedStockPipe sp in Welded.weldedFabricationList)
                {
                    if (sp.fabPipePieces.Count > 0)
                    {
                        foreach (Welded.WRawPipe fp in sp.fabPipePieces)
                        {
                            // This instance only receives input_center; the codes come from the
                            // nested robot_pipe, robot_outlet and nap_outlet objects.
                            Barcode_Generator bg = new Barcode_Generator();

                            bg.input_center = fp.input_center;
                            // The pipe code is built from diameter, schedule, length, outlet count
                            // and piece GUID, and it is read only after all setters have run.
                            Barcode_Generator.robot_pipe rob = new Barcode_Generator.robot_pipe();
                            rob.set_pipe_diameter((double)fp.pipe_diameter_dbl);
                            rob.set_pipe_type(fp.pipe_schedule);
                            rob.set_pipe_length((double)fp.pipe_length_dbl);
                            rob.set_number_of_outlets(fp.outletCount);
                            rob.assign_pipe_qr_code(fp.opt_pipe_piece_gid);
                            string robot_pipe = rob.robot_pipe_code;


                            // qr_qr_code and qr_robot_pipe_code feed the QR URL in
                            // generateZebraCode. The id counter gives the source order used by the
                            // Standard and ByColor sorts.
                            WeldedLabel newWelded = new WeldedLabel()
                            {
                                id = incrementor,
                                color = fp.color_code,
                                diameter = fp.pipe_diameter_str,
                                diameter_dbl = (double)fp.pipe_diameter_dbl,
                                end_prep = fp.end_prep,
                                fab_so = string.IsNullOrWhiteSpace(optimizer.projOptimizer.project_number) ? "ENTER FAB SO" : optimizer.projOptimizer.project_number.Trim(),
                                job_name = string.IsNullOrWhiteSpace(optimizer.projOptimizer.project_name) ? "ENTER JOB NAME" : optimizer.projOptimizer.project_name.Trim(),
                                pipe_type = sp.stockPipe.pipe_schedule,
                                section_id = fp.section_id,
                                line_name = fp.line_name,
                                sectionDisp = fp.section_disp,
                                full_section_id = fp.section_id,
                                tot_length_dbl = (double)fp.pipe_length_dbl,
                                tot_length_str = fp.pipe_length_str.Trim(),
                                outletCount = fp.outletCount,
                                pieceNumber = 1,
                                qrCode = Guid.Empty,
                                pipe_qty = 1,
                                weldPipeGid = fp.weld_pieces_gid,
                                qr_robot_pipe_code = robot_pipe,
                                qr_qr_code = fp.opt_pipe_piece_gid
                            };
                            // Every outlet is added, including "no fitting" ones.
                            // generateZebraCode later skips those whose fitting contains "No
                            // Fitting".
                            if (fp.Outlets.Count > 0)
                            {
                                int ctr_outlets = 1;
                                foreach (Welded.PipeOutlet o in fp.Outlets)
                                {
                                    string nap_bar_code = "00000000";
                                    string robot_bar_code = "000000000";
                                    // This test is case-insensitive, while the later print check
                                    // is case-sensitive. A fitting skipped here keeps the all-zero
                                    // default codes.
                                    if (!o.fitting.ToLower().Contains("no fitting"))
                                    {
                                        Barcode_Generator.robot_outlet rob_outlet = new Barcode_Generator.robot_outlet();
                                        rob_outlet.set_location_feet((double)o.run_length);
                                        rob_outlet.set_outlet_diameter((double)o.d2_val);
                                        rob_outlet.set_outlet_type(o.fitting);
                                        rob_outlet.set_outlet_position(o.fitting_pos_str);
                                        robot_bar_code = rob_outlet.robot_outlet_code;

                                        Barcode_Generator.nap_outlet out_nap = new Barcode_Generator.nap_outlet();
                                        out_nap.set_location((double)o.run_length);
                                        out_nap.set_outlet_diameter_vlist(o.d2);
                                        out_nap.set_outlet_type_vlist(o.fitting);
                                        out_nap.set_outlet_position(o.fitting_pos_str);
                                        nap_bar_code = out_nap.nap_outlet_code;
                                    }

                                    // outletLine starts as the 1-based source index;
                                    // generateZebraCode replaces it with the row on its page
                                    // before reading any ZPL getter.
                                    WeldedFabPipeOutlet new_outlet = new WeldedFabPipeOutlet()
                                    {
                                        weld_piece_gid = fp.weld_pieces_gid,
                                        run_dim_dbl = (double)o.run_length,
                                        center_dim_dbl = (double)o.center_length,
                                        fitting = o.fitting,
                                        fit_pos = o.fitting_pos,
                                        fit_sizes = o.fitting_sizes_str,
                                        outletLine = ctr_outlets,
                                        nap_bar_code = nap_bar_code,
                                        robot_bar_code = robot_bar_code
                                    };
                                    newWelded.outlets.Add(new_outlet);

                                    ctr_outlets++;
                                }
                            }
                            // The label is stored even when it has no outlets; such pipes print
                            // the "*" marker.
                            weldedLabels.Add(newWelded);
                            pipe_count++;
                            incrementor++;

                        }
                    }
                }
                return pipe_count;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Runs the welded pipeline: reset lists and files, load pieces, reset the NiceLabels job,
        /// assign master_sort for the optimisation type, then set sort_order and generate ZPL for
        /// the pipes in range. Files are written only when at least one pipe exists. The returned
        /// preview list has one entry per printed page.
        /// </summary>
        private List<WeldedPreviewLabel> generateWeldedLabels()
        {
            weldedLabelsPreview = new List<WeldedPreviewLabel>();
            weldedLabels = new List<WeldedLabel>();
            lblFile = new List<string>();
            clearWldLabelfile();


            // A failed load clears every welded label, so no welded files or NiceLabels entries
            // are produced for this run.
            if (addWeldedLabels() < 0)
            {
                weldedLabels.Clear();
            }

            // The job must be reset before generateZebraCode adds entries to
            // NiceLabels.NiceLabelJob.welded_labels.
            NiceLabels.NiceLabelJob.init();
            NiceLabels.NiceLabelJob.user = "vList";
            NiceLabels.clearNiceLabelFiles_welded();
            NiceLabels.NiceLabelJob.doWeldLabels = true;
            NiceLabels.NiceLabelJob.doThreadLabels = false;
            NiceLabels.NiceLabelJob.weldFrom = optimizer.projOptimizer.wFrom;
            NiceLabels.NiceLabelJob.weldTo = optimizer.projOptimizer.wTo;
            NiceLabels.NiceLabelJob.threadFrom = optimizer.projOptimizer.tFrom;
            NiceLabels.NiceLabelJob.threadTo = optimizer.projOptimizer.tTo;


            if (weldedLabels.Count > 0)
            {
                int masterIncrementor = 1;
                // With an unknown optimisation type, every master_sort stays 0, and the stable
                // sort keeps source order.
                if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.ById)
                {
                    // section_id is compared as a string, so for example "A10" sorts before "A2".
                    if (optimizer.projOptimizer.doSepWelded == 0)
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderBy(p => p.section_id).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))

                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                    else
                    {
                        // When doSepWelded is set, the most outlets come first, followed by the
                        // usual keys. Example: pipes with 3, 0 and 7 outlets get master_sort 2, 3
                        // and 1.
                        foreach (WeldedLabel ww in weldedLabels.OrderByDescending(p => p.outletCount).ThenBy(p => p.section_id).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))

                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                }
                else if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.Standard)
                {
                    // Standard keeps source (id) order unless doSepWelded moves pipes with more
                    // outlets first.
                    if (optimizer.projOptimizer.doSepWelded == 0)
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderBy(p => p.id))
                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                    else
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderByDescending(p => p.outletCount).ThenBy(p => p.id))
                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                }
                else if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.ByColor)
                {
                    if (optimizer.projOptimizer.doSepWelded == 0)
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderBy(p => p.color).ThenBy(p => p.id))

                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                    else
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderByDescending(p => p.outletCount).ThenBy(p => p.color).ThenBy(p => p.id))
                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                }
                else if (optimizer.projOptimizer.optimization_type == optimizer.projOptimizer.eOptimizationType.ByColorById)
                {
                    if (optimizer.projOptimizer.doSepWelded == 0)
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderBy(p => p.color).ThenBy(p => p.section_id).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))
                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                    else
                    {
                        foreach (WeldedLabel ww in weldedLabels.OrderByDescending(p => p.outletCount).ThenBy(p => p.color).ThenBy(p => p.section_id).ThenBy(p => p.diameter_dbl).ThenBy(p => p.tot_length_dbl))
                        {
                            ww.master_sort = masterIncrementor;
                            masterIncrementor++;

                        }
                    }
                }

                // Range selection counts pipes, not pages. Example: wFrom=1, wTo=2 with a first
                // pipe of 12 outlets generates four pages.
                var prevLabelSort = weldedLabels.OrderBy(p => p.master_sort);
                int incrementor = 1;
                int i = 1;
                foreach (WeldedLabel l in prevLabelSort)
                {
                    // When doWeldRange is 1 and both bounds are positive, only pipes at positions
                    // wFrom to wTo are generated, with sort_order restarting at 1. The write
                    // methods then output everything they receive.
                    if (optimizer.projOptimizer.doWeldRange == 1 && optimizer.projOptimizer.wFrom > 0 && optimizer.projOptimizer.wTo > 0)
                    {
                        if (i >= optimizer.projOptimizer.wFrom && i <= optimizer.projOptimizer.wTo)
                        {
                            l.sort_order = incrementor;
                            incrementor++;
                            _ = l.generateZebraCode;
                        }

                    }
                    else
                    {
                        l.sort_order = incrementor;
                        incrementor++;
                        _ = l.generateZebraCode;
                    }
                    i++;
                }

                // The ZPL file and preview are written first, then the NiceLabels files. The pipe
                // list follows only when configCommon.isFenmenixMachine is set.
                writeWeldedLabels();
                writeWeldedHTMLPreview();

                NiceLabels.writeNiceLabelFiles_welded();

                if (configNameSpace.configCommon.isFenmenixMachine)
                {
                    outputWeldedPipes();
                }
            }
            return weldedLabelsPreview;
        }
        /// <summary>
        /// Deletes old output files for any label kind that is switched off (doWelded or doThreaded
        /// equal to 0), so stale files of that kind are not left beside a new run. Returns -1 if a
        /// delete throws.
        /// </summary>
        public int doInit()
        {
            try
            {
                if (optimizer.projOptimizer.doWelded == 0)
                {
                    clearWldLabelfile();
                }
                if (optimizer.projOptimizer.doThreaded == 0)
                {
                    clearThdLabelfile();
                }
                return 0;
            }
            catch
            {
                return -1;
            }
        }
    }
}
