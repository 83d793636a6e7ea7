/*
 * Lists stops in a WPF data grid read from table.stops and rebinds it on load and whenever
 * Stops.stopsChanged fires. Committed text edits are written back by gid. Delete hands the row's
 * element id to vListCommands.processStop instead of touching the table. A configuration change
 * re-runs localize, which shows the Element ID column only when config_vList.showAllColumns is
 * set.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vList.helpers;
using vListData;
using BelsaVia;
using ZenbeRel;
using configNameSpace;
using RevitCmdNameSpace;

namespace vList.tabs
{
    public partial class frame_Stops : Page
    {
        public frame_Stops()
        {
            InitializeComponent();

            localize();

        }


        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }



        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;

            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            Stops.stopsChanged += Stops_stopsChanged;

            configNameSpace.config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
        }


        private void eventsOff()
        {
            res.localizationEvent -= localize;

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            Stops.stopsChanged -= Stops_stopsChanged;

            configNameSpace.config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;

        }






        /// <summary>
        /// Only committed edits in text columns reach the table. The column name comes from the
        /// binding path, as in the other grid pages.
        /// </summary>
        private void DgvStops_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                if (e.Column.GetType().Name != "DataGridTextColumn") return;

                if (e.EditAction != DataGridEditAction.Commit) return;


                string columnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;  // oooo, so smooth
                string newValue = ((TextBox)e.EditingElement).Text;


                // With no current item the cast yields null and .Row throws, which lands in the
                // catch and cancels the edit.
                DataRow thisRow = ((DataRowView)dgvStops.CurrentItem).Row;


                if (thisRow != null)
                {
                    string thisGid = (string)thisRow["gid"];

                    // Unlike the fabrication page, every committed text is written even if it
                    // equals the old value.
                    table.stops.setLineFieldValue(thisGid, columnName, newValue);
                }
            }
            catch
            {
                e.Cancel = true;
            }
        }





        private void Stops_stopsChanged(string action)
        {
            bindControls();
        }



        private void Config_vList_configurationChangedEvent(string config)
        {
            localize();
        }





        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            bindControls();

            eventsOn();

            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }



        /// <summary>
        /// The name argument is ignored. The headers are fixed strings here and are not looked up
        /// through res.Str.
        /// </summary>
        public void localize(string name = "")
        {
            hdrElementId.Header = "Element ID";

            hdrName.Header = "Name";

            // Re-evaluated on each configuration change, so toggling showAllColumns shows or hides
            // the column without reloading the page.
            hdrElementId.Visibility = (config_vList.showAllColumns) ? Visibility.Visible : Visibility.Collapsed;

        }







        private void bindControls()
        {
            dgvStops.ItemsSource = table.stops.read().DefaultView;

            dgvStops.Visibility = (table.stops.isEmpty) ? Visibility.Collapsed : Visibility.Visible;
        }






        /// <summary>
        /// element_id is unboxed as long, and a value of another type throws and is only logged.
        /// The grid reloads only when stopsChanged fires.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                long lnId = (long)((DataRowView)dgvStops.CurrentItem).Row["element_id"];
                vListCommands.processStop(lnId);
            }
            catch (Exception e1)
            {
                log.warn(log.eApp.vLIST, "frame stops.BtnDelete_MouseDown() ex:" + e1.Message);
            }
        }




        /// <summary>
        /// Only zooms on the clicked element. No locate request is raised from this page.
        /// </summary>
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);
        }


    }








}
