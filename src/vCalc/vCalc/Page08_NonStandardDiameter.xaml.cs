/*
 * Lists pipe diameters from the shared size table that have no size assigned, or every diameter
 * when the page is built with a non-null argument, and lets the user pick a standard size for each
 * row through a grid combo box. A pick writes the size id back into
 * vCalcData.table.sizes.diameterMap and raises the static page08CellChanged event, whose handler
 * reloads the grid; the changingCell flag makes that reload rebind the existing table instead of
 * rebuilding it. The Next button warns while unmapped diameters remain, then sends the wizard to
 * the mappings page, and the locate icon shows the row's element.
 */
using Autodesk.Revit.DB;
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaVia;
using BelsaVia;
using ZenbeRel;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page08_NonStandardDiameter.xaml
    /// </summary>
    public partial class Page08_NonStandardDiameter : Page
    {
        /// <summary>
        /// Set only when the constructor receives a non-null argument; it makes reloadDataGrid list
        /// diameters that already have a size as well as unmapped ones.
        /// </summary>
        private bool showAll;
        /// <summary>
        /// Table behind the grid, replaced on every rebuild and reused as is when reloadDataGrid is
        /// called with false.
        /// </summary>
        private System.Data.DataTable dt;
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;


        public delegate void page08CellChangedEventDelegate();
        /// <summary>
        /// Static, so a subscription holds the page alive; it is removed on Unloaded and re-added
        /// on Loaded.
        /// </summary>
        public static event page08CellChangedEventDelegate page08CellChanged;

        public Dictionary<double, long> diameterMapOnlyBad = new Dictionary<double, long>();
        /// <summary>
        /// True only while GridComboBox_valueChanged raises page08CellChanged, so this page's own
        /// handler rebinds rather than rebuilds.
        /// </summary>
        private bool changingCell;

        public Page08_NonStandardDiameter(object obj = null)
        {
            if (obj != null) { showAll = true; }
            this.InitializeComponent();
            localize();
            eventsOn();
            // Without this removal, an unloaded page would stay referenced by the static event and
            // keep reloading its grid.
            this.Unloaded += (s, e) => { page08CellChanged -= page08CellChangedEvent; };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            mainForm.Width = 400;
            mainForm.Height = 400;
            reloadDataGrid(true);
            bind();
            // The constructor already subscribed through eventsOn; removing before adding leaves
            // exactly one subscription however often Loaded fires.
            page08CellChanged -= page08CellChangedEvent;
            page08CellChanged += page08CellChangedEvent;
        }
        private void eventsOn()
        {
            // Removing first keeps a second call from attaching duplicate handlers.
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            this.btnNext.Click -= BtnNext_Click;

            res.localizationEvent += new res.localizationEventDelegate(localize);
            this.btnNext.Click += new System.EventHandler(this.BtnNext_Click);

            // This subscription is removed when the page unloads and restored when it loads
            // again.
            page08CellChanged += new page08CellChangedEventDelegate(page08CellChangedEvent);
        }
        private void page08CellChangedEvent()
        {
            // A change made through this page's combo box (changingCell true) only rebinds the
            // current table; any other raise rebuilds it from diameterMap.
            reloadDataGrid(!changingCell);
        }
        void localize(string name = "")
        {
            mainForm.wTitle.Text = res.Str("Resolve Non-Standard Diameters");

            this.btnNext.Text = res.Str("Map Pipe");
            this.hdrBadDia.Header = res.Str("Non-Standard Diameter ") + "[ " + ConvertMetricImperial.strInch + " ]";
            this.hdrDia.Header = res.Str("Standard Diameter ") + "[ " + ConvertMetricImperial.strInch + " ]";
            this.lblMsg.Text = res.Str("Pipes were found with non-standard diameters. Select the diameter to use when importing pipe");
            
            
        }
        void bind()
        {
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Choosing No returns to this page to keep resolving; Yes falls through to the
            // mappings page.
            if (vCalcData.table.sizes.unMappedDiametersExist)
            {
                if (MsgBox.Show(String.Format(res.Str("Non-standard diameters still exist.{0}{0} Click Yes to continue, and pipes will non-standard diameters will not be imported.{0}{0} Click No to resolve the non-standard  diameters"), Environment.NewLine),
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No) { return; }
            }
            // A wizard window is created only if none exists yet.
            if (appInfo.wizardWindow == null)
            {
                appInfo.wizardWindow = new vWizard();
            }
            appInfo.wizardWindow.goToPage(vWizard.PageId.p07_Mappings);
            appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// With rebuild true, builds a new table from diameterMap; with false, reuses dt, which
        /// must already have been built or DefaultView throws NullReferenceException.
        /// </summary>
        void reloadDataGrid(bool rebuild = true)
        {
            if (rebuild)
            {
                dt = new System.Data.DataTable();
                dt.Columns.Add("loc_image", typeof(string));

                dt.Columns.Add("bad_diameter", typeof(double)); // converted to mm
                dt.Columns.Add("diameter_name", typeof(string));
                // Holds the original dictionary key, which valueChanged needs because the
                // converted value would not match any key in diameterMap.
                dt.Columns.Add("bad_diameter_unchanged", typeof(double)); // unchanged in inches
                dt.Columns.Add("element_id", typeof(long));

                foreach (double d in vCalcData.table.sizes.diameterMap.Keys)
                {
                    long id = vCalcData.table.sizes.diameterMap[d].SizeId;
                    // A SizeId of zero or less marks a diameter with no standard size assigned.
                    if (id <= 0 || showAll)                    {
                        DataRow dr = dt.NewRow();
                        dr["bad_diameter"] = ConvertMetricImperial.InchtoMm(d);
                        dr["bad_diameter_unchanged"] = d;
                        dr["diameter_name"] = vCalcData.table.sizes.getName(id);
                        dr["loc_image"] = configNameSpace.configCommon.showMePng;
                        dr["element_id"] = vCalcData.table.sizes.diameterMap[d].ElementId;
                        dt.Rows.Add(dr);
                    }
                }
            }
            // Clearing first forces the grid to rebind even when the same view is assigned again.
            dgvDiameter.ItemsSource = null;
            dgvDiameter.ItemsSource = dt.DefaultView;
        }
        private void GridComboBox_valueChanged(object sender)
        {
            try
            {
                // Selections are ignored when no project is open.
                if (!vCalc.helpers.fileManager.projectIsOpen) { return; }
                GridComboBox gc = (GridComboBox)sender;
                DataRowView dr = gc.callingDataRow;
                // callingDataRow is set in GridComboBox_popupOpen and is null when no grid row was
                // current then.
                if (dr == null) { return; }
                if (gc.Name == "diameter_name")
                {
                    double diameterIn = (double)dr["bad_diameter_unchanged"];
                    // The selection must be a KeyValuePair<long, string>; any other type throws
                    // InvalidCastException, which the catch below only logs.
                    long id = ((KeyValuePair<long, string>)gc.selection).Key;
                    vCalcData.table.sizes.diameterMap[diameterIn].SizeId = id;                    

                    dr["diameter_name"] = ((KeyValuePair<long, string>)gc.selection).Value;
                    changingCell = true;
                    // The finally resets the flag even if a subscriber throws, so later raises
                    // rebuild again.
                    try { page08CellChanged?.Invoke(); } finally { changingCell = false; }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and not rethrown; a SizeId written before the
                // failure stays in place.
                log.warn(log.eApp.wizardRevit, "Page08_NonStandardDiameter GridComboBox_valueChanged " + ex.Message);
            }
        }
        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            GridComboBox gc = (GridComboBox)sender;
            // The row is captured when the popup opens, because the value-changed callback
            // receives only the combo box.
            gc.callingDataRow = (DataRowView)dgvDiameter.CurrentItem; // for use in valueChanged above

            if (gc.Name == "diameter_name")
            {
                dataGrid.ItemsSource = vCalcData.table.sizes.readForPopupD();
            }
            //refresh the datagrid
            DataRowView C = (DataRowView)dgvDiameter.CurrentItem;
            if (C != null) { C.BeginEdit(); }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks with no valid current cell or column are ignored, so CurrentItem is not read
            // without a selected cell.
            if(dgvDiameter.CurrentCell.IsValid == false) { return; }
            if (dgvDiameter.CurrentCell.Column == null)  { return; }

            RevitCmdNameSpace.HACommands.showMe((long)((DataRowView)dgvDiameter.CurrentItem).Row["element_id"], 2);
        }
    }
}
