/*
 * Page with one combo box for picking the fabrication location. The list comes from
 * table.locations. The initial choice is the open project's location, or the configured
 * FabLocationGid when no project is loaded, and VikingLocation is used when that gid is not in the
 * list. The same choice is re-applied on project changes, header copies and configuration changes.
 * A user pick is passed to table.locations.set.
 */
using ControlLib;
using configNameSpace;
using BelsaVia;
using ZenbeRel;
using vList.helpers;
using vListData;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace vList.frames
{
    public partial class frameLocation : Page
    {
         public frameLocation()
        {
            InitializeComponent();
            eventsOn();
            localize();
            bindControls();
        }
        public void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            cbxLocation.SelectionChanged += CbxLocation_SelectionChanged;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            UtilityFunctions.events += UtilityFunctions_events;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            cbxLocation.SelectionChanged -= CbxLocation_SelectionChanged;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            UtilityFunctions.events -= UtilityFunctions_events;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            eventsOff();

            if (config == "fabLocationGid")
            {
                // Handlers are off here, so the programmatic selection does not reach
                // CbxLocation_SelectionChanged and set is not called again.
                cbxLocation.SelectedValue = (table.project == null) ? config_vList.FabLocationGid : table.project.Location;
                // SelectedIndex is -1 when the stored gid is not in the list, so the
                // ZenvizoLocation value is used instead.
                if (cbxLocation.SelectedIndex == -1)
                {
                    cbxLocation.SelectedValue = config_vList.VikingLocation;
                }
            }
            // A CSRMode change rebuilds the whole list rather than just reselecting.
            if (config == "CSRMode")
            {
                bindControls();
            }
            eventsOn();
        }

        private void UtilityFunctions_events(string action)
        {
            if (action == "copyheader")
            {
                // The project is re-read before rebinding so that the copied header's location is
                // the one selected.
                table.project.read();
                bindControls();
            }
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Any action other than "close" rebinds the list. Closing leaves the current list and
            // selection as they are.
            if (action == "close")
            {
            }
            else
            {
                bindControls();
            }
        }

        private void localize(string Name = "")
        {
            this.lblLocation.Text = "Fab Location";
            this.lblLocation.ToolTip = "Select the fabrication location part numbers to use on reports";
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void bindControls()
        {
            // With no location table there is nothing to bind, and the combo keeps whatever it
            // had.
            if (table.locations == null)
            {
                return;
            }

            cbxLocation.ItemsSource = table.locations.getList();
            cbxLocation.SelectedValue = (table.project == null) ? config_vList.FabLocationGid : table.project.Location;
            if (cbxLocation.SelectedIndex == -1)
            {
                cbxLocation.SelectedValue = config_vList.VikingLocation;
            }
        }

        private void CbxLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxLocation.SelectedValue == null)
            {
                return;
            }
            string storedGid = null;

            // The configured gid is recorded before set so the two can be compared afterwards. For
            // example, with "L1" stored and "L2" picked, if set leaves FabLocationGid at "L1" then
            // the combo is moved back to "L1".
            storedGid = config_vList.FabLocationGid;
            table.locations.set(cbxLocation.SelectedValue.ToString());
            if(config_vList.FabLocationGid == storedGid)
            {
                cbxLocation.SelectedValue = storedGid;
            }
        }
    }
}
