/*
 * Front end for the pipes-at-peak command. The Revit constructor binds proxyOptions as
 * DataContext. On Loaded, localize limits the nipple length box to 0–48 inches, or 0–1220 in
 * metric, and subscribes a handler that copies each new value into proxyOptions.NippleLength. The
 * create button hides the window and calls RevitUT.connectPipeAtPeak with no arguments.
 */
using System;
using System.Windows;

namespace xUtiltiesLibrary.xPipesAtPeak
{
    /// <summary>
    /// Interaction logic for xPipesAtPeak.xaml
    /// </summary>
    public partial class xPipesAtPeak : Window
    {
        private readonly ZaldeTia.UtilitiesLibrary.xPipesAtPeak.ProxyPipeAtPeakOptions proxyOptions 
            = new ZaldeTia.UtilitiesLibrary.xPipesAtPeak.ProxyPipeAtPeakOptions();
        /// <summary>
        /// The parameterless constructor binds proxyOptions too, but skips RevitUT.init and the
        /// help video.
        /// </summary>
        public xPipesAtPeak()
        {
            InitializeComponent();
            //-----Create the view.------
            DataContext = proxyOptions;
        }
        //======================
        public xPipesAtPeak(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            DataContext = proxyOptions;
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 2100);  
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
        }
        //========================
        private void localize()
        {
            numNippleLength.Units = utilsNameSpace.convertMetricImperial.strInch;
            numNippleLength.ValueChanged += NumNippleLength_ValueChanged;
            numNippleLength.MinValue     = utilsNameSpace.convertMetricImperial.isMetric ? 0 : 0;
            numNippleLength.MaxValue     = utilsNameSpace.convertMetricImperial.isMetric ? 1220 : 48;  // 4 feet
        }
        private void NumNippleLength_ValueChanged(object sender, ControlLib.ValueChangedEventArgs e)
        {
            proxyOptions.NippleLength = numNippleLength.Value;
        }
        /// <summary>
        /// Unlike the other command forms here, this click writes no static options before calling
        /// the command.
        /// </summary>
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCreate.Selected = false;
            RevitNameSpaceUT.RevitUT.connectPipeAtPeak();
        }
    }
}
