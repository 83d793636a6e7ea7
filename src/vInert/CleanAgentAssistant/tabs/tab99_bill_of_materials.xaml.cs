/*
 * Shows the system bill of materials only when calculations are current; otherwise it shows a
 * notice and hides the materials group. Calculation-state changes and project changes both pass
 * through the same visibility handler, and the list itself is built when the page loads.
 */
using Calculations;
using CleanAgentAssistant.helpers;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using EvraRen;
using ZenbeRel;
using xDesignManagerData;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for tab99 bill of materials.xaml
    /// </summary>
    public partial class Tab99_Bill_of_Materials : Page
    {
        public Tab99_Bill_of_Materials()
        {
            InitializeComponent();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;

            // The calculation-state handler is reused so that a newly opened project gets the
            // correct visibility right away.
            velriRix_calculationStateChangedEvent();
            localize();
        }

        private void velriRix_calculationStateChangedEvent()
        {
            // Before the main window exists, visibility is left unchanged.
            if (DalsaVia.appInfo.CAAMainWindow == null) return;
            if (designManager.calcState == Calculations.eCalcStatus.outofDate)
            {
                lbl1.Visibility = Visibility.Visible;
                grpMaterial.Visibility = Visibility.Hidden;
            }
            else
            {
                lbl1.Visibility = Visibility.Hidden;
                grpMaterial.Visibility = Visibility.Visible;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void bindControls()
        {
            // The bill of materials is built only when calculations are not out of date, so the
            // list is never built from stale results.
            if (designManager.calcState == Calculations.eCalcStatus.outofDate) return;
            EvraRen.table.productCatalog.createBillOfMaterial();
        }

        public void localize(string name = "")
        {
            if (fileManager.isNotOpened) return;

            lbl1.Text = res.Str("The system material list is only available when you have performed calculations.");

            grpMaterial.Header = res.Str("System Materials");
        }
    }
}
