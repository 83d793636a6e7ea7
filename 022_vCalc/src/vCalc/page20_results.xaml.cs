/*
 * Final wizard page that shows the results view in a frame, titles the wizard "Results", resizes
 * it, and sends "wizardLoaded" through table.designAreas when it loads. Its Done button closes the
 * wizard window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using ZenbeRel;
using vCalcData;

namespace vCalc
{
    public partial class Page20_Results : Page
    {
        #region Fields and Constructor
        private long designAreaId = -1;
        private vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page20_Results()
        {
            InitializeComponent();
            eventsOn();

            localize();

            frame.Source = new Uri("../../frames/frame09 Results.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Takes the design area id as a boxed long. With null it falls back to
        /// table.designAreas.Id, and if reading that throws, the id stays -1.
        /// </summary>
        public Page20_Results(object obj)
        {
            if (obj != null)
                designAreaId = (long)obj;
            else
            {
                try
                {
                    designAreaId = table.designAreas.Id;
                }
                catch { }
            }

            InitializeComponent();
            eventsOn();

            localize();

            frame.Source = new Uri("../../frames/frame09 Results.xaml", UriKind.Relative);
        }

        #endregion

        #region UI Events

        private void eventsOn()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            this.Unloaded += Page06_ViewDesignArea_Unloaded;
        }

        /// <summary>
        /// Drops the localization handler and points the frame back at the results view;
        /// Window_Loaded adds the handler again when the page is shown.
        /// </summary>
        private void Page06_ViewDesignArea_Unloaded(object sender, RoutedEventArgs e)
        {
            res.localizationEvent -= localize;
            frame.Source = new Uri("../../frames/frame09 Results.xaml", UriKind.Relative);
        }

        #endregion

        #region Functions
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            mainForm.Width = 750;
            mainForm.Height = 400;
            
            table.designAreas.send("wizardLoaded");
            res.localizationEvent -= localize;
            res.localizationEvent += localize;
        }

        public void localize(string name = "")
        {
            mainForm.wTitle.Text = "Results";

            btnNext.Text = res.Str("Done");
        }
        private void BtnNext_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.Close();
        }

        #endregion
    }
}
