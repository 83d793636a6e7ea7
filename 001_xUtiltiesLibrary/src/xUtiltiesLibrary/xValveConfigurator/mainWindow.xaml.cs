/*
 * Hosts a web-based valve configurator and turns its result into a filtered list of Revit family
 * types to insert. The constructor starts the web view through XWebViewHost with ProcessMessage as
 * its callback. Each message carries a summary of name/description pairs and a list of
 * accessories. ProcessMessage maps the chosen system and valve type to a family name (rfaName)
 * through config.plValves, loads that family's type list into the DataTable dt with show, and
 * writes a space-separated search code into txtCode. txtCode_MyTextChanged hides grid rows whose
 * type name lacks any search term, and picking a row loads that type through RevitPL. rfaName and
 * dt are shared by these steps and replaced on each message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitCmdNameSpace;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using utilsNameSpace;
using BelsaVia;
using ZenbeRel;
using xUtiltiesLibrary.Common;

namespace xUtiltiesLibrary.xValveConfigurator
{
    /// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses which text RefreshTranslations puts in lbl1; it becomes true when a configured
        /// valve maps to no family.
        /// </summary>
        private bool valveUnavailable = false;
        /// <summary>
        /// Type list of the current family, built by show; it is null when no family is loaded or
        /// show closed the window, which makes ProcessMessage stop before building the search code.
        /// </summary>
        private DataTable dt;

        /// <summary>
        /// Maps a family name plus a space plus the configurator's connection name to a search
        /// term, e.g. "BELTARIX Wet Valve Model J" with "Flange X Groove" gives "FxG". Entries
        /// mapped to an empty string add only a space, so no connection term narrows the list.
        /// </summary>
        private static readonly Dictionary<string, string> valveConnection = new Dictionary<string, string>
        {
            { "BELTARIX Dry Valve Model F Flange X Flange",                  "FxF" },
            { "BELTARIX Dry Valve Model F Flange X Groove",                  "FxG" },
            { "BELTARIX Dry Valve Model F Groove X Groove",                  "GxG" },
            { "BELTARIX Dry Valve Model G Groove X Groove",                  ""    },
            { "BELTARIX Dry Valve Model G Flange X Flange",                  ""    },
            { "BELTARIX PreAction Model G Groove X Groove",                  ""    },
            { "BELTARIX Wet Valve Model E-1 and F-1 Flange X Flange",        "FxF" },
            { "BELTARIX Wet Valve Model E-1 and F-1 Flange X Groove",        "FxG" },
            { "BELTARIX Wet Valve Model E-1 and F-1 Groove X Groove",        "GxG" },
            { "BELTARIX Wet Valve Model J Flange X Flange",                  "FxF" },
            { "BELTARIX Wet Valve Model J Flange X Groove",                  "FxG" },
            { "BELTARIX Wet Valve Model J Groove X Groove",                  "GxG" },
            { "BELTARIX Deluge Valve Model E Thread X Thread",               "Threaded" },
            { "BELTARIX Deluge Valve Model E Groove X Groove",               "Grooved" },
            { "BELTARIX Deluge Valve Model E Flange X Flange",               "Flanged" },
            { "BELTARIX Deluge Valve Model E Flange X Groove",               "FxG" },
            { "BELTARIX Deluge Valve Model F Thread X Thread",               "Threaded" },
            { "BELTARIX Deluge Valve Model F Groove X Groove",               "Grooved" },
            { "BELTARIX Deluge Valve Model F Flange X Flange",               "Flanged" },
            { "BELTARIX Deluge Valve Model F Flange X Groove",               "FxG" },
            { "BELTARIX Deluge Valve Model VXD Flange X Flange",             "Flanged" },
            { "BELTARIX Deluge Valve Model VXD Groove X Groove",             "Grooved" },
            { "BELTARIX Dry Valve Model VXR Flange X Flange",                "FxF" },
            { "BELTARIX Dry Valve Model VXR Groove X Groove",                "GxG" }
        };

        /// <summary>
        /// Product folder name, used both in the data path built by show and when loading the
        /// selected family.
        /// </summary>
        private readonly string     product = "Valves";
        /// <summary>
        /// Family chosen by the latest message; it is reset to empty at the start of each message
        /// and read again when a grid row is selected.
        /// </summary>
        private string              rfaName = "";

        public MainWindow(RevitInfo rt)
        {
            InitializeComponent();
            // Unsubscribing before subscribing keeps a single handler even if Loaded fires more
            // than once.
            this.Loaded += (sender, args) =>
            {
                res.localizationEvent           -= RefreshTranslations;
                res.localizationEvent           += RefreshTranslations;
                RefreshTranslations("");
            };

            this.Unloaded += (sender, args) =>
            {
                res.localizationEvent -= RefreshTranslations;
            };

            RevitUT.init(this, rt);
            RevitPL.init(rt);

            // Until a message arrives only the instruction label is shown; the filter box and grid
            // stay hidden.
            lbl1.Visibility         = Visibility.Visible;
            spFilter.Visibility     = Visibility.Hidden;
            dgProductLibrary.Visibility = Visibility.Hidden;
            this.Icon               = res.imageSourceIcon("zenvizo1");
            valveUnavailable        = false;
            RefreshTranslations("");
            string solutionCode     = "VCF";

            // Starts the web view with ProcessMessage as the callback for its messages. If Start
            // returns false, the user is told another view is open and the window closes before
            // the grid, text and Closed handlers are attached.
            if (!XWebViewHost.Start(
                this,
                ProcessMessage,
                title: "Valve Configurator",
                url: "https://webtools.example/valveconfig/?revit=1",
                solutionCode: solutionCode,
                versionId: "R",
                subscriptionId: "0"))
            {
                MsgBox.Show(res.Str("Another web view is already open. Please close it first."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                this.Close();
                return;
            }
            dgProductLibrary.SelectedCellsChanged                += dgProductLibrary_SelectedCellsChanged;
            txtCode.MyTextChanged                                += txtCode_MyTextChanged;
            this.Closed                                          += MainWindow_Closed;
        }

        /// <summary>
        /// Rebuilds lbl1 in the current language. The language argument is ignored, and the text
        /// depends only on valveUnavailable. Dispatcher.Invoke runs the update on the window's
        /// thread, whichever thread raised the event.
        /// </summary>
        private void RefreshTranslations(string language)
        {
            this.Dispatcher.Invoke(() =>
            {
                lbl1.Text = valveUnavailable ? 
                    res.Str("The valve you selcted is not available using this interface.") + Environment.NewLine + Environment.NewLine + res.Str("Use the product library to insert this valve into Revit.")
                    : res.Str("Use the Valve Configurator to configure your valve.") + Environment.NewLine + Environment.NewLine +
                    res.Str("When you finish configuring, the available valve families will be shown here, you can then click on the valve you want and it will be inserted into your project.");
            });
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            XWebViewHost.CloseProcess();
        }

        private void ProcessMessage(string msgId, string msgJson)
        {
            Row1.Height = new GridLength(0, GridUnitType.Pixel);
            // A message whose JSON is exactly "FormClosing" ends the web view process and closes
            // the window without being parsed.
            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                this.Close();
                return;
            }
            rfaName = "";

            acc msg = XWebViewHost.DeserializeMessage<acc>(msgJson);
            string sysType = "";

            // The system type is found first because the valve type lookup below depends on it.
            foreach (NameDescription nd in msg.summary)
                if (nd.description == "System Type")
                {
                    sysType = nd.name;
                    break;
                }

            foreach (NameDescription nd in msg.summary)
                if (nd.description == "Valve Type")
                {
                    string type = nd.name;
                    // For Preaction systems the pre-trimmed Model G name is prefixed with the
                    // system type, giving "PreactionModel G (Pre-Trimmed Only)", so it matches a
                    // different altName than the same model under another system.
                    if (sysType == "Preaction")
                        if (type == "Model G (Pre-Trimmed Only)")
                            type = sysType + type;
                    // The first config.plValves entry whose altName equals the type supplies
                    // rfaName. The break leaves only this inner loop, so a later Valve Type entry
                    // that also matches would replace it.
                    foreach (var x in config.plValves)
                    {
                        config.ribbonInfo v = x.Value;
                        if (v.altName == type)
                        {
                            rfaName = v.rfaName;
                            break;
                        }
                    }
                }

            // With no matching family, the label switches to the not-available text and the grid
            // stays hidden until a later message matches.
            if (rfaName == "")
            {
                lbl1.Visibility = Visibility.Visible;
                spFilter.Visibility = Visibility.Hidden;
                dgProductLibrary.Visibility = Visibility.Hidden;
                valveUnavailable = true;
                RefreshTranslations("");
                return;
            }

            lbl1.Visibility = Visibility.Collapsed;
            spFilter.Visibility = Visibility.Visible;
            dgProductLibrary.Visibility = Visibility.Visible;
            // show rebuilds dt from the family's type list and may close the window, leaving dt
            // null.
            show(product, rfaName);
            if (dt == null) return;
            txtCode.Value = "";
            string valveCode = "";

            // Terms are appended in summary order, each followed by a space; e.g. connection FxG
            // and size 4" give FxG 4" with a trailing space. The filter splits on spaces, so order
            // does not change which rows match.
            foreach (NameDescription nd in msg.summary)
            {
                // The lookup key is rfaName, a space and the connection name, so the pair has to
                // appear in valveConnection; the Dictionary indexer throws KeyNotFoundException
                // for any other pair.
                if (nd.description == "Valve Connection")
                    valveCode += valveConnection[rfaName + " " + nd.name] + " ";
                else
                    if (nd.description == "Valve Size")
                {
                    // Turns HTML-encoded inch marks and fractions into the form used in type
                    // names, for example 2-1/2&quot; becomes 2.5".
                    string size = nd.name.Replace("&quot;", "\"").Replace("-1/2", ".5");
                    valveCode += size + " ";
                }
                else if (nd.description == "Release Type" && rfaName == "BELTARIX Deluge Valve Model VXD" && sysType != "Preaction")
                {
                    valveCode += nd.name + " ";
                }
            }

            // Accelerator accessories add a term unless their description mentions Trim. The E-1
            // test matches the HTML-encoded &amp; as it appears in the message and adds only "E-1
            // Accelerator".
            foreach (Accessories a in msg.accessories)
            {
                if (a.description.Contains("D-2 Accelerator") && !a.description.Contains("Trim"))
                    valveCode += "D-2 Accelerator ";
                if (a.description.Contains("D-1 Accelerator") && !a.description.Contains("Trim"))
                    valveCode += "D-1 Accelerator ";
                if (a.description.Contains("E-1 Accelerator &amp; B-1 Anti-Flood") && !a.description.Contains("Trim"))
                    valveCode += "E-1 Accelerator ";
            }
            // The finished code holds the terms that txtCode_MyTextChanged matches against each
            // row's type name.
            txtCode.Value = valveCode;
        }

        /// <summary>
        /// Loads the type list of family rfaName for product into dt and binds it to the grid. The
        /// list is a text file under config.ProductData, in a folder named after product;
        /// getCategoriesZip is called when the file is not there yet.
        /// </summary>
        private void show(string product, string rfaName)
        {
            // check if the file exists
            string file = config.ProductData + product + @"\" + rfaName + ".txt";
            // dt is cleared first, so every early return below leaves it null for ProcessMessage
            // to test.
            dt = null;
            if (!File.Exists(file))
                ProductLibrary.productVersions.getCategoriesZip(product);
            
            // The file is checked again after the download attempt; if it is still missing, the
            // user is told and the window closes.
            if (!File.Exists(file))
            {
                msgBox mb = new msgBox(string.Format(res.Str("The family for {0} is unavailable or not yet available."), rfaName),  System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                Close();
                return;
            }

            FileInfo fi = new FileInfo(file);
            // An empty file closes the window without a message.
            if (fi.Length == 0)
            {
                Close();
                return;
            }

            // hideRow is typed Boolean so the filter can store true or false per row; rows start
            // with it unset.
            dt = new DataTable();
            dt.Columns.Add("partNumber");
            dt.Columns.Add("typeName");
            dt.Columns.Add("hideRow");
            dt.Columns["hideRow"].DataType = typeof(Boolean);

            using (StreamReader sr = new StreamReader(config.ProductData + product + @"\" + rfaName + ".txt"))
            { 
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Each line is split on commas with no quote handling, and lines whose first
                    // field is empty are skipped.
                    string[] values = line.Split(',');
                    if (values.Length == 0) continue;
                    if (values[0] == "") continue;

                    // For the Accessories family, each row uses its first field, minus ".txt", as
                    // both part number and type name.
                    if (rfaName == "Accessories")
                        dt.Rows.Add(values[0].Replace(".txt", ""), values[0].Replace(".txt", ""));
                    else
                    {
                        // Otherwise the first field is the type name and the second the part
                        // number. Surrounding quotes are removed and doubled quotes collapsed, so
                        // the field "4"" FxG" becomes 4" FxG.
                        string tn = values[0];
                        if (tn.Length >= 2 &&
                            tn.StartsWith("\"") &&
                            tn.EndsWith("\""))
                        {
                            tn = tn.Substring(1, tn.Length - 2);
                        }
                        tn = tn.Replace("\"\"", "\"");
                        dt.Rows.Add(values[1], tn);
                    }
                }
            }
            // The grid shows the table's DefaultView, whose DataRowView items the filter and
            // selection handlers cast back.
            dgProductLibrary.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// A row stays visible only when its type name contains every space-separated term,
        /// ignoring case. With terms FxG and 4", the type 4" FxG Wet keeps hideRow false, while 6"
        /// FxG gets true. An empty code gives no terms, so 0 matches equals 0 terms and every row
        /// gets false.
        /// </summary>
        private void txtCode_MyTextChanged(object sender, EventArgs e)
        {
            string[] terms = txtCode.Value.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            foreach (DataRowView drv in dgProductLibrary.ItemsSource)
            {
                string ti = drv.Row["typeName"].ToString();
                int matches = 0;
                foreach (string term in terms)
                {
                    if (ti.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) matches++;
                }
                drv.Row["hideRow"] = !(matches == terms.Length);
            }
        }

        /// <summary>
        /// Loads the selected row's type into Revit as soon as the selection changes, using product
        /// and rfaName from the latest message. ItemArray positions 0 and 1 are the partNumber and
        /// typeName columns added in show.
        /// </summary>
        private void dgProductLibrary_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (dgProductLibrary.SelectedItem == null) return;
            string partNumber = ((DataRowView)dgProductLibrary.SelectedItem).Row.ItemArray[0].ToString();
            string typeName = ((DataRowView)dgProductLibrary.SelectedItem).Row.ItemArray[1].ToString();
            RevitPL.loadProductLibraryFamily(rfaName, typeName, partNumber, product);
        }

        /// <summary>
        /// One summary entry from the configurator: description names the field, e.g. "Valve Size",
        /// and name holds the chosen value.
        /// </summary>
        private class NameDescription
        {
            public string name = "";
            public string description = "";
        }

        /// <summary>
        /// An accessory from the message; only description is read in ProcessMessage.
        /// </summary>
        private class Accessories
        {
            public string adjustable_qty = "";
            public string description = "";
            public string partnumber = "";
            public string qty = "";
        }

        /// <summary>
        /// Root of each configurator message as read by ProcessMessage.
        /// </summary>
        private class acc
        {
            public Accessories[] accessories;
            public NameDescription[] summary;
        }
    }
}
