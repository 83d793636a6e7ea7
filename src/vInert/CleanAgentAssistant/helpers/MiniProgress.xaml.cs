/*
 * A small progress window that shows a busy indicator and a localized message. A call to done then
 * swaps the indicator for an OK button and a final message. The window follows language changes
 * while it is open and drops that subscription when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace CleanAgentAssistant.helpers
{
    /// <summary>
    /// Interaction logic for MiniProgress.xaml
    /// </summary>
    public partial class MiniProgress : Window
    {
        public MiniProgress()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");

            // The OK button stays hidden until done reveals it, so the user cannot dismiss the
            // window while work is in progress.
            btnOk.Visibility = Visibility.Hidden;
            localize();
            eventsOn();
        }

        void eventsOn()
        {
            res.localizationEvent += new res.localizationEventDelegate(localize);
            // The lambda removes the static subscription on close, so the closed window is no
            // longer kept alive.
            Closed += (s, e) => res.localizationEvent -= new res.localizationEventDelegate(localize);
            btnOk.Click += BtnOk_Click;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MergeManager_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region Localization Handling
        /// <summary>
        /// Update form to language changes
        /// </summary>
        public void localize(string name = "")
        {
            lblMsg.Text = res.Str("Progress");
            btnOk.Text = res.Str("Ok");
        }
        #endregion

        /// <summary>
        /// Closeout action for form
        /// </summary>
        /// <param name="msg">Message to display to user.</param>
        internal void done(string msg)
        {
            progress.Visibility = Visibility.Collapsed;
            btnOk.Visibility = Visibility.Visible;
            lblMsg.Text = msg;
            // During test runs the window closes itself, so no click is needed to continue.
            if (CAA2.Testing.Tests.isTesting)
            {
                this.Close();
            }
        }
    }
}
