/*
 * Lists pipe lengths before and after peaking for one peaked design area, and applies the peaked
 * lengths on request. The combo is filled with the design areas that readPeaked reports. Choosing
 * an area reads its peaked results into the grid. Apply writes that area's results, re-reads the
 * pipes table and closes the wizard; Cancel only closes it. The localization subscription is added
 * on each load and removed on each unload.
 */
using System;
using BelsaVia;
using System.Windows.Controls;
using System.Windows;

namespace vCalc
{
    public partial class Page16_PeakPost : Page
    {
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page16_PeakPost()
        {
            InitializeComponent();
            DataContext = vCalcData.table.projectInformation;
            eventsOn();
        }

        #region Events
        private void eventsOn()
        {
            btnApply.Click += BtnApply_Click;
            btnCancel.Click += BtnCancel_Click;
            // Pairs with the subscription in Window_Loaded, so each load and unload cycle adds and
            // removes localize once.
            Unloaded += (s, e) => ZenbeRel.res.localizationEvent -= localize;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when the combo has no items, for example after reloadCombo
            // clears its ItemsSource.
            if (cbxDesignArea.SelectedValue == null) { return; }
            reloadDataGrid();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize("");
            reloadCombo();
            reloadDataGrid();

            mainForm.Width = 450;
            mainForm.Height = 300;
            // Subscribing after the first localize call means later language changes relabel the
            // page without repeating the initial work.
            ZenbeRel.res.localizationEvent += localize;
        }

        private void localize(string name = "")
        {
            mainForm.wTitle.Text = ZenbeRel.res.Str("Auto peak calculation apply pipe lengths");

            btnCancel.Text = ZenbeRel.res.Str("Cancel");
            btnApply.Text = ZenbeRel.res.Str("Apply");

            hdrStart.Header = ZenbeRel.res.Str("Start");
            hdrEnd.Header = ZenbeRel.res.Str("End");
            hdrPipeId.Header = ZenbeRel.res.Str("Pipe Id");
            // The unit is placed on a second header line, in brackets.
            hdrLength.Header = ZenbeRel.res.Str("Pipe Length") + Environment.NewLine + "[" + ConvertMetricImperial.strFeet + "]";
            hdrPeakLength.Header = ZenbeRel.res.Str("Peaked Pipe Length") + Environment.NewLine + "[" + ConvertMetricImperial.strFeet + "]";
        }

        private void reloadDataGrid()
        {
            // With no items, SelectedValue is null, and unboxing null to long would throw.
            if (cbxDesignArea.Items.Count == 0) { return; }
            vCalcData.table.peakedResults.read((long)cbxDesignArea.SelectedValue);
            dgvResults.ItemsSource = vCalcData.table.peakedResults.dt.DefaultView;
        }

        private void reloadCombo()
        {
            // Detached so that swapping ItemsSource and setting SelectedIndex do not trigger grid
            // reloads in the middle of setup. Window_Loaded reloads the grid explicitly
            // afterwards.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

            // readPeaked returns a count; zero clears the combo instead of binding an empty view.
            if (vCalcData.table.designAreas.readPeaked() > 0)
            {
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dtPeaked.DefaultView;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }
            cbxDesignArea.DisplayMemberPath = "name";
            cbxDesignArea.SelectedValuePath = "id";
            // Selects the first peaked area so the grid has something to show. With a null
            // ItemsSource, the selection stays empty.
            cbxDesignArea.SelectedIndex = 0;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        #region BUTTONS
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.Close();
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (cbxDesignArea.SelectedValue == null) { return; }
            // The pipes table is re-read after apply so that it holds the new lengths before the
            // wizard closes.
            vCalcData.table.peakedResults.apply((long)cbxDesignArea.SelectedValue);
            vCalcData.table.pipes.read();
            DalsaVia.appInfo.wizardWindow.Close();
        }
        #endregion
        #endregion
    }
}
