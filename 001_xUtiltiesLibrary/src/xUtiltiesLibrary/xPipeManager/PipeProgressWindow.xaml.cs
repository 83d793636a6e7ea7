/*
 * Shows progress for a long operation while the host application's main window stays disabled. The
 * constructor makes that window the owner and disables it. Update pushes a value and a status and
 * pumps the dispatcher so they are drawn. Done ends the run with a message and an OK button, and
 * ForceClose shuts the window at once.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace xUtiltiesLibrary.xPipeManager {

    public partial class PipeProgressWindow : Window {

        nint _revitHandle;

        public PipeProgressWindow() {

            InitializeComponent();

            btnOk.Click += (s, e) => {

                Close();

            };

            // Because the code runs inside the host process, the main window handle of the current
            // process is the host window.
            _revitHandle = Process.GetCurrentProcess().MainWindowHandle;

            // Make this window modal to Revit
            var helper = new WindowInteropHelper(this);

            helper.Owner = _revitHandle;

            // The host window stays disabled until Done, ForceClose or closing the window
            // re-enables it.
            EnableWindow(_revitHandle, false);

            // Closing by any route, including the OK button, re-enables the host.
            Closed += (s, e) => EnableWindow(_revitHandle, true);
        }

        [DllImport("user32.dll")]
        static extern bool EnableWindow(nint hWnd, bool bEnable);

        public void Update(int value, string status) {

            pbProgress.Value = value;

            txtStatus.Text = status;

            // Without pumping, a caller that keeps the UI thread busy would see no change until it
            // returned.
            DoEvents();
        }

        public void Done(string message) {

            EnableWindow(_revitHandle, true);

            // Final update

            pbProgress.Value = 100;

            txtStatus.Text = message;

            // Hide progress bar
            pbProgress.Visibility = Visibility.Collapsed;

            // Show close button
            btnOk.Visibility = Visibility.Visible;

            // Switching to ToolWindow changes the frame to the smaller tool style once the run is
            // done.
            WindowStyle = WindowStyle.ToolWindow;

            DoEvents();
        }

        public void ForceClose() {
            
            EnableWindow(_revitHandle, true);

            WindowStyle = WindowStyle.ToolWindow;

            Close();
        }


        /// <summary>
        /// Invoke at Background priority returns only after the dispatcher has run its queued work
        /// of higher priority, such as layout and rendering.
        /// </summary>
        void DoEvents() {

            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }
    }
}
