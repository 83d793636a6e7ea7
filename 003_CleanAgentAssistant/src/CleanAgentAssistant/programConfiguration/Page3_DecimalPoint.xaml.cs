/*
 * Shows, for each measured quantity, how many digits to print after the decimal point and whether
 * to drop trailing zeros, tying each input to a column of table.config. The constructor builds the
 * controls and binds them at once. Label texts are filled in each time the page loads, so they
 * follow the current language.
 */
using System.Windows;
using System.Windows.Controls;
using CleanAgentAssistant.helpers;
using ZenbeRel;
using xDesignManagerData;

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
            // Runs after InitializeComponent because the numeric and checkbox controls it binds
            // exist only once the XAML has been loaded.
            bindControls();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize(); // Localize texts
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void localize()
        {

            lblDigits.Text = res.Str("Digits after decimal point");
            lblTrailZeros.Text = res.Str("Remove trailing zeros");

            // Each label names both the metric and the imperial unit, since the page offers a
            // single setting per quantity.
            lblConcentration.Text = res.Str("Concentration") + " %";
            lblLength.Text = res.Str("Length") + " m/ft";
            lblArea.Text = res.Str("Area") + " m²/ft²";
            lblVolume.Text = res.Str("Volume") + " m³/ft³";
            lblMass.Text = res.Str("Mass") + " kg/lb";
            lblPressure.Text = res.Str("Pressure") + " bar/psi";

            lblDigits.Text = res.Str("Digits after decimal point");
            lblTrailZeros.Text = res.Str("Remove trailing zeros");
        }

        // Initial display of values in page
        private void bindControls()
        {
            // The six numeric inputs take the digit counts in the same quantity order as the six
            // checkboxes below, which take the trailing-zero flags.
            bind.toControl(numConcentration, table.config, "decimalPts_con");
            bind.toControl(numLength, table.config, "decimalPts_ft");
            bind.toControl(numArea, table.config, "decimalPts_ft2");
            bind.toControl(numVolume, table.config, "decimalPts_ft3");
            bind.toControl(numMass, table.config, "decimalPts_lb");
            bind.toControl(numPressure, table.config, "decimalPts_psi");

            bind.toControl(cbxConcentration, table.config, "trailZero_con");
            bind.toControl(cbxLength, table.config, "trailZero_ft");
            bind.toControl(cbxArea, table.config, "trailZero_ft2");
            bind.toControl(cbxVolume, table.config, "trailZero_ft3");
            bind.toControl(cbxMass, table.config, "trailZeros_lb");
            bind.toControl(cbxPressure, table.config, "trailZero_psi");
        }
    }
}
