/*
 * A WPF page that binds the hanger option controls to a ProxyHangerOptions instance and sends its
 * manual-pick button to RevitUT.manualPickHanger. Handlers are attached in the constructor,
 * attached again on each Loaded and detached on Unloaded; because eventsOn detaches first, each
 * handler stays subscribed at most once. The unit labels are only set when the localization event
 * fires.
 */
using System.Security.Cryptography;
using System.Transactions;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitNameSpaceUT;
using static System.Net.Mime.MediaTypeNames;
using RevitCmdNameSpace;
using ZenbeRel;
using Autodesk.Revit.DB.Plumbing;

namespace QuavaTor.frames
{
    public partial class frame_HangerOptions : Page
    {
        /// <summary>
        /// Created once per page instance and kept as the DataContext for the page's lifetime.
        /// </summary>
        private ProxyHangerOptions options = new ProxyHangerOptions();
        public frame_HangerOptions()
        {
            InitializeComponent();
            DataContext = options;
            eventsOn();
        }

        void eventsOn()
        {
            // Removing before adding makes the constructor call followed by the Loaded call safe.
            eventsOff();
            btnManualHangerPick.Click += BtnManualHangerPick_Click;
            res.localizationEvent += localize;
        }

        private void BtnManualHangerPick_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RevitUT.manualPickHanger();
        }

        void eventsOff()
        {
            btnManualHangerPick.Click -= BtnManualHangerPick_Click;
            res.localizationEvent -= localize;
        }

        /// <summary>
        /// Every listed unit label receives the same feet string, whatever name is passed.
        /// </summary>
        void localize(string Name)
        {
            lblHangerElevationUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            lblRodLengthUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            lblDimensionOffsetUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            lblSpacingUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
            lblSpacingMinDistanceUnits.Text = BelsaVia.ConvertMetricImperial.strFeet;
        }


        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOn();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Detaches the button and localization handlers attached in the constructor and on each Loaded.
            eventsOff();
        }
    }
}
