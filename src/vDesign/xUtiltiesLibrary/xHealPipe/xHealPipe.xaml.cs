/*
 * Front end for the heal-pipe command. The Revit constructor binds proxyHealPipeOptions as
 * DataContext and sets up the help video. On Loaded, localize configures the distance box and
 * subscribes its change handler, which copies each new value into MaxDistance. Each of the three
 * buttons hides the window, sets the static HealPipeOptions.HealType and calls RevitUT.healPipes
 * with a matching mode name: ALL with "All", BOX with "Box", SPECIFIC with "Pick2".
 */
using System;
using System.Windows;

namespace xUtiltiesLibrary.xHealPipe
{
    /// <summary>
    /// Interaction logic for xHealPipe.xaml
    /// </summary>
    public partial class xHealPipe : Window
    {
        private readonly ZaldeTia.UtilitiesLibrary.xHealPipe.ProxyHealPipeOptions 
            proxyHealPipeOptions = new ZaldeTia.UtilitiesLibrary.xHealPipe.ProxyHealPipeOptions();
        //========================
        public xHealPipe()
        {
            InitializeComponent();
            //-----Create the view.------
            DataContext = proxyHealPipeOptions;
        }
        //================
        public xHealPipe(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            DataContext = proxyHealPipeOptions;
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 2000);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
        }
        //========================
        private void localize()
        {
            numPipeDistance.Units = utilsNameSpace.convertMetricImperial.strInch;
            // The handler is attached in localize, which runs from Window_Loaded, so MaxDistance
            // only follows edits made after the window has loaded.
            numPipeDistance.ValueChanged += NumCrossMargin_ValueChanged;
            numPipeDistance.MinValue = utilsNameSpace.convertMetricImperial.isMetric ? 0 : 0;
            // Both systems cap at four feet: 48 inches, or 48 × 25.4 = 1219.2 rounded up to 1220
            // in metric units.
            numPipeDistance.MaxValue = utilsNameSpace.convertMetricImperial.isMetric ? 1220 : 48;  // 4 feet
        }
        private void NumCrossMargin_ValueChanged(object sender, ControlLib.ValueChangedEventArgs e)
        {
            // The proxy receives the control's Value in whatever unit the box shows; no conversion
            // happens here.
            proxyHealPipeOptions.MaxDistance = numPipeDistance.Value;
        }
        private void BtnHealAll_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeOptions.HealType = ZaldeTia.UtilitiesLibrary.xHealPipe.HealType.ALL;
            btnHealAll.Selected = false;
            RevitNameSpaceUT.RevitUT.healPipes("All");
        }
        private void BtnHealBox_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnHealBox.Selected = false;
            ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeOptions.HealType = ZaldeTia.UtilitiesLibrary.xHealPipe.HealType.BOX;
            RevitNameSpaceUT.RevitUT.healPipes("Box");
        }
        private void BtnHealTwo_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnHealTwo.Selected = false;
            ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeOptions.HealType = ZaldeTia.UtilitiesLibrary.xHealPipe.HealType.SPECIFIC;
            RevitNameSpaceUT.RevitUT.healPipes("Pick2");
        }
    }
}
