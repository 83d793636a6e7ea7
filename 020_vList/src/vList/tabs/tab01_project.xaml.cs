/*
 * Drives the project tab, which shows and edits the current project's customer, project, shipping,
 * notes and options fields through data binding to table.project. Loading the page or opening a
 * project localizes captions, rebinds and subscribes to the shared events. Undo, redo, header
 * copies and external project changes make it reread the project row and rebind. Unloading
 * detaches every handler, and eventsOn always detaches first, so repeated calls never stack
 * duplicate subscriptions. The caps-and-plugs toggle writes "Y" or "N" to both the config and the
 * project row and shows the minimum-length field only when it is on.
 */
using System;
using System.Numerics;
using System.Windows;
using vList.helpers;
using System.Windows.Controls;
using Microsoft.Win32;
using vListData;
using System.Windows.Threading;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for tab01.xaml
    /// </summary>
    public partial class Tab01_Project : Page
    {

        public Tab01_Project()
        {
            this.InitializeComponent();
            this.frameLocation.Source = new Uri("../frames/frame location.xaml", UriKind.Relative);
            // The query suffix tells the undo frame which tab hosts it.
            this.frameUndo.Source = new Uri("./frames/frame undo.xaml?tabProj", UriKind.Relative);
        }
        private void eventsOn()
        {
            // Removing before adding keeps exactly one subscription per event, since this runs on
            // every load, project change and rebind.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            fileManager.projectChangedEvent += this.FileManager_projectChangedEvent;
            vListData.Update.propertyChangedEvent += this.Update_propertyChangedEvent;
            btnIncludeCapsPlugs.Click += BtnIncludeCapsPlugs_Click;
            UtilityFunctions.events += UtilityFunctions_events;
            vListReports.reports.common.Project.propertyChangedEvent += Project_propertyChangedEvent;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= this.FileManager_projectChangedEvent;
            vListData.Update.propertyChangedEvent -= this.Update_propertyChangedEvent;
            btnIncludeCapsPlugs.Click -= BtnIncludeCapsPlugs_Click;
            UtilityFunctions.events -= UtilityFunctions_events;
            vListReports.reports.common.Project.propertyChangedEvent -= Project_propertyChangedEvent;
        }

        private void UtilityFunctions_events(string action)
        {
            // Only these actions reread the project row; any other action string is ignored.
            if (action == "copyheader")
            {
                table.project.read();
                bindControls();
                return;
            }
            if (action == "undo" || action == "redo")
            {
                table.project.read();
                bindControls();
            }
        }

        private void BtnIncludeCapsPlugs_Click(object sender, EventArgs e)
        {
            // Stored as "Y"/"N" strings; localize reads the same "Y" back to set the toggle.
            configNameSpace.config_vList.stockList_IncludeCapsPlugs = this.btnIncludeCapsPlugs.Selected ? "Y" : "N";
            table.project.IncludeCapsPlugs = this.btnIncludeCapsPlugs.Selected ? "Y" : "N";
            lblCapsMinLen.Visibility = valCapsMinLen.Visibility = btnIncludeCapsPlugs.Selected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            // Changes raised while a file is loading or being initialized are ignored. Afterwards,
            // only changes to the project table cause a rebind.
            if ((fileManager.bFileLoading || fileManager.bInitial))
                return;
            if (tableName == table.project.TableName)
                this.bindControls();
        }

        private void Project_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            // Rereads and rebinds for every table name, unlike Update_propertyChangedEvent.
            table.project.read();
            this.bindControls();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Closing a project leaves the page untouched; any other action refreshes it and
            // resubscribes.
            if (action == "close")
                return;
            localize();
            bindControls();
            eventsOn();
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }


        private void localize(string Name = "")
        {
            // With no project open, headers, captions and the toggle keep their previous values.
            if (fileManager.isNotOpened)
                return;
            this.grpCustomer.Header = ZenbeRel.res.Str("Customer information");
            // The str* values on the project are shown as field captions, next to the controls
            // bound through DataContext.
            lblCustomerName.Text = table.project.strCustomerName;
            lblCustomerId.Text = table.project.strCustomerId;
            lblContractNumber.Text = table.project.strContractNumber;
            lblCustomerPhone.Text = table.project.strCustomerPhone;

            grpProject.Header = ZenbeRel.res.Str("Project information");
            lblProjectNumber.Text = table.project.strProjectNumber;
            lblProjectName.Text = table.project.strProjectName;
            lblProjectDate.Text = table.project.strProjectDate;
            lblColorCode.Text = table.project.strColorCode;
            lblListedBy.Text = table.project.strListedBy;
            lblQuotedBy.Text = table.project.strQuotedBy;
            lblPONumber.Text = table.project.strPONumber;

            grpShipping.Header = ZenbeRel.res.Str("Shipping details");
            lblShipToJobName.Text = table.project.strShipToJobName;
            lblShipToCustomerName.Text = table.project.strShipToCustomerName;
            lblShipToAddress.Text = table.project.strShipToAddress;
            lblShipToCityStateZip.Text = table.project.strShipToCityStateZip;
            lblSpecificLocation.Text = table.project.strSpecificLocation;
            lblPackaging.Text = table.project.strPackaging;

            grpNotes.Header = ZenbeRel.res.Str("Additional notes");
            lblNotes.Text = table.project.strPageNotes;
            lblOfficeNotes.Text = table.project.strOfficeNotes;

            grpOptions.Header = ZenbeRel.res.Str("Options");
            lblIncludeCapsPlugs.Text = ZenbeRel.res.Str("Include caps & plugs for pipes");
            lblIncludeCapsPlugs.ToolTip = btnIncludeCapsPlugs.ToolTip = ZenbeRel.res.Str("Include caps and plugs for pipes.");
            // The toggle state comes from the project row, not from the config value written on
            // click.
            btnIncludeCapsPlugs.Selected = table.project.IncludeCapsPlugs == "Y";
            lblCapsMinLen.Text = ZenbeRel.res.Str("Caps Min Len");
            lblCapsMinLen.ToolTip = valCapsMinLen.ToolTip = ZenbeRel.res.Str("The minimum length in inches for caps.");
            lblCapsMinLen.Visibility = valCapsMinLen.Visibility = btnIncludeCapsPlugs.Selected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;


        }
        private void bindControls()
        {
            // Without a loaded project row, the previous DataContext is kept.
            if (table.project == null || table.project.row == null)
                return;
            // Handlers are detached while the context is swapped and then reattached. This also
            // means bindControls leaves the page subscribed even if it was not before.
            eventsOff();
            // Clearing first forces every binding to refresh even when table.project is the same
            // object as before, since assigning the same reference does not update bindings.
            this.DataContext = null;
            this.DataContext = table.project;
            eventsOn();
        }
    }
}
