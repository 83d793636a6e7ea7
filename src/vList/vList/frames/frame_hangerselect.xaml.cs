/*
 * Page that lists hangers in a grid, filtered by a sub-category combo box. It can also mark
 * hangers as favorites or place them. On Loaded it checks whether the page was opened with a
 * "?Revit" source, and that flag decides what getHangers returns and what a click on a hanger
 * image does. Favorites are kept as a JSON list of gids in config_vList.FavoriteHangers. The grid
 * is rebuilt from table.hangers after a selection change, a panel-size event or a favorite toggle.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using vListData;
using BelsaVia;
using configNameSpace;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frameHangerSelect.xaml
    /// </summary>
    public partial class frameHangerSelect : Page
    {
        private bool pageSourceIsRevit;
        /// <summary>
        /// Static, so the most recent placement command stays reachable after the page is gone.
        /// </summary>
        public static CmdInsertHanger cmdInsertHanger;
        public frameHangerSelect()
        {
            InitializeComponent();
        }

        private void eventsOn()
        {
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            cbxSubCat.SelectionChanged += CbxHangerComponents_SelectionChanged;
            Hangers.panelSizeChanged += Hangers_panelSizeChanged;
        }

        private void Hangers_panelSizeChanged(string action)
        {
            dgvHangers.ItemsSource = table.hangers.getHangers(pageSourceIsRevit).DefaultView;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            cbxSubCat.SelectionChanged -= CbxHangerComponents_SelectionChanged;
            Hangers.panelSizeChanged -= Hangers_panelSizeChanged;
        }

        private void CbxHangerComponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(cbxSubCat.SelectedValue == null)
            {
                return;
            }
            // Handlers are detached while the DataContext and grid source are reset, so any
            // selection change raised during the rebind cannot re-enter this method.
            eventsOff();

            dgvHangers.ItemsSource = null;
            this.DataContext = table.hangers;
            dgvHangers.ItemsSource = table.hangers.getHangers(pageSourceIsRevit).DefaultView;
            
            eventsOn();
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            localize("");
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // pageSourceIsRevit must be set before bindControls and reloadDataGrid, because
            // getHangers reads it.
            pageSourceIsRevit = NavigationService.CurrentSource.ToString().Contains("?Revit");

            localize("");
            bindControls();
            reloadDataGrid();
            eventsOn();
}

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        private void reloadDataGrid()
        {
            dgvHangers.ItemsSource = table.hangers.getHangers(pageSourceIsRevit).DefaultView;
        }
        public void bindControls()
        {
            DataContext = table.hangers;
            cbxSubCat.ItemsSource = table.hangers.getHangerComponents();
            // When nothing usable is selected the first component is picked. If the combo's
            // handler is attached at that point, this raises SelectionChanged.
            if (cbxSubCat.SelectedValue == null || cbxSubCat.SelectedValue.ToString() == "")
            {
                cbxSubCat.SelectedIndex = 0;
            }
        }
        public void localize(string name = "")
        {

        }

        private void fav_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts on the row whose icon was clicked.
            DataRowView drv = ((sender as System.Windows.FrameworkElement)?.DataContext as DataRowView) ?? (dgvHangers.SelectedItem as DataRowView);
            if (drv == null) { return; }
            // A favorites setting that deserializes to null is treated as an empty list.
            List<string> favs = JsonConvert.DeserializeObject<List<string>>(config_vList.FavoriteHangers);
            if (favs == null) { favs = new List<string>(); }

            string gid = (string)drv.Row["gid"];
            // Toggles the gid, and new favorites go to the front. For example, with ["A","B"],
            // clicking C gives ["C","A","B"], while clicking A gives ["B"].
            if (favs.Contains(gid))
            {
                favs.Remove(gid);
            }
            else
            {
                favs.Insert(0, gid);
            }
            config_vList.FavoriteHangers = JsonConvert.SerializeObject(favs, Formatting.None);
            bindControls();
            reloadDataGrid();
            // Marking the event handled stops it from reaching other mouse handlers on the row
            // after the toggle.
            e.Handled = true;
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if(dgvHangers.SelectedItem == null) { return;  }
            DataRow dr = ((DataRowView)dgvHangers.SelectedItem).Row;
            // In Revit mode the hanger is placed through the Revit command layer. Otherwise a row
            // is inserted into table.hangers with the gid and default values, and the first grid
            // row is selected.
            if (pageSourceIsRevit)
            {
                cmdInsertHanger = new CmdInsertHanger(dr);
                RevitCmdNameSpace.vListCommands.processHangerPlacement(cmdInsertHanger.gid, cmdInsertHanger.familyName, cmdInsertHanger.typeName); 
            }
            else
            {
                // just insert the row
                string gid = (string)dr["gid"];
                table.hangers.insert(gid, "", false, 0L, 0d, 0d, false, false, 0d, 0d, 0d);
                dgvHangers.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Snapshot of the hanger row fields that placement needs. It also builds the family file
        /// name from the image file name.
        /// </summary>
        public class CmdInsertHanger
        {
            public string gid { get; set; }
            public string png { get; set; }
            public string rfaName { get; set; }
            public string familyName { get; set; }
            public string typeName { get; set; }
            public CmdInsertHanger(DataRow dr)
            {
                this.gid = (string)dr["gid"];
                this.png = (string)dr["png"];
                this.familyName = (string)dr["family_name"];
                this.typeName = (string)dr["type_name"];

                FileInfo fi = new FileInfo(png);
                // Only the file name is kept and ".png" is swapped for ".rfa". For example,
                // "icons/clamp.png" gives "VL Hanger clamp.rfa". The replace is case-sensitive, so
                // ".PNG" would stay.
                rfaName = "VL Hanger " + fi.Name.Replace(".png", ".rfa");
            }
        }

    }
}
