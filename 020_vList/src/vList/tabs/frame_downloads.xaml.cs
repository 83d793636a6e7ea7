/*
 * Shows the stops table in a DataGrid and provides a converter that turns bound values into
 * localized text. On load the page binds the grid to a fresh read of the stops table, then
 * subscribes to the localization, project, stops and configuration events; on unload it
 * unsubscribes them. A text-cell edit is written back to the table, keyed by the row's gid and the
 * column's binding path. The delete button does not remove the row here: it passes the row's
 * element id to vListCommands.processStop. The grid is collapsed whenever the table is empty.
 */
using ControlLib;
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZenbeRel;
using BelsaVia;
using vList.helpers;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for frame stops.xaml
    /// </summary>
    public partial class frame_Stops : Page
    {
        public frame_Stops()
        {
            InitializeComponent();
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                return;
            }

        }

        private void eventsOn()
        {
            //in case two events are on
            eventsOff();

            // set up events
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vListData.Stops.stopsChanged += Stops_stopsChanged;
            configNameSpace.config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
        }

        private void eventsOff()
        {
            // remove events
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vListData.Stops.stopsChanged -= Stops_stopsChanged;
            configNameSpace.config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
        }

        /// <summary>
        /// when edit cell in the DataGrid
        /// </summary>
        private void DgvStops_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Any column type other than a text column ends the edit without writing anything
                // to the table.
                if (e.Column.GetType().Name != "DataGridTextColumn") return;

                // The binding path is used as the table field name, so it must match a column of
                // the stops table.
                string fieldName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                string fieldValue = ((System.Windows.Controls.TextBox)e.EditingElement).Text;

                // get this field's gid (the table's index)
                System.Data.DataRow row = ((System.Data.DataRowView)dgvStops.CurrentItem).Row;

                if (row != null)
                {
                    // A gid that is not a string, such as DBNull, throws here and the edit is
                    // cancelled by the catch.
                    string gid = (string)row["gid"];

                    // go to generic editCellinLine
                    vListData.table.stops.setLineFieldValue(gid, fieldName, fieldValue);
                }

            }
            catch
            {
                // Any failure (a null current item, a bad cast, or a failed write) cancels the
                // edit, so the cell goes back to its old value instead of showing one that was
                // never saved.
                e.Cancel = true;
            }
        }

        private void Stops_stopsChanged(string action)
        {
            // Every stops change rebinds the whole grid, whatever the action string is.
            bindControls();
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            // A configuration change only has to re-run localize, which is where the Element ID
            // column's visibility is decided.
            localize();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // there is a chance that loading happens too soon -- make sure page's data saved BEFORE calling this!
            bindControls();
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Detaching here means a page that is not shown stops rebinding and relocalizing when
            // the shared events fire.
            eventsOff();

        }

        public void localize(string name = "")
        {
            hdrElementId.Header = "Element ID";
            hdrName.Header = "Name";
            // The Element ID column is shown only while showAllColumns is true; otherwise it is
            // collapsed and takes no space.
            hdrElementId.Visibility = configNameSpace.config_vList.showAllColumns ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void bindControls()
        {
            // Each call reads the table again and binds its DefaultView, so the grid shows the
            // table as it was at the last rebind.
            dgvStops.ItemsSource = vListData.table.stops.read().DefaultView;
            dgvStops.Visibility = vListData.table.stops.isEmpty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Data.DataRow row = ((System.Data.DataRowView)dgvStops.CurrentItem).Row;
                // element_id must hold a boxed long; any other type throws and is only logged.
                long elementId = (long)row["element_id"];
                RevitCmdNameSpace.vListCommands.processStop(elementId);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "frame stops.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);
        }
    }

    /// <summary>
    /// A one-way converter: a non-null value goes through res.Str using its ToString text, and null
    /// becomes an empty string. ConvertBack returns Binding.DoNothing, so the source is never
    /// updated.
    /// </summary>
    public class MessageLocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                return res.Str(value.ToString());
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }

}
