/*
 * A small progress window whose OK button is hidden at first. Calling done hides the progress
 * indicator, shows the OK button and the final message, and closes the window straight away when
 * tests are running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using BelsaVia;

namespace CleanAgentAssistant.helpers
{
    /// <summary>
    /// Interaction logic for MiniProgress.xaml
    /// </summary>
    public partial class MiniProgress : Window
    {
        public MiniProgress() {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");
            btnOk.Visibility = Visibility.Hidden;
            localize();
            eventsOn();
        }
        private void eventsOn() {
            res.localizationEvent += localize;
            // Unsubscribes on close so the shared localization event no longer refers to this
            // window.
            Closed += (s, e) => res.localizationEvent -= localize;
            btnOk.Click += BtnOk_Click;
        }

        private void BtnOk_Click(object sender, EventArgs e) {
            Close();
        }

        private void MergeManager_Loaded(object sender, RoutedEventArgs e) {

        }

        public void localize(string name="") {
            lblMsg.Text = res.Str("Progress");
            btnOk.Text = res.Str("Ok");
        }

        /// <summary>
        /// Switches from the in-progress state to the finished state. Under testing it closes
        /// immediately, so no one has to press OK.
        /// </summary>
        internal void done(string msg) {
            progress.Visibility = Visibility.Collapsed;
            btnOk.Visibility = Visibility.Visible;
            lblMsg.Text = msg;
            if (CAA2.Testing.Tests.isTesting) {
                Close();
            }
        }
    }
}
