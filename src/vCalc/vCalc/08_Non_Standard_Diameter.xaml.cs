/*
 * Lists the pipe diameters in table.sizes.diameterMap that have no standard size, or every
 * diameter when the constructor gets a non-null argument, and lets the user pick a standard size
 * for each row from a grid combo box. A pick writes the new SizeId straight into diameterMap and
 * then raises the static page08CellChanged event, so every subscribed page refreshes its grid. The
 * changingCell flag is set only while that event is raised, and it tells the raising page to
 * rebind its existing DataTable instead of rebuilding it. The subscription is added in the
 * constructor and on Loaded, and removed on Unloaded. The Next button moves on to the mappings
 * page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using configNameSpace;
using vCalcData;
using BelsaVia;
using ZenbeRel;

namespace vCalc
{
    public partial class Page08_NonStandardDiameter : Page
    {
        /// <summary>
        /// Set once in the constructor. When true, the grid also lists diameters that already have
        /// a size.
        /// </summary>
        private readonly bool showAll;
        private DataTable dt;
        readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Dictionary<double, long> diameterMapOnlyBad = new Dictionary<double, long>();
        /// <summary>
        /// True only while this instance is raising page08CellChanged. The handler reads it to
        /// decide whether to rebuild.
        /// </summary>
        private bool changingCell;

        public delegate void page08CellChangedEventDelegate();

        /// <summary>
        /// Static event: every loaded page instance is subscribed, so a change on one page
        /// refreshes the grid of every instance still attached.
        /// </summary>
        public static event page08CellChangedEventDelegate page08CellChanged;

        public Page08_NonStandardDiameter(object obj = null)
        {
            // The argument's value is never read. Only whether it is null matters.
            if (obj != null) { showAll = true; }
            InitializeComponent();

            localize();
            eventsOn();
            // A static event keeps a reference to each handler. Without this, an unloaded page
            // would still be refreshed and would stay reachable.
            Unloaded += (s, e) => { page08CellChanged -= Page08_NonStandardDiameter_page08CellChanged; };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            mainForm.Width = 400;
            mainForm.Height = 400;

            reloadDataGrid();

            bind();
            // Removing before adding is a no-op if the handler is absent. This leaves exactly one
            // subscription per instance even though the constructor already subscribed, so each
            // change refreshes this page once.
            page08CellChanged -= Page08_NonStandardDiameter_page08CellChanged;
            page08CellChanged += Page08_NonStandardDiameter_page08CellChanged;
        }

        private void eventsOn()
        {
            // Detaching first means repeated calls leave a single handler on each event.
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            // This subscription is removed when the page unloads and restored when it loads
            // again.
            page08CellChanged += Page08_NonStandardDiameter_page08CellChanged;
        }

        private void Page08_NonStandardDiameter_page08CellChanged()
        {
            // The page that made the change rebinds its DataTable, whose edited row already holds
            // the new name; other pages rebuild theirs from diameterMap.
            reloadDataGrid(!changingCell);
        }

        /// <summary>
        /// Runs in the constructor, on every load and whenever res.localizationEvent fires. The
        /// headers append the inch unit label from ConvertMetricImperial.strInch.
        /// </summary>
        private void localize(string name = "")
        {
            mainForm.wTitle.Text = res.Str("Resolve Non-Standard Diameters");
            btnNext.Text = res.Str("Map Pipe");

            hdrBadDia.Header = res.Str("Non-Standard Diameter ") + "[ " + ConvertMetricImperial.strInch + " ]";
            hdrDia.Header = res.Str("Standard Diameter ") + "[ " + ConvertMetricImperial.strInch + " ]";
            lblMsg.Text = res.Str("Pipes were found with non-standard diameters. Select the diameter to use when importing pipe");
        }

        private void bind()
        {

        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // If unmapped diameters remain, answering No keeps the user on this page. Answering
            // Yes continues to the mappings page.
            if (table.sizes.unMappedDiametersExist)
            {
                if (MsgBox.Show(string.Format(res.Str("Non-standard diameters still exist.{0}{0} Click Yes to continue, and pipes will non-standard diameters will not be imported.{0}{0} Click No to resolve the non-standard  diameters"), Environment.NewLine),
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.No)
                {
                    return;
                }
            }

            // The wizard window is created on demand when none exists, then sent to the mappings
            // page.
            if (DalsaVia.appInfo.wizardWindow == null)
            {
                DalsaVia.appInfo.wizardWindow = new vWizard();
            }

            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p07_Mappings);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// With rebuild true, a new DataTable is built from diameterMap; with false, the current dt
        /// is reused. Either way ItemsSource is cleared and reassigned, so the grid rebinds even
        /// when the same view is assigned again.
        /// </summary>
        private void reloadDataGrid(bool rebuild = true)
        {
            if (rebuild)
            {
                dt = new DataTable();
                dt.Columns.Add("loc_image");
                // bad_diameter holds the converted value for display. bad_diameter_unchanged keeps
                // the raw map key, which is used later to look the entry up again.
                dt.Columns.Add("bad_diameter", typeof(System.Double));
                dt.Columns.Add("diameter_name");
                dt.Columns.Add("bad_diameter_unchanged", typeof(System.Double));
                dt.Columns.Add("element_id", typeof(System.Int64));

                foreach (double key in table.sizes.diameterMap.Keys)
                {
                    long sizeId = table.sizes.diameterMap[key].SizeId;

                    // Any SizeId above zero counts as mapped. Example: keys 4.0 with SizeId 12 and
                    // 3.9 with SizeId 0 give one row, for 3.9, unless showAll is set.
                    if (sizeId > 0 && !showAll) { continue; }

                    DataRow dr = dt.NewRow();

                    dr["bad_diameter"] = ConvertMetricImperial.InchtoMm(key);
                    dr["bad_diameter_unchanged"] = key;
                    dr["diameter_name"] = table.sizes.getName(sizeId);
                    dr["loc_image"] = configCommon.showMePng;
                    dr["element_id"] = table.sizes.diameterMap[key].ElementId;

                    dt.Rows.Add(dr);
                }
            }

            dgvDiameter.ItemsSource = null;
            dgvDiameter.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// Runs only when a project is open and the combo box has a row recorded by
        /// GridComboBox_popupOpen.
        /// </summary>
        private void GridComboBox_valueChanged(object sender)
        {
            try
            {
                if (!vCalc.helpers.fileManager.projectIsOpen) { return; }

                ControlLib.GridComboBox cb = ((ControlLib.GridComboBox)sender);

                DataRowView dataRow = cb.callingDataRow;

                if (dataRow == null) { return; }

                string gcbName = cb.Name;

                if (gcbName == "diameter_name")
                {
                    // The raw key indexes diameterMap. The converted display value would not match
                    // any key.
                    double diameter = (double)dataRow["bad_diameter_unchanged"];
                    long newDiameterId = cb.selection.Key;

                    // Updates the shared map entry and the grid cell together, so the edited row
                    // already shows the new name when the refresh arrives.
                    table.sizes.diameterMap[diameter].SizeId = newDiameterId;
                    dataRow["diameter_name"] = cb.selection.Value;

                    // The finally block resets the flag even if a handler throws. That exception
                    // then reaches the catch below.
                    changingCell = true;
                    try { page08CellChanged?.Invoke(); } finally { changingCell = false; }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed. Updates already made to the
                // map or row stay as they are.
                log.warn(log.eApp.Revit, "Page08_NonStandardDiameter GridComboBox_valueChanged " + ex.Message);
            }
        }

        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            ControlLib.GridComboBox cb = (ControlLib.GridComboBox)sender;

            // Records the current row on the combo box so that GridComboBox_valueChanged knows
            // which row to update.
            cb.callingDataRow = (DataRowView)dgvDiameter.CurrentItem;

            string gcbName = cb.Name;

            if (gcbName == "diameter_name")
            {
                dataGrid.ItemsSource = table.sizes.readForPopupD();
            }

            DataRowView dataRow = (DataRowView)dgvDiameter.CurrentItem;

            // CurrentItem can be null when no row is current. Casting null succeeds, so the
            // null-conditional call skips BeginEdit.
            dataRow?.BeginEdit();
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Needs a valid current cell with a column before it reads element_id from the current
            // row and passes it to showMe.
            if (!dgvDiameter.CurrentCell.IsValid) { return; }

            if (dgvDiameter.CurrentCell.Column == null) { return; }

            long elementId = (long)((System.Data.DataRowView)dgvDiameter.CurrentItem).Row["element_id"];

            RevitCmdNameSpace.HACommands.showMe(elementId);
        }
    }
}
