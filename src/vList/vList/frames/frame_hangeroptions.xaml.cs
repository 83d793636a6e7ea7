/*
 * Code-behind for a hanger options page whose bindings read a DorsaNor.ProxyHangerOptions instance
 * set as the DataContext. It wires a button that starts manual hanger picking through the Revit
 * command layer. It also subscribes to localization events, which set every unit label to the feet
 * string. Handlers are attached in the constructor and again on Loaded, and detached on Unloaded.
 */
using ControlLib;
using vListData;
using BelsaVia;
using vList;
using vList.helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZenbeRel;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame_HangerOptions.xaml
    /// </summary>
    public partial class frame_HangerOptions : Page
    {
        DorsaNor.ProxyHangerOptions options = new DorsaNor.ProxyHangerOptions();
        public frame_HangerOptions()
        {
            InitializeComponent();

            this.DataContext = options;
            eventsOn();
        }

        private void eventsOn()
        {
            // Detaching first keeps each handler attached at most once, since both the constructor
            // and Page_Loaded call this method.
            eventsOff();
            btnManualHangerPick.Click += BtnManualHangerPick_Click;
            res.localizationEvent += localize;
        }

        private void BtnManualHangerPick_Click(object sender, RoutedEventArgs e)
        {
            RevitCmdNameSpace.vListCommands.manualPickHanger();
        }

        private void eventsOff()
        {
            btnManualHangerPick.Click -= BtnManualHangerPick_Click;
            res.localizationEvent -= localize;
        }

        /// <summary>
        /// The Name argument is ignored. Each of the five unit labels gets the same
        /// ConvertMetricImperial.strFeet text on every localization event.
        /// </summary>
        private void localize(string Name)
        {
            lblHangerElevationUnits.Text = ConvertMetricImperial.strFeet;
            lblRodLengthUnits.Text = ConvertMetricImperial.strFeet;
            lblDimensionOffsetUnits.Text = ConvertMetricImperial.strFeet;
            lblSpacingUnits.Text = ConvertMetricImperial.strFeet;
            lblSpacingMinDistanceUnits.Text = ConvertMetricImperial.strFeet;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached in the constructor and on each Loaded. After Unloaded, the
            // button and localization stay detached until the page is loaded again.
            eventsOff();
        }

    }
}
