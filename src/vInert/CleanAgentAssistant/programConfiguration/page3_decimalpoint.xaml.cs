/*
 * A settings page where the user chooses, for each kind of quantity, how many digits follow the
 * decimal point and whether trailing zeros are dropped. The constructor binds every numeric box
 * and checkbox to a named column of the shared config table through helpers.bind.toControl, so
 * edits go to that table with no save step on this page. The labels are filled in on load from
 * translated strings.
 */
using ControlLib;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace CleanAgentAssistant.programConfiguration
{
    /// <summary>
    /// Interaction logic for Page3_DecimalPoint.xaml
    /// </summary>
    public partial class Page3_DecimalPoint : Page
    {

        public Page3_DecimalPoint()
        {
            InitializeComponent();
            // Binding happens once per page instance, so each column name below must exist in the
            // config table before the page is built.
            bindControls();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }
        public void localize()
        {
            lblDigits.Text = res.Str("Digits after decimal point");
            lblTrailZeros.Text = res.Str("Remove trailing zeros");
            // The unit suffix is appended after translation, so only the quantity name is looked
            // up and both the metric and imperial units are always shown.
            lblConcentration.Text = res.Str("Concentration") + " %";
            lblLength.Text = res.Str("Length") + " m/ft";
            lblArea.Text = res.Str("Area") + " m²/ft²";
            lblVolume.Text = res.Str("Volume") + " m³/ft³";
            lblMass.Text = res.Str("Mass") + " kg/lb";
            lblPressure.Text = res.Str("Pressure") + " bar/psi";

            lblDigits.Text = res.Str("Digits after decimal point");
            lblTrailZeros.Text = res.Str("Remove trailing zeros");
        }
        private void bindControls()
        {
            // The column suffixes name the imperial unit (ft, ft2, ft3, lb, psi), but one setting
            // serves both unit systems, as the labels show.
            helpers.bind.toControl(numConcentration, xDesignManagerData.table.config, "decimalPts_con");
            helpers.bind.toControl(numLength, xDesignManagerData.table.config, "decimalPts_ft");
            helpers.bind.toControl(numArea, xDesignManagerData.table.config, "decimalPts_ft2");
            helpers.bind.toControl(numVolume, xDesignManagerData.table.config, "decimalPts_ft3");
            helpers.bind.toControl(numMass, xDesignManagerData.table.config, "decimalPts_lb");
            helpers.bind.toControl(numPressure, xDesignManagerData.table.config, "decimalPts_psi");

            // The checkboxes are bound the same way, to the trailing-zero column for the same
            // quantity as the numeric box above.
            helpers.bind.toControl(cbxConcentration, xDesignManagerData.table.config, "trailZero_con");
            helpers.bind.toControl(cbxLength, xDesignManagerData.table.config, "trailZero_ft");
            helpers.bind.toControl(cbxArea, xDesignManagerData.table.config, "trailZero_ft2");
            helpers.bind.toControl(cbxVolume, xDesignManagerData.table.config, "trailZero_ft3");
            helpers.bind.toControl(cbxMass, xDesignManagerData.table.config, "trailZeros_lb");
            helpers.bind.toControl(cbxPressure, xDesignManagerData.table.config, "trailZero_psi");
        }

    }
}
