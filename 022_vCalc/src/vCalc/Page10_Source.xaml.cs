/*
 * Shows the wizard's supply-details step. It loads frame03 Source.xaml into the page's frame, and
 * on each load it sets the wizard title and size. Its localization and Loaded/Unloaded
 * subscriptions are added and removed as the page enters and leaves the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using opts = configSETTINGS.appSettings;
using res = ZenbeRel.res;
using ControlLib;
using BelsaVia;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page10_Source.xaml
    /// </summary>
    public partial class Page10_Source : Page
    {
        readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        #region Startup

        public Page10_Source()
        {
            InitializeComponent();

            localize();

            frame.Source = new Uri("../../frames/frame03 Source.xaml?wizard", UriKind.Relative);

            eventsOn();
        }

        private void eventsOn()
        {
            // Removing the handlers first means calling eventsOn again, as Page10_Loaded does,
            // never stacks duplicate handlers.
            eventsOff();

            res.localizationEvent += localize;

            Unloaded += Page10_Unloaded;
            Loaded += Page10_Loaded;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;

            Unloaded -= Page10_Unloaded;
            Loaded -= Page10_Loaded;
        }

        private void Page10_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading drops every subscription and then restores Loaded alone, so a page shown
            // again subscribes itself once more.
            eventsOff();
            Loaded += Page10_Loaded;
        }

        private void Page10_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            mainForm.Width = 275;
            mainForm.Height = 300;

            eventsOn();
        }

        /// <summary>
        /// The string parameter lets this method be subscribed to res.localizationEvent. Its value
        /// is ignored, and the title is fixed text.
        /// </summary>
        public void localize(string name = "")
        {
            mainForm.wTitle.Text = "Supply details";
        }


        #endregion Startup

    }
}
