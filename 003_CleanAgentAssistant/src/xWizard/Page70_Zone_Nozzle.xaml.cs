/*
 * Lets the user pick the zone name for a selector valve and set the spray angle of each nozzle in
 * it, for the zone info passed in as extra data. The constructor casts that data and fills a
 * DataTable with one row per nozzle node, which the grid edits through its default view; if either
 * step throws, the error is shown and the wizard closes. Next writes the angles and the zone back,
 * re-reads the zone table and closes the wizard.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using ZenbeRel;

namespace xWizard
{
    /// <summary>
    /// A list of spray angles that starts with 180 and then 360.
    /// </summary>
    public class SprayList : List<long>
    {
        public SprayList()
        {
            this.Add(180);
            this.Add(360);
        }
    }

    /// <summary>
    /// Interaction logic for Page70_Zone_Nozzle.xaml
    /// </summary>
    public partial class Page70_Zone_Nozzle : Page
    {
        /// <summary>
        /// The zone being edited, taken from the constructor's extraData; localize binds the combo
        /// to it and BtnNext saves it.
        /// </summary>
        private DesignManagerData.SelneRix.zoneInfo zi;
        private DataTable dt = new DataTable();

        public Page70_Zone_Nozzle(object extraData)
        {
            InitializeComponent();
            try
            {
                // If extraData is null or of the wrong type, this line or buildDataTable throws,
                // and in either case the catch below reports the error and closes the wizard.
                zi = (DesignManagerData.SelneRix.zoneInfo)extraData;
                buildDataTable();
            }
            catch (Exception ex)
            {
                BelsaVia.MsgBox.Show(string.Format(res.Str("Page70_Zone_Nozzle open:{0}"), ex.Message), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                xWizardFrame.close();
            }
        }

        /// <summary>
        /// Page loaded.
        /// </summary>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page70_ZoneNozzle);
        }

        /// <summary>
        /// Page unloaded.
        /// </summary>
        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Event on.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            this.btnNext.Click += BtnNext_Click;
        }

        /// <summary>
        /// Event off.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            this.btnNext.Click -= BtnNext_Click;
        }

        /// <summary>
        /// Localize page content.
        /// </summary>
        /// <param name="name"></param>
        public void localize(string name = "")
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Set zone and nozzles");
            this.lbl1.Text = res.Str("A zone with nozzles was found.");
            this.lbl2.Text = string.Format(res.Str("Select the zone name for the selector valve at node {0}"), zi.selectorNode);
            this.lblZone.Text = res.Str("Zone name");
            this.lbl3.Text = res.Str("The amount of agent discharged per nozzle is automatically calculated. The calculated amount may be adjusted in the tabular tab nozzle tab.");
            this.hdrNozzleId.Header = res.Str(@"Nozzle at Node");
            this.hdrSprayAngle.Header = res.Str(@"Spray Angle");

            // Runs on every localize call, so a language change also reassigns the zone list and
            // rebinds the combo to zi.zoneName.
            this.cmbZone.ItemsSource = xDesignManagerData.table.selneRix.allZones;
            CleanAgentAssistant.helpers.bind.toControl(this.cmbZone, zi, "zoneName");
        }

        /// <summary>
        /// Create nozzle info data table.
        /// </summary>
        private void buildDataTable()
        {
            // Rows follow the order of zi.nozzles, one per node; for nodes 5 and 9 the grid shows
            // two rows, each with its spray column starting from that node's stored angle.
            dt = new DataTable();
            dt.Columns.Add("nozzle", typeof(string));
            dt.Columns.Add("spray", typeof(long));
            dt.Columns.Add("node", typeof(long));

            foreach (long nodeId in zi.nozzles)
            {
                DataRow dr = dt.NewRow();
                dr["nozzle"] = string.Format(res.Str("Nozzle at node {0}"), nodeId);
                dr["spray"] = xDesignManagerData.table.nozzle.getSprayAngleForNode(nodeId);
                dr["node"] = nodeId;
                dt.Rows.Add(dr);
            }

            // Binding the DefaultView lets edits made in the grid change the rows of dt, which
            // BtnNext reads later.
            this.dgNozzle.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// Next button clicked.
        /// </summary>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            this.btnNext.Selected = false;
            // The spray and node columns are typed long, so these unboxing casts match the stored
            // values; each row writes its angle back with empty trailing arguments.
            foreach (DataRow dr in dt.Rows)
                xDesignManagerData.table.nozzle.updateAngle((long)dr["node"], (long)dr["spray"], "", "");
            // The zone name comes from zi.zoneName, which the combo's SelectedValue is bound to;
            // update only changes a zone that already has that name.
            xDesignManagerData.table.selneRix.update(zi.zoneName, zi.selectorNode, zi.nozzles, zi.nodes);
            // Re-reads the zone table after the update, so later readers see the saved zone.
            xDesignManagerData.table.selneRix.read();

            // Closes the wizard only if its window still exists.
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                xWizardFrame.close();
            }
        }
    }
}
