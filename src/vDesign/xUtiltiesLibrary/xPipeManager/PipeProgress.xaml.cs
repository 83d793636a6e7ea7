/*
 * Shows the progress of a long operation in a window owned by the host's main window, with the
 * host's input disabled until the work finishes. The caller calls Update as the work advances on
 * the UI thread. It then calls either Done, which restores input and shows an OK button that
 * closes the window, or ForceClose. Closing the window by any route also re-enables the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace xUtiltiesLibrary.xPipeManager
{
    public partial class PipeProgressWindow : Window
    {
        /// <summary>
        /// Main window handle of the host process, disabled while this window is up and re-enabled
        /// by Done, ForceClose or closing this window.
        /// </summary>
        private IntPtr _revitHandle;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        public PipeProgressWindow()
        {
            InitializeComponent();
            btnOk.Click += (s, e) => Close();

            _revitHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

            new System.Windows.Interop.WindowInteropHelper(this).Owner = _revitHandle;
            EnableWindow(_revitHandle, false);   // block input before showing
            Closed += (s, e) => EnableWindow(_revitHandle, true);
        }

        public void Update(int value, string status)
        {
            pbProgress.Value = value;
            txtStatus.Text = status;
            // Lets the new value and text be drawn while the caller keeps the UI thread busy with
            // its work.
            DoEvents();
        }

        public void Done(string message)
        {
            EnableWindow(_revitHandle, true);    // restore input first
            pbProgress.Value = 100;
            txtStatus.Text = message;
            pbProgress.Visibility = Visibility.Collapsed;
            btnOk.Visibility = Visibility.Visible;
            this.WindowStyle = WindowStyle.ToolWindow;
            DoEvents();
        }

        public void ForceClose()
        {
            EnableWindow(_revitHandle, true);
            this.WindowStyle = WindowStyle.ToolWindow;
            this.Close();
        }

        private void DoEvents()
        {
            // A synchronous Invoke of an empty action at Background priority returns only after
            // work of higher priority, such as layout and rendering, has run.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
        }
    }
}
