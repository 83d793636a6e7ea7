/*
 * Shows a summary's rows in a grid and lets the user copy the whole grid, headers included, to the
 * clipboard. The constructor binds summary.summary as the grid's source, and Window_Loaded
 * attaches the Close and Copy handlers.
 */
using Microsoft.Win32;
using System;
using System.Windows;

using ZenbeRel;
using System.Windows.Controls;
using System.Windows.Input;

namespace xUtiltiesLibrary
{
    /// <summary>
    /// Interaction logic for xLayoutSummary.xaml
    /// </summary>
    public partial class xLayoutSummary : Window
    {
        public xLayoutSummary(Summary summary)
        {
            InitializeComponent();
            localize();
            layoutSummary.ItemsSource = summary.summary;
        }

        private void localize()
        {
            // Each header is split over three lines, with the unit label from
            // convertMetricImperial on the last one.
            col3.Header = ("Max Area of " + Environment.NewLine + "Coverage" + Environment.NewLine + utilsNameSpace.convertMetricImperial.strFeet2);
            col4.Header = ("Actual Area" + Environment.NewLine + "of Coverage" + Environment.NewLine + utilsNameSpace.convertMetricImperial.strFeet2);
            col5.Header = ("Branch" + Environment.NewLine + "Spacing" + Environment.NewLine + utilsNameSpace.convertMetricImperial.strFeet);
            col6.Header = ("Sprinkler" + Environment.NewLine + "Spacing" + Environment.NewLine + utilsNameSpace.convertMetricImperial.strFeet);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Icon = res.imageSourceIcon("viking1");
            btnClose.Click += btnClose_Click;
            btnCopy.Click += bnCopy_Click;
        }

        private void bnCopy_Click(object? sender, EventArgs e)
        {
            // The confirmation shows only after a successful copy; on failure ExportToExcel has
            // already shown the exception.
            if (!ExportToExcel(layoutSummary)) return;
            MessageBox.Show(res.Str("The table has been copied to the clipboard."), res.Str("Viking"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        private void btnClose_Click(object? sender, EventArgs e)
        {
            this.Close();
            return;
        }

        private bool ExportToExcel(DataGrid dg)
        {
            try { 
                // Selecting every cell makes the Copy command take all rows. IncludeHeader puts
                // the column headers first, and the cells are unselected afterwards.
                dg.SelectAllCells();
                dg.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
                ApplicationCommands.Copy.Execute(null, dg);
                dg.UnselectAllCells();
            }
            catch (Exception e)
            {
                // Any exception is shown in full, and false stops the caller from reporting
                // success.
                MessageBox.Show(e.ToString());
                return false;
            }
            return true;
        }
    }
}
