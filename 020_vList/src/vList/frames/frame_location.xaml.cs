/*
 * Keeps the fab-location combo in step with the project's location, or with the configured
 * FabLocationGid when no project is open, and falls back to config_vList.VikingLocation when that
 * gid is not in the list. bindControls loads the list and selects the entry, and it is re-run on
 * project changes, header copies and changes to the CSRMode setting. A user's selection is passed
 * to table.locations.set, and the combo is reverted when the configuration does not take the new
 * gid.
 */
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;
using Autodesk.Revit.DB;
using DorsaNor;
using BelsaVia;
using vListReports.Controls;
using RevitCmdNameSpace;
using vlist.helpers;
using configNameSpace;

namespace vList.frames
{
    public partial class frameLocation : Page
    {
        public frameLocation()
        {
            InitializeComponent();

            // Handlers are attached before bindControls, so an initial selection already runs
            // CbxLocation_SelectionChanged and reaches table.locations.set.
            this.eventsOn();

            this.localize();
            this.bindControls();
        }

        public void eventsOn()
        {
            this.eventsOff();
            res.localizationEvent += new res.localizationEventDelegate(localize);
            this.cbxLocation.SelectionChanged += this.CbxLocation_SelectionChanged;
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
            UtilityFunctions.events += new UtilityFunctions.utilityFunctionsDelegate(this.UtilityFunctions_events);
            config_vList.configurationChangedEvent += new config_vList.configurationChangedEventDelegate(this.Config_vList_configurationChangedEvent);
        }

        private void eventsOff()
        {
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            this.cbxLocation.SelectionChanged -= this.CbxLocation_SelectionChanged;
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
            UtilityFunctions.events -= new UtilityFunctions.utilityFunctionsDelegate(this.UtilityFunctions_events);
            config_vList.configurationChangedEvent -= new config_vList.configurationChangedEventDelegate(this.Config_vList_configurationChangedEvent);
        }

        private void Config_vList_configurationChangedEvent(string config)
        {
            // Detaching here keeps the programmatic selection below from firing
            // CbxLocation_SelectionChanged and writing the location back through
            // table.locations.set.
            eventsOff();
            if (config == "fabLocationGid")
            {
                cbxLocation.SelectedValue = table.project == null ? config_vList.FabLocationGid : table.project.Location;
                if (this.cbxLocation.SelectedIndex == -1)
                {
                    // Falls back to the default location when the stored gid is not in the list;
                    // as in bindControls, SelectedValue is set here.
                    this.cbxLocation.SelectedValue = config_vList.VikingLocation;
                }
            }

            if (config == "CSRMode")
            {
                this.bindControls();
            }
            this.eventsOn();
        }

        private void UtilityFunctions_events(string action)
        {
            if (action == "copyheader")
            {
                // The project is re-read before rebinding so the combo selects from the freshly
                // read Location.
                table.project.read();
                this.bindControls();
            }
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closing project leaves the combo as it is; every other action rebinds.
            if(action=="close")
            {
                return;
            }
            this.bindControls();
        }

        /// <summary>
        /// Name is ignored; the label and tooltip text are fixed.
        /// </summary>
        private void localize(string Name = "")
        {
            this.lblLocation.Text = "Fab Location";
            this.lblLocation.ToolTip = "Select the fabrication location part numbers to use on reports";
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            this.eventsOff();
        }

        private void bindControls()
        {
            // With no location table loaded, the combo is left untouched.
            if(table.locations==null)
            {
                return;
            }

            this.cbxLocation.ItemsSource = table.locations.getList();

            cbxLocation.SelectedValue = table.project == null ?
                config_vList.FabLocationGid : table.project.Location;

            if (this.cbxLocation.SelectedIndex == -1)
            {
                this.cbxLocation.SelectedValue = config_vList.VikingLocation;
            }
        }

        private void CbxLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cbxLocation.SelectedValue == null)
            {
                return;
            }
            string oldLocationGid = null;
            oldLocationGid = config_vList.FabLocationGid;
            table.locations.set(this.cbxLocation.SelectedValue.ToString());

            //if fab location wasn't honored, set combo back to old value
            if (config_vList.FabLocationGid == oldLocationGid)
            {
                // Setting the old value fires this handler again with oldLocationGid, so set is
                // called with that gid; if the config still equals it afterwards, the combo is set
                // to the value it already holds and no further change event follows. For example,
                // with L1 stored and L2 picked but refused, the combo returns to L1.
                this.cbxLocation.SelectedValue = oldLocationGid;
            }
        }
    }
}
