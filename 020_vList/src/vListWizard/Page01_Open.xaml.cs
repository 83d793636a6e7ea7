/*
 * Sets up the opening wizard page. The constructor attaches click handlers to the Open and New
 * buttons. When the page loads, it fills the label and button texts and then resizes the shared
 * wizard window held in appInfo to 400 by 250.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using ZenbeRel;
using vListReports;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page01_Open.xaml
    /// </summary>
    public partial class Page01_Open : Page
    {
        public Page01_Open()
        {
            this.InitializeComponent();
            this.btnOpen.Click += new EventHandler(this.BtnOpen_Click);
            this.btnNew.Click += new EventHandler(this.BtnNew_Click);
        }

        private void BtnNew_Click(object sender, EventArgs e)
        {
        }

        private void BtnOpen_Click(object sender, EventArgs e)
        {
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Texts are filled before the resize, and both act on appInfo.wizardWindow, the window
            // that hosts every page of this wizard.
            localize();
            appInfo.wizardWindow.Width = 400;
            appInfo.wizardWindow.Height = 250;
        }

        private void localize()
        {
            // Every label and button text goes through res.Str.
            lbl1.Text = res.Str("Welcome to Viking's vList wizard.");
            lbl2.Text = res.Str("This wizard will guide you through the design and calculation of a hydraulic system.");
            lbl3.Text = res.Str("To start a new design, click New");
            lbl4.Text = res.Str("To open an existing design, click Open");
            btnNew.Text = res.Str("New");
            btnOpen.Text = res.Str("Open");
            // The title is assigned as a literal and does not pass through res.Str like the texts
            // above.
            appInfo.wizardWindow.wTitle.Text = "vList";
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
        }
    }
}
