/*
 * Window for healing pipes. A numeric box sets the maximum distance, and three buttons choose what
 * to heal. Each change to the box is copied into the bound proxy options. Each button hides the
 * window and sets the static HealType, ALL, BOX or SPECIFIC, before calling RevitUT.healPipes with
 * the matching string "All", "Box" or "Pick2".
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;


using utilsNameSpace;
using RevitNameSpaceUT;
using Res = ZenbeRel.res;

namespace xUtiltiesLibrary.xHealPipe
{
    /// <summary>
    /// Interaction logic for HealPipe.xaml
    /// </summary>
    public partial class xHealPipe : Window
    {
        /// <summary>
        /// Bound as DataContext by both constructors, so its values are shared with the window's
        /// bindings either way.
        /// </summary>
        private readonly ZaldeTia.UtilitiesLibrary.xHealPipe.ProxyHealPipeOptions proxyHealPipeOptions = new ZaldeTia.UtilitiesLibrary.xHealPipe.ProxyHealPipeOptions();

        public xHealPipe()
        {
            InitializeComponent();
            DataContext = proxyHealPipeOptions;
        }

        public xHealPipe(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            DataContext = proxyHealPipeOptions;

            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, config.title, 2000);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = Res.imageSourceIcon("zenvizo1");
            localize();
        }

        private void localize()
        {
            // Setup runs from Window_Loaded, so value changes made before the window loads are not
            // copied to the proxy.
            numPipeDistance.Units = convertMetricImperial.strInch;
            numPipeDistance.ValueChanged += NumCrossMargin_ValueChanged;
            numPipeDistance.MinValue = (convertMetricImperial.isMetric) ? 0 : 0;
            // The minimum is 0 in both unit systems. The maximum is 1220 in metric and 48 in
            // imperial, and 48 in × 25.4 = 1219.2 mm, so both caps are about the same length.
            numPipeDistance.MaxValue = (convertMetricImperial.isMetric) ? 1220 : 48;
        }

        private void NumCrossMargin_ValueChanged(object sender, ControlLib.ValueChangedEventArgs e)
        {
            // Copies the control's current value unchanged, in whatever units the control
            // displays.
            proxyHealPipeOptions.MaxDistance = numPipeDistance.Value;
        }

        private void BtnHealAll_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeOptions.HealType = ZaldeTia.UtilitiesLibrary.xHealPipe.HealType.ALL;
            btnHealAll.Selected = false;
            RevitUT.healPipes("All");
        }

        private void BtnHealBox_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            btnHealBox.Selected = false;
            ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeOptions.HealType = ZaldeTia.UtilitiesLibrary.xHealPipe.HealType.BOX;
            RevitUT.healPipes("Box");
        }

        private void BtnHealTwo_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            btnHealTwo.Selected = false;
            ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeOptions.HealType = ZaldeTia.UtilitiesLibrary.xHealPipe.HealType.SPECIFIC;
            RevitUT.healPipes("Pick2");
        }
    }
}
