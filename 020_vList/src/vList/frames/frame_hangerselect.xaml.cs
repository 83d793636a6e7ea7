/*
 * Lists hangers in a grid and lets the user star favorites or insert a hanger, either into Revit
 * or into the hangers table. Page_Loaded decides from the navigation URI whether the page serves
 * Revit, then binds the component combo, fills the grid and attaches localization, configuration,
 * combo and panel-size handlers, which are detached on unload. Every grid refresh calls
 * table.hangers.getHangers with that Revit flag, and favorites live as a JSON list of gids in
 * config_vList.FavoriteHangers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using ZenbeRel;
using vListData;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorsaNor;
using RevitCmdNameSpace;
using BelsaVia;
using RevitObjectBase;
using configNameSpace;

namespace vList.frames
{
    public partial class frameHangerSelect : Page
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="frameHangerSelect"/> class.
        /// </summary>
        public frameHangerSelect()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaching first keeps a handler from being attached twice when Load runs more than once;
        /// this page subscribes only on Load, not in its constructor.
        /// </summary>
        private void eventsOn()
        {
            this.eventsOff();
            res.localizationEvent += new res.localizationEventDelegate(this.localize);
            config_vList.configurationChangedEvent += new config_vList.configurationChangedEventDelegate(this.config_vList_configurationChangedEvent);
            this.cbxSubCat.SelectionChanged += this.CbxHangerComponents_SelectionChanged;

            vListData.Hangers.panelSizeChanged += new Hangers.panelSizeChangedEventDelegate(Hangers_panelSizeChanged);
        }

        private void Hangers_panelSizeChanged(string action)
        {
            this.dgvHangers.ItemsSource = vListData.table.hangers.getHangers(pageSourceIsRevit).DefaultView;
        }

        private void eventsOff()
        {
            res.localizationEvent -= new res.localizationEventDelegate(this.localize);
            config_vList.configurationChangedEvent -= new config_vList.configurationChangedEventDelegate(this.config_vList_configurationChangedEvent);
            this.cbxSubCat.SelectionChanged -= this.CbxHangerComponents_SelectionChanged;
            vListData.Hangers.panelSizeChanged -= new Hangers.panelSizeChangedEventDelegate(Hangers_panelSizeChanged);
        }

        private void CbxHangerComponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(this.cbxSubCat.SelectedValue == null)
            {
                return;
            }

            // Handlers stay detached while the DataContext and grid source are swapped, then are
            // reattached.
            eventsOff();
            this.dgvHangers.ItemsSource = null;
            this.DataContext = vListData.table.hangers;
            this.dgvHangers.ItemsSource = vListData.table.hangers.getHangers(pageSourceIsRevit).DefaultView;
            eventsOn();
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            this.localize();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A source URI containing ?Revit switches the page to Revit mode, and any other URI
            // leaves the flag false; this must run before the grid is filled, since every
            // getHangers call passes the flag.
            pageSourceIsRevit = base.NavigationService.CurrentSource.ToString().Contains("?Revit");

            // localize and bindControls run before eventsOn, so choosing index 0 in bindControls
            // does not fire the combo handler here; reloadDataGrid fills the grid instead.
            this.localize();
            this.bindControls();
            this.reloadDataGrid();
            this.eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void reloadDataGrid()
        {
            this.dgvHangers.ItemsSource = vListData.table.hangers.getHangers(this.pageSourceIsRevit).DefaultView;
        }

        public void bindControls()
        {
            this.DataContext = vListData.table.hangers;
            cbxSubCat.ItemsSource = table.hangers.getHangerComponents();

            if (this.cbxSubCat.SelectedValue == null || cbxSubCat.SelectedValue.ToString() == "")
            {
                this.cbxSubCat.SelectedIndex = 0;
            }
        }

        public void localize(string name="")
            {
        }

        private void fav_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.dgvHangers.SelectedItem == null)
            {
                return;
            }

            System.Data.DataRowView drv = (System.Data.DataRowView)this.dgvHangers.SelectedItem;

            // The JSON literal null deserializes to null, which is replaced by an empty list.
            List<string> favorites = JsonConvert.DeserializeObject<List<string>>(config_vList.FavoriteHangers) ?? new List<string>();
            string gid = (string)drv.Row["gid"];
            // Toggles the gid: an existing favorite is removed and a new one goes to the front, so
            // with A, B stored, clicking C gives C, A, B and clicking A then gives C, B.
            if (favorites.Contains(gid))
            {
                favorites.Remove(gid);
            }
            else
            {
                favorites.Insert(0, gid);
            }
            config_vList.FavoriteHangers = JsonConvert.SerializeObject(favorites, Formatting.None);

            this.bindControls();
            this.reloadDataGrid();

            // Marks the event handled so the mouse-down does not route further up the element
            // tree.
            e.Handled = true;
        }

        /// <summary>
        /// Static, so the command built for the last Revit insert stays reachable after the click
        /// handler returns.
        /// </summary>
        public static CmdInsertHanger cmdInsertHanger;

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.dgvHangers.SelectedItem == null)
            {
                return;
            }
            System.Data.DataRowView drv = (System.Data.DataRowView)this.dgvHangers.SelectedItem;
            System.Data.DataRow dr = drv.Row;

            // In Revit mode placement goes through the command layer with the row's gid, family
            // and type names; otherwise the hanger is added to the hangers table with fixed
            // default values and the grid selects its first row.
            if (pageSourceIsRevit)
            {
                cmdInsertHanger = new CmdInsertHanger(dr);
                vListCommands.processHangerPlacement(cmdInsertHanger.gid, cmdInsertHanger.familyName, cmdInsertHanger.typeName);
            }
            else
            {
                string gid = (string)dr["gid"];
                vListData.table.hangers.insert(gid, "", false, 0, 0, 0, false, false, 0, 0, 0);
                this.dgvHangers.SelectedIndex = 0;
            }
        }

        bool pageSourceIsRevit = false;
        public class CmdInsertHanger
        {
            public string gid { get; set; }
            public string png { get; set; }
            public string rfaName { get; set; }
            public string familyName { get; set; }
            public string typeName { get; set; }

            /// <summary>
            /// All four columns must hold strings; a DBNull value makes the cast throw.
            /// </summary>
            public CmdInsertHanger(System.Data.DataRow dr)
            {
                this.gid = (string)dr["gid"];
                this.png = (string)dr["png"];
                this.familyName = (string)dr["family_name"];
                this.typeName = (string)dr["type_name"];

                // rfaName comes from the image file name: for a png path ending in Clevis.png,
                // Name is Clevis.png and rfaName becomes VL Hanger Clevis.rfa; Replace is
                // case-sensitive, so a .PNG extension is kept as is.
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(this.png);
                this.rfaName = "VL Hanger " + fileInfo.Name.Replace(".png", ".rfa");
            }
        }
    }
}
