/*
 * Shows the layout summary rows in a grid and, on request, copies the whole table with headers to
 * the clipboard. The column headers carry the current units from convertMetricImperial, and the
 * copy result decides whether the confirmation message appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using utilsNameSpace;
using ZenbeRel;

namespace xUtiltiesLibrary
{
    /// <summary>
    /// Interaction logic for xLayoutSummary.xaml
    /// </summary>
    public partial class xLayoutSummary : Window
    {
        /// <summary>
        /// Set by ExportToExcel; it is true only when the copy completed without an exception.
        /// </summary>
        private bool copied;

        public xLayoutSummary(Summary summary)
        {
            InitializeComponent();
            localize();
            // The grid binds directly to summary.summary.
            layoutSummary.ItemsSource = summary.summary;
        }

        private void localize()
        {
            // Headers are split over lines with Environment.NewLine and end with the unit: square
            // feet for areas, feet for spacings.
            col3.Header = $"Max Area of {Environment.NewLine}Coverage{Environment.NewLine}" + convertMetricImperial.strFeet2;
            col4.Header = $"Actual Area{Environment.NewLine}of Coverage{Environment.NewLine}" + convertMetricImperial.strFeet2;
            col5.Header = $"Branch{Environment.NewLine}Spacing{Environment.NewLine}" + convertMetricImperial.strFeet;
            col6.Header = $"Sprinkler{Environment.NewLine}Spacing{Environment.NewLine}" + convertMetricImperial.strFeet;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Icon                                           = res.imageSourceIcon("zenvizo1");
            btnClose.Click                                     += btnClose_Click;
            btnCopy .Click                                     += bnCopy_Click;
        }

        private void bnCopy_Click(object sender, EventArgs e)
        {
            ExportToExcel(layoutSummary);
            if (copied)
                MessageBox.Show(res.Str("The table has been copied to the clipboard."), res.Str("Zenvizo"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Copies through the grid's own Copy command: it selects all cells, includes headers,
        /// copies, then clears the selection. It writes no file.
        /// </summary>
        private void ExportToExcel(DataGrid dg)
        {
            copied = false;
            try
            {
                dg.SelectAllCells();
                dg.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
                ApplicationCommands.Copy.Execute(null, dg);
                dg.UnselectAllCells();
                copied = true;
            }
            catch (Exception ex)
            {
                // Clipboard errors are shown to the user rather than rethrown. The success message
                // in bnCopy_Click is then not shown.
                MessageBox.Show(ex.ToString());
            }

        }

        private void btnClose_Click(object sender, EventArgs e) => Close();
    }
}
