using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using ControlLib;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using utilsNameSpace;
using ZenbeRel;
using BelsaVia;
using xUtiltiesLibrary.Common;
using ProductLibrary;

namespace xUtiltiesLibrary.xValveConfigurator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps the family name plus the configurator's connection text to the token that filters
        /// the type list. An empty value adds only a space, and a missing key makes ProcessMessage
        /// throw.
        /// </summary>
        private static readonly Dictionary<string, string> valveConnection = new Dictionary<string, string>()
        {
            { "VKV Dry Valve Model F Flange X Flange", "FxF" },
            { "VKV Dry Valve Model F Flange X Groove", "FxG" },
            { "VKV Dry Valve Model F Groove X Groove", "GxG" },
            { "VKV Dry Valve Model G Groove X Groove", "" },
            { "VKV Dry Valve Model G Flange X Flange", "" },
            { "VKV PreAction Model G Groove X Groove", "" },
            { "VKV Wet Valve Model E-1 and F-1 Flange X Flange", "FxF" },
            { "VKV Wet Valve Model E-1 and F-1 Flange X Groove", "FxG" },
            { "VKV Wet Valve Model E-1 and F-1 Groove X Groove", "GxG" },
            { "VKV Wet Valve Model J Flange X Flange", "FxF" },
            { "VKV Wet Valve Model J Flange X Groove", "FxG" },
            { "VKV Wet Valve Model J Groove X Groove", "GxG" },
            { "VKV Deluge Valve Model E Thread X Thread", "Threaded" },
            { "VKV Deluge Valve Model E Groove X Groove", "Grooved" },
            { "VKV Deluge Valve Model E Flange X Flange", "Flanged" },
            { "VKV Deluge Valve Model E Flange X Groove", "FxG" },
            { "VKV Deluge Valve Model F Thread X Thread", "Threaded" },
            { "VKV Deluge Valve Model F Groove X Groove", "Grooved" },
            { "VKV Deluge Valve Model F Flange X Flange", "Flanged" },
            { "VKV Deluge Valve Model F Flange X Groove", "FxG" },
            { "VKV Deluge Valve Model VXD Flange X Flange", "Flanged" },
            { "VKV Deluge Valve Model VXD Groove X Groove", "Grooved" },
            { "VKV Dry Valve Model VXR Flange X Flange", "FxF" },
            { "VKV Dry Valve Model VXR Groove X Groove", "GxG" }
        };
        /// <summary>
        /// The window starts with only the instruction label showing. The filter and grid appear
        /// once a message names a known family.
        /// </summary>
        public MainWindow(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            this.Loaded += (sender, args) =>
            {
                // Unsubscribing first keeps a repeated Loaded event from attaching the handler
                // twice.
                res.localizationEvent -= RefreshTranslations;
                res.localizationEvent += RefreshTranslations;
                RefreshTranslations("");
            };
            this.Unloaded += (sender, args) =>
            {
                res.localizationEvent -= RefreshTranslations;
            };

            RevitUT.init(this, rt);
            RevitPL.init(rt);
            this.lbl1.Visibility = Visibility.Visible;
            this.spFilter.Visibility = Visibility.Collapsed;
            this.dgProductLibrary.Visibility = Visibility.Collapsed;

            this.Icon = res.imageSourceIcon("viking1");
            this.valveUnavailable = false;
            RefreshTranslations("");
            // Start returns false while another web view is open. The window then closes before
            // any handlers are attached.
            if (!XWebViewHost.Start(this, this.ProcessMessage, "Valve Configurator", "https://tools.vendor.example/valveconfig/?revit=1", "VCF", "R", "0"))
            {
                BelsaVia.MsgBox.Show(res.Str("Another web view is already open. Please close it first."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                this.Close();
                return;
            }
            this.dgProductLibrary.SelectedCellsChanged += dgProductLibrary_SelectedCellsChanged;
            this.txtCode.MyTextChanged += this.txtCode_MyTextChanged;
            this.Closed += this.MainWindow_Closed;
        }

        void MainWindow_Closed(object sender, EventArgs e)
        {
            XWebViewHost.CloseProcess();
        }

        void ProcessMessage(string msgId, string msgJson)
        {
            this.Row1.Height = new GridLength(0, GridUnitType.Star);
            if (msgJson == "FormClosing")
            {
                XWebViewHost.CloseProcess();
                this.Close();
                return;
            }
            // Cleared for each message, so an unmatched valve type shows the unavailable text and
            // not the previous list.
            this.rfaName = "";
            acc accNameType = XWebViewHost.DeserializeMessage<acc>(msgJson);
            // The system type is read first because the valve-type lookup depends on it.
            string? system = "";
            foreach (var i in accNameType.summary)
            {
                if (i.description == "System Type")
                {
                    system = i.name;
                    break;
                }
            }
            foreach (var i in accNameType.summary)
            {
                if (i.description == "Valve Type")
                {
                    string? type = i.name;
                    // The combined key, "Preaction" + "Model G (Pre-Trimmed Only)", must equal an
                    // altName in config.plValves.
                    if (system == "Preaction" && type == "Model G (Pre-Trimmed Only)")
                    {
                        type = system + type;
                    }

                    foreach (var kvp in config.plValves)
                    {
                        config.ribbonInfo ri = kvp.Value;
                        if (ri.altName == type)
                        {
                            this.rfaName = ri.rfaName;
                            break;
                        }
                    }
                }
            }

            if (this.rfaName == "")
            {
                this.lbl1.Visibility = Visibility.Visible;
                this.spFilter.Visibility = Visibility.Collapsed;
                this.dgProductLibrary.Visibility = Visibility.Collapsed;
                this.valveUnavailable = true;
                RefreshTranslations("");
            }
            else
            {
                this.lbl1.Visibility = Visibility.Collapsed;
                this.spFilter.Visibility = Visibility.Visible;
                this.dgProductLibrary.Visibility = Visibility.Visible;
                // show closes the window and leaves no table when the data file is missing or
                // empty; nothing more is done then.
                show(this.product, this.rfaName);
                if (this.dt == null) return;
                // The filter is cleared first, so the handler runs for the new grid before the
                // built code is applied.
                this.txtCode.Value = "";

                string code = "";
                foreach (var i in accNameType.summary)
                {
                    if (i.description == "Valve Connection")
                    {
                        // The key is the family name, a space, then the connection text, for
                        // example "VKV Wet Valve Model J Flange X Groove" gives "FxG".
                        code = code + valveConnection[this.rfaName + " " + i.name] + " ";
                    }
                    else if (i.description == "Valve Size")
                    {
                        // The size arrives HTML-encoded. For example, 2-1/2&quot; becomes 2.5".
                        string size = i.name.Replace("&quot;", "\"").Replace("-1/2", ".5");
                        code = code + size + " ";
                    }
                    else if (i.description == "Release Type")
                    {
                        // Release type filters only the VXD deluge family outside a Preaction
                        // system.
                        if (this.rfaName == "VKV Deluge Valve Model VXD" && system != "Preaction")
                        {                        
                            code = code + i.name + " ";
                        }
                    }
                }

                foreach (Accessories i in accNameType.accessories)
                {
                    // The description is compared while still HTML-encoded, hence "&amp;". Trim
                    // entries are skipped.
                    if (i.description.Contains("D-2 Accelerator") && !i.description.Contains("Trim")) { code += "D-2 Accelerator "; }
                    if (i.description.Contains("D-1 Accelerator") && !i.description.Contains("Trim")) { code += "D-1 Accelerator "; }
                    if (i.description.Contains("E-1 Accelerator &amp; B-1 Anti-Flood") && !i.description.Contains("Trim")) { code += "E-1 Accelerator "; }
                      


                }
                // Setting the value fires MyTextChanged, which hides rows whose type name lacks
                // any of the space-separated terms.
                this.txtCode.Value = code;
            }
        }
        readonly string product = "Valves";

        private string rfaName = "";
        private bool valveUnavailable = false;

        class NameDescription
        {
            public string name = "";
            public string description = "";
        }

        class Accessories
        {
            public string description = "";
            public string partnumber = "";
            public string qty = "";
            public string adjustable_qty = "";
        }

        class acc
        {
            public NameDescription[] summary;
            public Accessories[] accessories;
        }

        /// <summary>
        /// Fills the grid from "&lt;ProductData&gt;&lt;product&gt;\&lt;rfaName&gt;.txt". Each line
        /// is "typeName,partNumber", except the Accessories file, which has one name per line.
        /// </summary>
        void show(string product, string rfaName)
        {
            string productDataFilePath = config.ProductData + product + "\\" + rfaName + ".txt";
            this.dt = null;
            if (!File.Exists(productDataFilePath))
            {
                // When the file is missing, product data is fetched once and the file is checked
                // again.
                productVersions.getCategoriesZip(product);
            }

            if (!File.Exists(productDataFilePath))
            {
                new msgBox(string.Format(res.Str("The family for {0} is unavailable or not yet available."), rfaName),
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                this.Close();
                return;
            }

            // An empty data file closes the window with no message.
            if(new FileInfo(config.ProductData + product + "\\" + rfaName + ".txt").Length == 0)
            {
                this.Close();
                return;
            }

            
            this.dt = new System.Data.DataTable();
            this.dt.Columns.Add("partNumber");
            this.dt.Columns.Add("typeName");
            this.dt.Columns.Add("hideRow");
            // Typed bool so the grid can bind row visibility to it. New rows hold DBNull until the
            // filter runs.
            this.dt.Columns["hideRow"].DataType = typeof(bool);

            using (StreamReader sr = new StreamReader(config.ProductData + product + "\\" + rfaName + ".txt"))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] items = line.Split(',');
                    if (items.Length > 0 && items[0] != "")
                    {
                        if (rfaName == "Accessories")
                        {
                            this.dt.Rows.Add(items[0].Replace(".txt", ""), items[0].Replace(".txt", ""));
                        }
                        else
                        {
                            // Strip one outer layer of quotes from typeName if present
                            string typeName = items[0];
                            if (typeName.Length >= 2 && typeName.StartsWith("\"") && typeName.EndsWith("\""))
                            {
                                typeName = typeName.Substring(1, typeName.Length - 2);
                            }
                            // Doubled quotes inside the field become single quotes.
                            typeName = typeName.Replace("\"\"", "\"");
                            // A line with no comma has no items[1], and Rows.Add throws there.
                            this.dt.Rows.Add(items[1], typeName);
                        }
                    }
                }
            }

            this.dgProductLibrary.ItemsSource = this.dt.DefaultView;
        }

        void txtCode_MyTextChanged(object sender, EventArgs e)
        {
            // An empty filter gives zero terms, so every row matches and none is hidden.
            string[] codeFilter = this.txtCode.Value.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
   
            foreach (DataRowView drv in this.dgProductLibrary.ItemsSource)
            {
                string dr = drv.Row["typeName"].ToString();
                int codeFilterHit = 0;
                foreach (string item in codeFilter)
                {
                    if (dr.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        codeFilterHit++;
                    }
                }
                // A row is shown only if every term occurs in its type name, ignoring case, in any
                // order.
                drv.Row["hideRow"] = (codeFilterHit != codeFilter.Length);
            }
        }

        void dgProductLibrary_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            if (this.dgProductLibrary.SelectedItem == null) return;
            // Column 0 is the part number and column 1 the type name, in the order they were added
            // in show.
            string pn = ((System.Data.DataRowView)this.dgProductLibrary.SelectedItem).Row.ItemArray[0].ToString();
            string tn = ((System.Data.DataRowView)this.dgProductLibrary.SelectedItem).Row.ItemArray[1].ToString();
            RevitNameSpacePL.RevitPL.loadProductLibraryFamily(this.rfaName, tn, pn, this.product);
        }

        DataTable dt = null;
        private void RefreshTranslations(string language)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (valveUnavailable)
                {
                    this.lbl1.Text = res.Str("The valve you selcted is not available using this interface.") +
                        Environment.NewLine + Environment.NewLine +
                        res.Str("Use the product library to insert this valve into Revit.");

                }
                else
                {
                    this.lbl1.Text = res.Str("Use the Valve Configurator to configure your valve.") +
                        Environment.NewLine + Environment.NewLine +
                        res.Str("When you finish configuring, the available valve families will be shown here, you can then click on the valve you want and it will be inserted into your project.");

                }
            });
        }
    }
}
