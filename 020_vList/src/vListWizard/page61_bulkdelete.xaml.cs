/*
 * A wizard page for bulk deletion: it shows weld, thread, hanger and ISP drop lines in
 * multi-select lists, keeps a selected/total counter beside each list, asks for confirmation, and
 * then passes the selected items of each list to BulkDelete. The constructor sizes the shared
 * wizard window before the controls are built. On load the page sets its text, binds the lists and
 * attaches the button handlers. On unload it detaches the handlers. Both Delete and Cancel end by
 * closing the wizard window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using vListData;
using BelsaVia;
using ZenbeRel;
using WinForms = System.Windows.Forms;

namespace vListWizard
{
    public partial class Page61_BulkDelete : Page
    {
        /// <summary>
        /// Sets the size of the shared wizard window that hosts this page, then builds the page's
        /// controls from XAML.
        /// </summary>
        public Page61_BulkDelete()
        {
            DalsaVia.appInfo.wizardWindow.Width = 500;
            DalsaVia.appInfo.wizardWindow.Height = 300;

            InitializeComponent();
        }

        #region Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            // Binding runs after localize, so the counters are filled from the bound item counts.
            bindControls();
            eventsOn();
        }
        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void eventsOn()
        {
            // Detaching first means a second Loaded event cannot add a second copy of each
            // handler, which would run the click logic twice per click.
            eventsOff();
            btnNext.Click += new EventHandler(BtnNext_Click);
            btnCancel.Click += new EventHandler(BtnCancel_Click);
        }
        private void eventsOff()
        {
            // Removing works with a new delegate instance because delegate equality compares
            // target and method, not the instance.
            btnNext.Click -= new EventHandler(BtnNext_Click);
            btnCancel.Click -= new EventHandler(BtnCancel_Click);
        }
        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Adds one line per category that has a selection. For example, two welds and one
            // hanger give the question, then "Weld 2", then "Hanger 1", in localized words. With
            // nothing selected, the message holds only the question line.
            string msg = res.Str("Are you sure you want to delete:");
            if (lstWeld.SelectedItems.Count > 0)
            {
                msg += "\n" + res.Str("Weld") + " " + lstWeld.SelectedItems.Count.ToString();
            }
            if (lstThread.SelectedItems.Count > 0)
            {
                msg += "\n" + res.Str("Thread") + " " + lstThread.SelectedItems.Count.ToString();
            }
            if (lstISPDrop.SelectedItems.Count > 0)
            {
                msg += "\n" + res.Str("ISP Drop") + " " + lstISPDrop.SelectedItems.Count.ToString();
            }
            if (lstHanger.SelectedItems.Count > 0)
            {
                msg += "\n" + res.Str("Hanger") + " " + lstHanger.SelectedItems.Count.ToString();
            }
            if (lstLoose.SelectedItems.Count > 0)
            {
                msg += "\n" + res.Str("Loose") + " " + lstLoose.SelectedItems.Count.ToString();
            }

            // Only a No result stops the deletion. Any other result goes on to delete.
            if (MsgBox.Show(msg, WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) == WinForms.DialogResult.No)
            {
                return;
            }

            // Delete the selected items
            new BulkDelete(lstWeld.SelectedItems, lstThread.SelectedItems, lstHanger.SelectedItems
                , lstLoose.SelectedItems, lstISPDrop.SelectedItems);

            // The wizard closes right after the deletion call, without a result message.
            DalsaVia.appInfo.wizardWindow.close();
        }
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }
        void localize()
        {
            btnNext.Text = res.Str("Delete");
            btnCancel.Text = res.Str("Cancel");
            grpWeld.Header = res.Str("Weld lines");
            grpThread.Header = res.Str("Thread Lines");
            grpHanger.Header = res.Str("Hanger Lines");
            grpLoose.Header = res.Str("Loose Items");
            grpISPDrop.Header = res.Str("ISP Drop Items");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Bulk delete");
            lbl1.Text = res.Str("Multi select items then click 'Delete' to remove them from this project.") + "\n" + res.Str("Use mouse scroll wheel to scroll the list");
        }
        void bindControls()
        {
            // Each list is filled from its table's list data. The counters start with no
            // selection, so each one shows only the total.
            lstWeld.ItemsSource = table.weldLines.getAllLinesForList();
            lstThread.ItemsSource = table.threadLines.getAllLinesForList();
            lstHanger.ItemsSource = table.hangers.getAllLinesForList();
            lstISPDrop.ItemsSource = table.ispDropLines.getAllLinesForList();
            lblWeld.Text = showCount(0, lstWeld.Items.Count);
            lblThread.Text = showCount(0, lstThread.Items.Count);
            lblHanger.Text = showCount(0, lstHanger.Items.Count);
            lblISPDrop.Text = showCount(0, lstISPDrop.Items.Count);
        }
        /// <summary>
        /// Prefixes the selected count only when it is positive. For example, (3, 12) gives "3 /
        /// 12" and (0, 12) gives "12".
        /// </summary>
        string showCount(int selected, int total)
        {
            string retVal = "";
            if (selected > 0)
            {
                retVal += selected.ToString() + " / ";
            }
            retVal += total.ToString();

            return retVal;
        }
        private void lbxWeld_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected count comes from the sender and the total from the named list. Any
            // exception is logged as a warning, so a selection event never throws into the UI.
            try
            {
                IList selected;
                selected = ((ListBox)sender).SelectedItems;
                lblWeld.Text = showCount(selected.Count, lstWeld.Items.Count);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revit, "lbxWeld_SelectionChanged " + ex.Message);
            }
        }
        private void lbxThread_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                IList selected;
                selected = ((ListBox)sender).SelectedItems;
                lblThread.Text = showCount(selected.Count, lstThread.Items.Count);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revit, "lbxThread_SelectionChanged " + ex.Message);
            }
        }
        private void lbxHanger_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                IList selected;
                selected = ((ListBox)sender).SelectedItems;
                lblHanger.Text = showCount(selected.Count, lstHanger.Items.Count);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revit, "lbxHanger_SelectionChanged " + ex.Message);
            }
        }
        private void lbxLoose_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                IList selected;
                selected = ((ListBox)sender).SelectedItems;
                lblLoose.Text = showCount(selected.Count, lstLoose.Items.Count);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revit, "lbxLoose_SelectionChanged " + ex.Message);
            }
        }
        private void lstISPDrop_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        #endregion

    }
}
