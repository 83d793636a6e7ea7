/*
 * Shows a results frame inside the wizard window, with a Done button that closes the wizard. The
 * second constructor takes an optional design area id; a null argument falls back to the current
 * design area's id. On load, the page resizes the window and calls designAreas.send with
 * "wizardLoaded". On unload, it drops its localization subscription and sets the frame Source to
 * the results path again.
 */
using System;
using BelsaVia;
using System.Windows.Controls;

namespace vCalc
{
    public partial class Page20_Results : Page
    {
        private long designAreaId;
        private vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page20_Results()
        {
            InitializeComponent();
            eventsOn();
            localize();
            frame.Source = new Uri(@"../../frames/frame09 Results.xaml", UriKind.Relative);
        }

        public Page20_Results(object obj)
        {
            if (obj != null)
            {
                // obj must be a boxed long; any other type makes the unboxing throw.
                designAreaId = (long)obj;
            }
            else
            {
                // Any exception while reading the current id is swallowed, leaving designAreaId at
                // 0.
                try { designAreaId = vCalcData.table.designAreas.Id; }
                catch { }
            }

            InitializeComponent();
            eventsOn();
            localize();
            frame.Source = new Uri(@"../../frames/frame09 Results.xaml", UriKind.Relative);
        }

        #region Events
        private void eventsOn()
        {
            // Removing before adding leaves exactly one subscription for each handler.
            ZenbeRel.res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            ZenbeRel.res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            Unloaded += Page06_ViewDesignArea_Unloaded;
        }

        private void Page06_ViewDesignArea_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ZenbeRel.res.localizationEvent -= localize;
            frame.Source = new Uri(@"../../frames/frame09 Results.xaml", UriKind.Relative);
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unloaded removed localize, so it is re-added here; removing it first keeps it from
            // being added twice.
            ZenbeRel.res.localizationEvent -= localize;
            ZenbeRel.res.localizationEvent += localize;
            localize();

            mainForm.Width = 750;
            mainForm.Height = 400;

            vCalcData.table.designAreas.send("wizardLoaded");
        }

        // Localization
        public void localize(string name = "")
        {
            mainForm.wTitle.Text = "Results";

            btnNext.Text = ZenbeRel.res.Str("Done");
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.Close();
        }
        #endregion

    }
}
