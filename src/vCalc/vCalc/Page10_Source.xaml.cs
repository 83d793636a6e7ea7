/*
 * Shows a supply-details frame inside the shared wizard window, sets the window title and size,
 * and ties the page's localization subscription to its loaded state. The constructor localizes the
 * page, points the frame at a relative XAML path with a "wizard" query, and attaches handlers.
 * Unloaded removes every handler but then re-adds Loaded, and Loaded attaches the full set again.
 */
using System;
using BelsaVia;
using System.Windows.Controls;

namespace vCalc
{
    public partial class Page10_Source : Page
    {
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page10_Source()
        {
            InitializeComponent();
            localize();
            frame.Source = new Uri("../../frames/frame03 Source.xaml?wizard", UriKind.Relative);

            eventsOn();
        }

        #region Events
        private void eventsOn()
        {
            // Removing first keeps each handler subscribed once even if eventsOn runs repeatedly;
            // removing a handler that was never added does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            Unloaded += Page10_Unloaded;
            Loaded += Page10_Loaded;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            Unloaded -= Page10_Unloaded;
            Loaded -= Page10_Loaded;
        }

        private void Page10_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
            // eventsOff also removed Loaded, so it is added back here or the page could not
            // restore its handlers when it is shown again.
            Loaded += Page10_Loaded;
        }

        private void Page10_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();

            mainForm.Width = 275;
            mainForm.Height = 300;

            // Reattach on each load, because Unloaded removed every handler but this one.
            eventsOn();
        }

        /// <summary>
        /// The name argument is ignored; the string parameter lets this method serve as the
        /// localizationEvent handler and also be called directly. The title is fixed text and does
        /// not go through the resource lookup.
        /// </summary>
        public void localize(string name = "")
        {
            mainForm.wTitle.Text = "Supply details";
        }
        #endregion
    }
}
