/*
 * Page for assigning a zone name and nozzle spray angles to the selector valve described by a
 * zoneInfo passed in as extra data. The constructor builds a table with one row per nozzle node
 * and binds it to the grid. On load the labels are localized and the zone combo is bound to the
 * zone info. Next writes each row's angle back by node, updates and re-reads the zone records,
 * then closes the wizard.
 */
using ControlLib;

using CleanAgentAssistant;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using CAA2.Testing;


namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page70_Zone_Nozzle.xaml
    /// </summary>
    public partial class Page70_Zone_Nozzle : Page
    {
        private DesignManagerData.SelneRix.zoneInfo zi;
        /// <summary>
		/// dt is the main dataTable for YOUR wizard page, it binds to the datagrid dgNozzle
		/// </summary>
		private DataTable dt = new DataTable();

        /// <summary>
        /// extraData must be a zoneInfo; a wrong type, or any exception while the table is built,
        /// shows a message and closes the wizard.
        /// </summary>
        public Page70_Zone_Nozzle(object extraData)
        {
            InitializeComponent();
            try
            {
                zi = (DesignManagerData.SelneRix.zoneInfo)extraData;
                buildDataTable();
            }
            catch(Exception ex)
            {
                MsgBox.Show(string.Format(res.Str("Page70_Zone_Nozzle open:{0}"), ex.Message), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                xWizardFrame.close();
                return;
            }
        }

        public void Page_Loaded(object sender, RoutedEventArgs e) //Initial starting point of the Page/Window
        {
            localize();

            //*********Remap all event handlers;  These should be attached ONLY when the panel is displayed;  To make sure the proper panel
            //Handles the event;
            eventsOn();

            Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page70_ZoneNozzle);
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();

            //Any Vinert Class event needs to turned on here;
            res.localizationEvent += localize;
            // The Next handler is attached only while the page is loaded and is removed in
            // eventsOff.
            btnNext.Click += BtnNext_Click;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
        }

        public void localize(string name = "")
        {
			DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Set zone and nozzles");
            lbl1.Text = res.Str("A zone with nozzles was found.");
            lbl2.Text = string.Format(res.Str("Select the zone name for the selector valve at node {0}"), zi.selectorNode);
			lblZone.Text = res.Str("Zone name");
			lbl3.Text = res.Str("The amount of agent discharged per nozzle is automatically calculated. The calculated amount may be adjusted in the tabular tab nozzle tab.");
			hdrNozzleId.Header = res.Str("Nozzle at Node");
            hdrSprayAngle.Header = res.Str("Spray Angle");
            // The combo lists every known zone and is then bound to the zoneName member of zi
            // through the helper.
            cmbZone.ItemsSource = xDesignManagerData.table.selneRix.allZones;
			CleanAgentAssistant.helpers.bind.toControl(cmbZone, zi, "zoneName");
        }

        private void buildDataTable()
        {
            // Each row keeps the node number beside its label, so Next can write the edited angle
            // back to the right node; for example, nozzles 12 and 15 give the rows "Nozzle at node
            // 12" and "Nozzle at node 15".
            dt = new DataTable();
            dt.Columns.Add("nozzle", typeof(string));
            dt.Columns.Add("spray", typeof(long));
            dt.Columns.Add("node", typeof(long));

            foreach (long nNode in zi.nozzles)
            {
                var r = dt.NewRow();
                r["nozzle"] = string.Format(res.Str("Nozzle at node {0}"), nNode);
                // Stored in a long column, so the grid edits the angle as a number.
                r["spray"]  = xDesignManagerData.table.nozzle.getSprayAngleForNode(nNode);
                r["node"]   = nNode;
                dt.Rows.Add(r);
            }
            dgNozzle.ItemsSource = dt.DefaultView;
        }

        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;
            // The (long) casts need every row's node and spray cells to hold a value; an empty
            // cell throws here.
            foreach (DataRow r in dt.Rows)
                xDesignManagerData.table.nozzle.updateAngle((long)r["node"], (long)r["spray"], "", "");
			// The selected zone is saved for this valve's selector node together with its nozzle
			// and node lists.
			xDesignManagerData.table.selneRix.update(cmbZone.SelectedValue, zi.selectorNode, zi.nozzles, zi.nodes);
            // Re-reading after the update refreshes the zone records, including the allZones list
            // this page binds to.
            xDesignManagerData.table.selneRix.read();
			// Closes only when a wizard window exists.
			if (DalsaVia.appInfo.CAAWizardWindow is not null)
			{
                xWizardFrame.close();
			}
        }
    }
}
