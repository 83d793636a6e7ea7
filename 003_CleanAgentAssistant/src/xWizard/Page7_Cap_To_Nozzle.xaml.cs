/*
 * Provides a dispatcher refresh helper, a shared nozzle record, and the page that assigns a found
 * nozzle or cap to a room and a spray angle. The page works from NozzleInfo.Info. Each Loaded
 * localizes, which rebuilds the zones, finds the nozzle's selector valve and zone, offers the
 * zone's rooms, and sets or offers the spray angle according to the nozzle type. Next splits the
 * chosen room into room and space, updates the zone, derives the part number and closes the
 * wizard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZenbeRel;

namespace xWizard
{
    public static class ExtensionMethods
    {
        private static readonly Action EmptyDelegate = delegate () { };

        /// <summary>
        /// Invoke is synchronous with an empty delegate at Render priority, so it returns only
        /// after the dispatcher has run the work already queued at that priority or higher.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
        }
    }

    /// <summary>
    /// Holds the nozzle the page handles. The page reads its node ids, part number, description and
    /// error texts, and writes back its room, space, room part, spray angle, diameter and part
    /// number.
    /// </summary>
    public class NozzleInfo
    {
        public long NozzleNodeId { get; set; }
        public long SprayAngle { get; set; }
        public long PartNumber { get; set; }
        public long Diameter { get; set; }
        public string RoomPart { get; set; }

        public string Room { get; internal set; }
        public string Space { get; internal set; }

        public long NozzleNode { get; set; }
        public long StartNode { get; set; }        

        public string Description { get; internal set; } = "";

        /// <summary>
        /// localize shows this in lblTip; when errorMessageSpray is not empty, it is also shown and
        /// the window is made taller.
        /// </summary>
        public string errorMessage = "";
        public string errorMessageSpray = "";

        public NozzleInfo()
        {

        }

        /// <summary>
        /// The single shared instance that Page7_Cap_To_Nozzle reads and updates; the page never
        /// creates another.
        /// </summary>
        public static NozzleInfo Info = new NozzleInfo();
    }

    /// <summary>
    /// Interaction logic for Page7_Cap_To_Nozzle.xaml
    /// </summary>
    public partial class Page7_Cap_To_Nozzle : Page
    {
        /// <summary>
        /// Both stay -1 until localize looks them up; BtnNext passes selectorValveId to the zone
        /// update.
        /// </summary>
        private long selectorValveId = -1;
        private long zoneId = -1;

        /// <summary>
        /// extraData is not used; the page works from NozzleInfo.Info instead.
        /// </summary>
        public Page7_Cap_To_Nozzle(object extraData)
        {
            InitializeComponent();
            bindControls();
        }

        /// <summary>
        /// Page loaded event.
        /// </summary>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page7_CapToNozzle);
        }

        /// <summary>
        /// Page unloaded.
        /// </summary>
        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Events on.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnLoc.MouseUp += BtnLoc_MouseUp;
        }

        /// <summary>
        /// Events off.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnLoc.MouseUp -= BtnLoc_MouseUp;
        }

        /// <summary>
        /// Zoom to Pipe node group in 3D model.
        /// </summary>
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            CleanAgentAssistant.helpers.IconToolBar.BtnDesign3d_MouseUp(null, null);
            // The pipe name joins the start and nozzle node ids with a dash; for example,
            // StartNode 12 and NozzleNode 15 give 12-15.
            string pipeName = NozzleInfo.Info.StartNode.ToString() + "-" + NozzleInfo.Info.NozzleNode.ToString();
            xDesignManagerData.table.pipe.ZoomToPipeInDesign3D(pipeName);
            DalsaVia.appInfo.CAAWizardWindow.Focus();
            DalsaVia.appInfo.CAAWizardWindow.Topmost = true;
        }

        /// <summary>
        /// Localize page.
        /// </summary>
        /// <param name="name"></param>
        public void localize(string name = "")
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Assign nozzle and set spray angle");
            this.lbl1.Text = string.Format(res.Str("A placed nozzle or cap was found at node: {0}."), NozzleInfo.Info.NozzleNode);
            this.lbl2.Text = res.Str("Enter values below to add or change nozzle specifications.");            
            this.lblRoom.Text = res.Str("Select the room / space for this nozzle");
            this.lblNozzleDescription.Text = NozzleInfo.Info.Description;            
            this.lblSpray.Text = res.Str("Select the spray angle for this room");
            this.lbl3.Text = res.Str("The amount of agent discharged per nozzle is automatically calculated. The calculated amount may be adjusted in the nozzle tab.");
            // The spray controls show only when PartNumber is 0, and the description only
            // otherwise; the nozzle-type branches below set cmbSpray's visibility again, so its
            // final state comes from them.
            this.lblSpray.Visibility = cmbSpray.Visibility = NozzleInfo.Info.PartNumber == 0 ? Visibility.Visible : Visibility.Collapsed;
            this.lblNozzleDescription.Visibility = NozzleInfo.Info.PartNumber != 0 ? Visibility.Visible : Visibility.Collapsed;

            // build zone list
            xDesignManagerData.table.selneRix.buildZones();

            // The lookup is chained: nozzle node to selector valve node, then valve node to zone
            // id, after buildZones has rebuilt the zones.
            selectorValveId = xDesignManagerData.table.selneRix.getSelectorValveNodeIdForNozzleId(NozzleInfo.Info.NozzleNode);
            zoneId = xDesignManagerData.table.selneRix.getZoneIdForSelectorValveNodeId(selectorValveId);

            // bind rooms to cmbRooms if more than one
            List<string> rooms;
            rooms = xDesignManagerData.table.room.allRoomPartsForZone(zoneId);
            // Expects at least one room for the zone; with an empty list, rooms[0] in the else
            // branch throws.
            if (rooms.Count > 1)
            {
                cmbRooms.Visibility = Visibility.Visible;
                lblRoom.Text = res.Str("Select the room / space for this nozzle");
                cmbRooms.ItemsSource = rooms;
                CleanAgentAssistant.helpers.bind.toControl(cmbRooms, NozzleInfo.Info, "RoomPart");

                // default to first room when none is set
                if (NozzleInfo.Info.RoomPart == null || NozzleInfo.Info.RoomPart == "")
                {
                    cmbRooms.SelectedIndex = 0;
                }
                else
                {
                    cmbRooms.SelectedItem = NozzleInfo.Info.RoomPart;
                }
            }
            else
            {
                cmbRooms.Visibility = Visibility.Collapsed;
                this.lblRoom.Text = string.Format(res.Str("The room/space for this nozzle is {0}"), rooms[0]);
                // BtnNext reads the room from cmbRooms.SelectedValue in both branches; RoomPart is
                // set directly here because this branch makes no binding.
                cmbRooms.SelectedValue = rooms[0];

                NozzleInfo.Info.RoomPart = rooms[0];
            }

            // Fixed-angle nozzles (DCM, VN360, VN180) hide the spray combo and force the angle;
            // lbl2 stays visible only when there is a room to choose.
            if (SystemConfiguration.Nozzle.isDCMNozzle)
            {
                cmbSpray.Visibility = Visibility.Collapsed;
                this.lblSpray.Text = res.Str("Using DCM 360 spray angle");
                lbl2.Visibility = (rooms.Count > 1) ? Visibility.Visible : Visibility.Collapsed;
                NozzleInfo.Info.SprayAngle = 360;
            }
            else if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.VN360)
            {
                cmbSpray.Visibility = Visibility.Collapsed;
                this.lblSpray.Text = res.Str("Using VN 360 spray angle");
                lbl2.Visibility = (rooms.Count > 1) ? Visibility.Visible : Visibility.Collapsed;
                NozzleInfo.Info.SprayAngle = 360;
            }
            else if (SystemConfiguration.Nozzle.currentNozzleInfo.NozzleId == SystemConfiguration.Nozzle.eNozzle.VN180)
            {
                cmbSpray.Visibility = Visibility.Collapsed;
                this.lblSpray.Text = res.Str("Using VN 180 spray angle");
                lbl2.Visibility = (rooms.Count > 1) ? Visibility.Visible : Visibility.Collapsed;
                NozzleInfo.Info.SprayAngle = 180;
            }
            else
            {
                cmbSpray.Visibility = Visibility.Visible;
                // Other nozzles choose between 360 and 180; index 1 is selected only for a stored
                // 180, so a default 0 or any other value starts at 360.
                cmbSpray.ItemsSource = new long[] { 360, 180 };
                CleanAgentAssistant.helpers.bind.toControl(this.cmbSpray, NozzleInfo.Info, "SprayAngle");
                cmbSpray.SelectedIndex = (NozzleInfo.Info.SprayAngle == 180) ? 1 : 0;
                lblSpray.Text = res.Str("Select a nozzle spray angle ");
            }

            lblTip.Text = NozzleInfo.Info.errorMessage;

            if (NozzleInfo.Info.errorMessageSpray == "")
            {
                errorMessageSpray.Visibility = Visibility.Collapsed;
                // The window is 300 high without a spray error and 350 high with one.
                DalsaVia.appInfo.CAAWizardWindow.Height = 300;
            }
            else
            {
                errorMessageSpray.Visibility = Visibility.Visible;
                this.errorMessageSpray.Text = NozzleInfo.Info.errorMessageSpray;
                DalsaVia.appInfo.CAAWizardWindow.Height = 350;
            }

            // The locate button appears only outside Revit.
            if (!DalsaVia.appInfo.isRevit)
            {
                this.btnLoc.ImageSource = res.imageSource("showMe");
                this.btnLoc.ImageSourceHover = res.imageSource("showMe_H");
                this.btnLoc.Visibility = Visibility.Visible;
            }
            else
            {
                this.btnLoc.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Bind controls.
        /// </summary>
        private void bindControls()
        {

        }

        /// <summary>
        /// Navigate to next page.
        /// </summary>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            this.btnNext.Selected = false;
            // Room parts take the form room|space, so "Lab|North" gives Room Lab and Space North;
            // anything that doesn't split into exactly two parts becomes Invalid and room.
            string[] s = ((string)cmbRooms.SelectedValue).Split('|');
            if (s.Length != 2) s = new string[] { "Invalid", "room" };
            NozzleInfo.Info.Room = s[0];
            NozzleInfo.Info.Space = s[1];
            // Only the room name, not the space, goes to the zone update, together with the valve
            // and the nozzle node.
            xDesignManagerData.table.selneRix.update(s[0], selectorValveId, NozzleInfo.Info.NozzleNode);
            // The diameter is looked up from NozzleNodeId only on desktop; otherwise the part
            // number uses the Diameter already stored.
            if (DalsaVia.appInfo.isDesktop)
            {
                NozzleInfo.Info.Diameter = xDesignManagerData.table.pipe.getNozzlePipeDiameter(NozzleInfo.Info.NozzleNodeId);
            }
            // The part number depends on the final spray angle and diameter, so it must come after
            // both are set.
            NozzleInfo.Info.PartNumber = xDesignManagerData.table.nozzleType.getPartNumber(NozzleInfo.Info.SprayAngle, NozzleInfo.Info.Diameter);
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                xWizardFrame.close();
            }
        }
    }
}
