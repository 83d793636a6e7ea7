/*
 * A wizard page that asks whether to auto-split lines in the weld tab, the thread tab, or both. On
 * Apply it checks that at least one box is ticked and runs AutoSplitWeld.Process and/or
 * AutoSplitThread.Process with one shared operation ID. It then sums the returned counts into a
 * summary message and closes the wizard. If an exception occurs, it is logged, an error box is
 * shown, and the window stays open.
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
    public partial class Page63_AutoSplit : Page
    {
        public Page63_AutoSplit()
        {
            // Sizes the shared wizard window for this small dialog before building the controls.
            DalsaVia.appInfo.wizardWindow.Width = 275;
            DalsaVia.appInfo.wizardWindow.Height = 180;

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
            // Detaching before attaching prevents duplicate handlers if Loaded fires more than
            // once.
            eventsOff();
            btnApply.Click      += new EventHandler(BtnApply_Click);
            btnCancel.Click     += new EventHandler(BtnCancel_Click);
        }
        private void eventsOff()
        {
            btnApply.Click      -= new EventHandler(BtnApply_Click);
            btnCancel.Click     -= new EventHandler(BtnCancel_Click);
        }
        private void BtnApply_Click(object sender, EventArgs e)
        {
            try
            {
                // GetValueOrDefault treats a null (indeterminate) check state as unchecked. The
                // dialog therefore refuses to run until at least one box is definitely ticked.
                if (!chkWeld.IsChecked.GetValueOrDefault() && !chkThread.IsChecked.GetValueOrDefault())
                {
                    MsgBox.Show(res.Str("Please select at least one option (Weld or Thread)."),
                        WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                    return;
                }
                new MoveMakeOn();

                int weldCount = 0;
                int threadCount = 0;

                // Generate unique ID for this operation
                string operationId = Guid.NewGuid().ToString();

                // Process weld lines if checkbox is checked
                if (chkWeld.IsChecked.GetValueOrDefault())
                {
                    // The same operationId goes to both the weld and the thread call, so all
                    // splits from one click carry one ID. The summary then points the user to
                    // undo.
                    weldCount = AutoSplitWeld.Process(operationId);
                }

                // Process thread lines if checkbox is checked
                if (chkThread.IsChecked.GetValueOrDefault())
                {
                    threadCount = AutoSplitThread.Process(operationId);
                }

                // The total decides which message is shown. For example, weld 1 and thread 3 give
                // "1 split  line in weld.", "3 split  lines  in thread.", then "Total: 4 lines
                // were split.".
                int totalSplit = weldCount + threadCount;

                // Show summary message
                if (totalSplit > 0)
                {
                    string message = "";
                    if (weldCount > 0)
                    {
                        message += $"{weldCount} split  line{(weldCount == 1 ? "" : "s")} in weld.\n";
                    }
                    if (threadCount > 0)
                    {
                        message += $"{threadCount} split  line{(threadCount == 1 ? "" : "s")}  in thread.\n";
                    }
                    message += $"\nTotal: {totalSplit} line{(totalSplit == 1 ? "" : "s")} were split.";
                    message += $"\n\nYou can use undo to undo the split lines";
                    MsgBox.Show(message, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }
                else
                {
                    MsgBox.Show(res.Str("No lines were found to split."),
                        WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }

                // The window closes only when processing completes. An exception jumps past this
                // line, so the page stays open after the error box.
                DalsaVia.appInfo.wizardWindow.close();
            }
            catch (Exception ex)
            {
                // The exception message is both logged and shown to the user.
                log.fatal(log.eApp.revit, "Page63_AutoSplit BtnApply_Click error: " + ex.Message, true);
                MsgBox.Show(res.Str("An error occurred while splitting weld line:") + "\n" + ex.Message,
                    WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }
        void localize()
        {
            // Localize the buttons
            btnApply.Text = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
                DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Auto Split pipes");

            lbl1.Text = res.Str("Select which types to split");
            chkWeld.Content = res.Str("Split pipes in Weld Tab");
            chkThread.Content = res.Str("Split pipes in Thread Tab");
        }
    }
}
