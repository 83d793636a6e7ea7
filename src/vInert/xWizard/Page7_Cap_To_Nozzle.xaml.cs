/*
 * Shows a wizard page for a nozzle or cap found at a node and records the user's room and
 * spray-angle choices in the shared NozzleInfo.Info object. localize does most of the work: it
 * resolves the node's selector valve and zone, lists the zone's rooms, fixes or offers the spray
 * angle by nozzle type, and sizes the window to fit any spray error text. The Next handler uses
 * the selector valve id stored by localize, so localize must run first. It splits the chosen room
 * into room and space, updates the selector valve assignment, derives the part number and closes
 * the wizard. Handlers are attached on load and detached on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Collections.Generic;
using configNameSpace;
using CleanAgentAssistant.helpers;
using ComboBox = System.Windows.Controls.ComboBox;
using CAA2.Testing;


namespace xWizard
{
    public partial class Page7_Cap_To_Nozzle : Page
    {
        /// <summary>
        /// Both stay -1 until localize resolves them; BtnNext_Click passes selectorValveId to
        /// update, so Next depends on localize having run on load.
        /// </summary>
        long selectorValveId = -1, zoneId = -1;

        public Page7_Cap_To_Nozzle(object extraData)
        {
            InitializeComponent();
            bindControls();
        }

        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            // eventsOn detaches before attaching, so loading the page twice does not leave each
            // handler subscribed twice.
            eventsOn();
            Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page7_CapToNozzle);
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnLoc.MouseUp += BtnLoc_MouseUp;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnLoc.MouseUp -= BtnLoc_MouseUp;
        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {

            // Switches to the 3D view before zooming, so the zoom acts on that view.
            IconToolBar.BtnDesign3d_MouseUp(null, null);

            // The pipe key is the start node and the nozzle node joined by a hyphen; for example,
            // nodes 12 and 15 give "12-15".
            string s = NozzleInfo.Info.StartNode.ToString() + "-" + NozzleInfo.Info.NozzleNode.ToString();
            xDesignManagerData.table.pipe.ZoomToPipeInDesign3D(s);

            //Bring the Wizard back to the top
            DalsaVia.appInfo.CAAWizardWindow.Focus();

            // The wizard is refocused and set topmost after the 3D view opens, so it stays in
            // front of that view.
            DalsaVia.appInfo.CAAWizardWindow.Topmost = true;
        }
        
        public void localize(string name = "")
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Assign nozzle and set spray angle");
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            lbl1.Text = string.Format(ZenbeRel.res.Str("A placed nozzle or cap was found at node: {0}."),NozzleInfo.Info.NozzleNode);
            lbl2.Text = ZenbeRel.res.Str("Enter values below to add or change nozzle specifications.");

            lblRoom.Text = ZenbeRel.res.Str("Select the room / space for this nozzle");
            lblNozzleDescription.Text =  NozzleInfo.Info.Description;

            lblSpray.Text = ZenbeRel.res.Str("Select the spray angle for this room");


            lbl3.Text = ZenbeRel.res.Str("The amount of agent discharged per nozzle is automatically calculated. The calculated amount may be adjusted in the nozzle tab.");

            // A part number of 0 shows the spray selector and hides the description; any other
            // part number does the reverse.
            lblSpray.Visibility = cmbSpray.Visibility = NozzleInfo.Info.PartNumber == 0 ? Visibility.Visible : Visibility.Collapsed;
            lblNozzleDescription.Visibility = NozzleInfo.Info.PartNumber != 0 ? Visibility.Visible : Visibility.Collapsed;

            
            // Zones are rebuilt first, so the selector valve and zone lookups below use current
            // data.
            xDesignManagerData.table.selneRix.buildZones();

            // The lookups chain from nozzle node to selector valve to zone, and the zone then
            // selects the rooms offered.
            selectorValveId = xDesignManagerData.table.selneRix.getSelectorValveNodeIdForNozzleId(NozzleInfo.Info.NozzleNode);
            zoneId = xDesignManagerData.table.selneRix.getZoneIdForSelectorValveNodeId(selectorValveId);

            List<string> rooms = null;
            rooms = xDesignManagerData.table.room.allRoomPartsForZone(zoneId);

            // With one room or fewer the else branch uses the first room, or an empty name when
            // the zone has no rooms.
            if (rooms.Count > 1)
            {
                cmbRooms.Visibility = Visibility.Visible;
                lblRoom.Text = ZenbeRel.res.Str("Select the room / space for this nozzle");
                cmbRooms.ItemsSource = rooms;
                // After binding, an empty or null RoomPart selects the first room; otherwise the
                // stored room is reselected.
                bind.toControl(cmbRooms, NozzleInfo.Info, "RoomPart");
                if (NozzleInfo.Info.RoomPart == null || NozzleInfo.Info.RoomPart == "")
                    cmbRooms.SelectedIndex = 0;
                else
                    cmbRooms.SelectedItem = NozzleInfo.Info.RoomPart;
            }
            else
            {
                cmbRooms.Visibility = Visibility.Collapsed;
                string room = rooms.Count > 0 ? rooms[0] : "";
                lblRoom.Text = string.Format(ZenbeRel.res.Str("The room/space for this nozzle is {0}"), room);
                cmbRooms.SelectedValue = room;
                // RoomPart takes the single room, or an empty string, so the stored value matches
                // the label.
                NozzleInfo.Info.RoomPart = room;
            }

            // DCM and VN 360 nozzles fix the angle at 360 and VN at 180, with the combo hidden.
            // lbl2 then shows only when there is a room to choose.
            if (SystemConfiguration.Nozzle.isDCMNozzle)
            {
                cmbSpray.Visibility = Visibility.Collapsed;
                lblSpray.Text = ZenbeRel.res.Str("Using DCM 360 spray angle");
                lbl2.Visibility = rooms.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                NozzleInfo.Info.SprayAngle = 360;
            }
            else if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.VN360)
            {
                cmbSpray.Visibility = Visibility.Collapsed;
                lblSpray.Text = ZenbeRel.res.Str("Using VN 360 spray angle");
                lbl2.Visibility = rooms.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                NozzleInfo.Info.SprayAngle = 360;
            }
            else if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.VN)
            {
                cmbSpray.Visibility = Visibility.Collapsed;
                lblSpray.Text = ZenbeRel.res.Str("Using VN 180 spray angle");
                lbl2.Visibility = rooms.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                NozzleInfo.Info.SprayAngle = 180;
            }
            else
            {
                cmbSpray.Visibility = NozzleInfo.Info.PartNumber == 0 ? Visibility.Visible : Visibility.Collapsed;
                cmbSpray.ItemsSource = new long[] { 360, 180 };
                bind.toControl(cmbSpray, NozzleInfo.Info, "SprayAngle");
                //The above bind and this one should keep the combo and actual be the same.
                cmbSpray.SelectedIndex = NozzleInfo.Info.SprayAngle == 180 ? cmbSpray.SelectedIndex = 1 : cmbSpray.SelectedIndex = 0;
                lblSpray.Text = ZenbeRel.res.Str("Select a nozzle spray angle ");
            }

            lblTip.Text = NozzleInfo.Info.errorMessage;
            // With no spray error, the error text is hidden and the window is 300 high; otherwise
            // it is shown and the window grows to 350.
            if (NozzleInfo.Info.errorMessageSpray == "")
            {
                errorMessageSpray.Visibility = Visibility.Collapsed;
                DalsaVia.appInfo.CAAWizardWindow.Height =300;
            }
            else
            {
                errorMessageSpray.Visibility = Visibility.Visible;
                errorMessageSpray.Text = NozzleInfo.Info.errorMessageSpray;
                DalsaVia.appInfo.CAAWizardWindow.Height = 350;
            }
            // The locate button shows only outside Revit.
            if (!DalsaVia.appInfo.isRevit)
            {
                btnLoc.ImageSource = ZenbeRel.res.imageSource("showMe");
                btnLoc.ImageSourceHover = ZenbeRel.res.imageSource("showMe_H");
                btnLoc.Visibility = Visibility.Visible;
            }
            else
                btnLoc.Visibility = Visibility.Collapsed;
        }

        private void bindControls()
        {

            
        }



        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;
            // The room value is expected as "room|space"; for example, "Lab|North" gives room Lab
            // and space North. Any value that does not split into exactly two parts becomes
            // "Invalid" and "room".
            string[] s = ((string)cmbRooms.SelectedValue).Split('|');
            if (s.Length != 2) s = new[] { "Invalid", "room" };

            NozzleInfo.Info.Room =s[0];
            NozzleInfo.Info.Space = s[1];
            // Uses the selector valve id found in localize to record the room for this nozzle
            // node.
            xDesignManagerData.table.selneRix.update(s[0], selectorValveId, NozzleInfo.Info.NozzleNode);
            // On desktop, the diameter is read from the pipe at the nozzle; elsewhere the existing
            // Diameter is kept.
            if (DalsaVia.appInfo.isDesktop)
                NozzleInfo.Info.Diameter = xDesignManagerData.table.pipe.getNozzlePipeDiameter(NozzleInfo.Info.NozzleNodeId);

            // Spray angle and diameter must both be set before this point, because together they
            // select the part number.
            NozzleInfo.Info.PartNumber = xDesignManagerData.table.nozzleType.getPartNumber(NozzleInfo.Info.SprayAngle, NozzleInfo.Info.Diameter);

            // The wizard is closed only when its window exists.
            if (DalsaVia.appInfo.CAAWizardWindow != null)
                xWizardFrame.close();
        }
    }
}
