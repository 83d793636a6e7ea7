/*
 * A WPF page that lists hangers in a grid filtered by a subcategory combo box, places the clicked
 * hanger in Revit and toggles favorites. Page_Loaded first reads whether the navigation URI
 * carries "?Revit", and the hanger query depends on that. It then binds the combo box, loads the
 * grid and attaches handlers last. A click on a row image builds a CmdInsertHanger from the row
 * and passes its gid, family and type to RevitUT.processHangerPlacement. The favorite icon toggles
 * the row's gid in a JSON list stored in config_vList.FavoriteHangers and then rebinds the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using vListData;
using System.Data;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using Newtonsoft.Json;
using configNameSpace;
using System.Xml.Serialization;
using System.IO;
using BelsaVia;
using Autodesk.Revit.DB.Plumbing;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RevitNameSpaceUT;
using System.Windows.Shell;

namespace QuavaTor.frames
{
    public partial class frameHangerSelect : Page
    {
        /// <summary>
        /// Set in Page_Loaded before any data is loaded; it is passed to getHangers and also
        /// chooses what an image click does.
        /// </summary>
        private bool pageSourceIsRevit = false;
        /// <summary>
        /// Static, so it holds the last hanger placed from any instance of this page.
        /// </summary>
        public static CmdInsertHanger cmdInsertHanger = null;
        public frameHangerSelect()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the gid, png, family_name and type_name columns from the row, which must exist and
        /// hold strings. The rfa name comes from the png file name: a png of "x\clevis.png" gives
        /// "VL Hanger clevis.rfa".
        /// </summary>
        public class CmdInsertHanger{
            public string gid { get;set; }
            public string png { get;set; }

            public string rfaName { get; set; }
            public string familyName { get; set; }
            public string typeName { get; set; }

            public CmdInsertHanger(DataRow dr)
            {
                this.gid= (string)dr["gid"];
                this.png=(string)dr["png"];
                this.familyName = (string)dr["family_name"];
                this.typeName = (string)dr["type_name"];
                FileInfo fi = new FileInfo(this.png);
                this.rfaName = @"VL Hanger " + fi.Name.Replace(".png", ".rfa");
            }

        }

        private void eventsOn()
        {
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;

            cbxSubCat.SelectionChanged += CbxHangerComponents_SelectionChanged;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            cbxSubCat.SelectionChanged -= CbxHangerComponents_SelectionChanged;
        }

        private void CbxHangerComponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(cbxSubCat.SelectedValue == null) return;            
            // Handlers are detached while the grid is rebuilt and reattached afterwards. The query
            // passes only pageSourceIsRevit, not the selected subcategory.
            eventsOff();
            dgvHangers.ItemsSource = null;
            DataContext = vListData.table.hangers;
            dgvHangers.ItemsSource = vListData.table.hangers.getHangers(pageSourceIsRevit).DefaultView;
            eventsOn();
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //get the source
            this.pageSourceIsRevit = this.NavigationService.CurrentSource.ToString().Contains("?Revit");
            localize();
            bindControls();
            reloadDataGrid();
            // Attached after bindControls, so setting SelectedIndex to 0 there does not run the
            // selection handler during load.
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();          
        }

        private void reloadDataGrid()
        {
            dgvHangers.ItemsSource = vListData.table.hangers.getHangers(pageSourceIsRevit).DefaultView;
        }


        /// <summary>
        /// Picks the first subcategory when none is selected, so the combo box never starts out
        /// empty.
        /// </summary>
        public void bindControls()
        {
            DataContext = vListData.table.hangers;
            cbxSubCat.ItemsSource = vListData.table.hangers.getHangerComponents();
            if(cbxSubCat.SelectedValue == null || cbxSubCat.SelectedValue.ToString()=="")
            {
                cbxSubCat.SelectedIndex = 0;
            }
        }

        public void localize(string name = "")
        {  
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if(dgvHangers.SelectedItem == null) return;

            DataRow dr = ((DataRowView)dgvHangers.SelectedItem).Row;
            // Outside Revit the click only moves the selection back to the first row.
            if (pageSourceIsRevit)
            {
                cmdInsertHanger = new CmdInsertHanger(dr); 
                RevitUT.processHangerPlacement(cmdInsertHanger.gid, cmdInsertHanger.familyName, cmdInsertHanger.typeName);
            }
            else
            {
                dgvHangers.SelectedIndex = 0;
            }
        }

        private void fav_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts on the row whose icon was clicked.
            DataRowView drv = ((sender as FrameworkElement)?.DataContext as DataRowView) ?? (dgvHangers.SelectedItem as DataRowView);
            if (drv == null) return;
            // A missing or JSON null setting deserializes to null, so the list falls back to
            // empty.
            List<string> favorites = 
                JsonConvert.DeserializeObject<List<string>>(config_vList.FavoriteHangers) ?? new List<string>();

            string gid = (string)drv.Row["gid"];
            // Toggles the gid: an existing one is removed, a new one is put first. ["a","b"] with
            // "c" gives ["c","a","b"], and then "a" gives ["c","b"].
            if (favorites.Contains(gid))
            {
                favorites.Remove(gid);
            }
            else
            {
                favorites.Insert(0, gid);
            }

            config_vList.FavoriteHangers = JsonConvert.SerializeObject(favorites, Formatting.None);
            bindControls();
            reloadDataGrid();
            // Stops the mouse-down from bubbling further after the toggle has been handled.
            e.Handled = true;
        }

    }
}
