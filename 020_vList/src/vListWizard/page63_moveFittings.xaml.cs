/*
 * When Apply is clicked, the page checks that at least one tab is ticked and creates one
 * MoveMakeOn object. It calls the weld and/or thread copy-and-replace method on that object, using
 * one shared operation ID. The two returned counts are summed into a summary, after which the
 * wizard closes. An exception is logged as fatal and shown in an error box, and the page stays
 * open so the user can retry or cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using ZenbeRel;
using BelsaVia;
using vListData;
using WinForms = System.Windows.Forms;

namespace vListWizard
{
    /// <summary>
    /// Move Make-On Fittings
    /// Moves make-on fittings to loose parts. User can choose whether to move
    /// from weld tab, thread tab, or both.
    /// </summary>
    public partial class Page63_MoveFittings : Page
    {
        public Page63_MoveFittings()
        {
            // Sizes the shared wizard window before the controls are created.
            DalsaVia.appInfo.wizardWindow.Width = 420;
            DalsaVia.appInfo.wizardWindow.Height = 240;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
        }
        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void eventsOn()
        {
            // Clears any existing handlers first, so repeated loads do not attach each click
            // handler twice.
            eventsOff();
            btnApply.Click += new EventHandler(BtnApply_Click);
            btnCancel.Click += new EventHandler(BtnCancel_Click);
        }
        private void eventsOff()
        {
            btnApply.Click -= new EventHandler(BtnApply_Click);
            btnCancel.Click -= new EventHandler(BtnCancel_Click);
        }
        private void BtnApply_Click(object sender, EventArgs e)
        {
            try
            {
                // Check if at least one option is selected
                if (!chkWeld.IsChecked.GetValueOrDefault() && !chkThread.IsChecked.GetValueOrDefault())
                {
                    MsgBox.Show(res.Str("Please select at least one option (Weld or Thread)."),
                        WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                    return;
                }

                // One instance serves both the weld and the thread call.
                MoveMakeOn moveMakeOn = new MoveMakeOn();
                int weldCount = 0;
                int threadCount = 0;

                // Generate unique ID for this operation
                string operationId = Guid.NewGuid().ToString();

                // Process weld if checkbox is checked
                if (chkWeld.IsChecked.GetValueOrDefault())
                {
                    // Each call returns the number of fittings it moved, and that number feeds the
                    // summary.
                    weldCount = moveMakeOn.CopyMakeOnToLooseAndReplace(operationId);
                }

                // Process thread if checkbox is checked
                if (chkThread.IsChecked.GetValueOrDefault())
                {
                    threadCount = moveMakeOn.CopyThreadMakeOnToLooseAndReplace(operationId);
                }

                // The total picks the message. For example, weld 2 and thread 0 give "2 fittings
                // moved from weld.", then "Total: 2 fittings moved to loose parts." and the undo
                // hint. The thread line is skipped because its count is zero.
                int totalMoved = weldCount + threadCount;

                // Show summary message
                if (totalMoved > 0)
                {
                    string message = "";
                    if (weldCount > 0)
                    {
                        message += $"{weldCount} fitting{(weldCount == 1 ? "" : "s")} moved from weld.\n";
                    }
                    if (threadCount > 0)
                    {
                        message += $"{threadCount} fitting{(threadCount == 1 ? "" : "s")} moved from thread.\n";
                    }
                    message += $"\nTotal: {totalMoved} fitting{(totalMoved == 1 ? "" : "s")} moved to loose parts.";
                    message += $"\nYou can use undo to undo the moved fittings";
                    MsgBox.Show(message, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }
                else
                {
                    MsgBox.Show(res.Str("No make-on fittings found to move."),
                        WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }

                // Reached only when no exception occurred. The info message has already been
                // dismissed by this point.
                DalsaVia.appInfo.wizardWindow.close();
            }
            catch (Exception ex)
            {
                // Logs the failure, then shows the same exception text to the user.
                log.fatal(log.eApp.revit, "Page63_MoveFittings BtnApply_Click error: " + ex.Message, true);
                MsgBox.Show(res.Str("An error occurred while moving make-on fittings:") + "\n" + ex.Message,
                    WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }

        void localize()
        {
            // Unlike the auto-split page, the apply button here reads "Apply".
            btnApply.Text = res.Str("Apply");
            btnCancel.Text = res.Str("Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Move Make-On Fittings");

            lbl1.Text = res.Str("Select which make-on fittings to move to loose parts:");
            chkWeld.Content = res.Str("Move threaded fittings from Weld Tab");
            chkThread.Content = res.Str("Move threaded fittings from Thread Tab");
        }
    }
}
