/*
 * Window for connecting pipes at a peak, with a nipple-length input and one create button. Each
 * change to the numeric box is copied into the bound proxy options. The button hides the window,
 * clears its Selected state and calls RevitUT.connectPipeAtPeak.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;


using RevitCmdNameSpace;
using utilsNameSpace;
using RevitNameSpaceUT;
using Res = ZenbeRel.res;

namespace xUtiltiesLibrary.xPipesAtPeak
{
    /// <summary>
    /// Interaction logic for PipesAtPeak.xaml
    /// </summary>
    public partial class xPipesAtPeak : Window
    {
        /// <summary>
        /// Bound as DataContext in both constructors.
        /// </summary>
        private readonly ZaldeTia.UtilitiesLibrary.xPipesAtPeak.ProxyPipeAtPeakOptions proxyOptions = new ZaldeTia.UtilitiesLibrary.xPipesAtPeak.ProxyPipeAtPeakOptions();

        public xPipesAtPeak()
        {
            InitializeComponent();
            DataContext = proxyOptions;
        }

        public xPipesAtPeak(RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            DataContext = proxyOptions;

            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, config.title, 2100);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = Res.imageSourceIcon("zenvizo1");
            localize();
        }

        private void localize()
        {
            numNippleLength.Units = convertMetricImperial.strInch;
            // Subscribed from Window_Loaded, so edits are copied only once the window has loaded.
            numNippleLength.ValueChanged += NumNippleLength_ValueChanged;
            numNippleLength.MinValue = (convertMetricImperial.isMetric) ? 0 : 0;
            // The cap is 1220 in metric and 48 in imperial; 48 × 25.4 = 1219.2 mm, so both limits
            // are about the same length.
            numNippleLength.MaxValue = (convertMetricImperial.isMetric) ? 1220 : 48;
        }

        private void NumNippleLength_ValueChanged(object sender, ControlLib.ValueChangedEventArgs e)
        {
            // The value is stored unconverted, in the control's displayed units.
            proxyOptions.NippleLength = numNippleLength.Value;
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            btnCreate.Selected = false;
            RevitUT.connectPipeAtPeak();
        }
    }
}
