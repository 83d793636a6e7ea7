/*
 * Hosts a hanger-options page whose bindings read and write a ProxyHangerOptions instance set as
 * its DataContext. eventsOn attaches the button click and the shared localization event after
 * first detaching both, so repeated calls never double-subscribe; removal with a fresh delegate
 * works because delegates compare equal by target and method.
 */
using configNameSpace;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelsaVia;
using DorsaNor;
using ZenbeRel;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame_HangerOptions.xaml
    /// </summary>
    public partial class frame_HangerOptions : Page
    {
        private ProxyHangerOptions options = new ProxyHangerOptions();

        public frame_HangerOptions()
        {

            InitializeComponent();
            this.DataContext = this.options;
            // Subscribes at construction, unsubscribes on Unload and re-subscribes on Load.
            this.eventsOn();
        }

        private void eventsOn()
        {
            this.eventsOff();
            this.btnManualHangerPick.Click += this.BtnManualHangerPick_Click;
            res.localizationEvent += new res.localizationEventDelegate(this.localize);
        }

        private void BtnManualHangerPick_Click(object sender, RoutedEventArgs e)
        {
            // Hands the manual pick to the Revit command layer; the page itself does no selection.
            RevitCmdNameSpace.vListCommands.manualPickHanger();
        }

        private void eventsOff()
        {
            this.btnManualHangerPick.Click -= this.BtnManualHangerPick_Click;
            res.localizationEvent -= new res.localizationEventDelegate(this.localize);
        }

        /// <summary>
        /// Name is ignored; every unit label is set to the same feet string from
        /// ConvertMetricImperial whenever localization fires.
        /// </summary>
        private void localize(string Name)
        {
            this.lblHangerElevationUnits.Text = ConvertMetricImperial.strFeet;
            this.lblRodLengthUnits.Text = ConvertMetricImperial.strFeet;
            this.lblDimensionOffsetUnits.Text = ConvertMetricImperial.strFeet;
            this.lblSpacingUnits.Text = ConvertMetricImperial.strFeet;
            this.lblSpacingMinDistanceUnits.Text = ConvertMetricImperial.strFeet;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
    }

    public class LengthValidationRule : ValidationRule
    {
        public static bool validationErrors;

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            throw new Exception("LengthValidationRule");
        }
    }
}
