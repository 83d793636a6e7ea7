/*
 * Front end for tagging pipe slope. Both buttons hide the window and set the static
 * PipeSlopeTagOptions.IsManual flag: false for the create button, true for the manual one. They
 * then call RevitUT.tagPipeSlope with the family looked up in PipeSlopeFamilies by SelectedFamily.
 * proxyPipeElevationoptions is bound as DataContext only by the Revit constructor.
 */
using System;
using System.Windows;

namespace xUtiltiesLibrary.xTagSlope
{
    /// <summary>
    /// Interaction logic for xTagSlope.xaml
    /// </summary>
    public partial class xTagSlope : Window
    {
        /// <summary>
        /// Only the RevitInfo constructor assigns this as DataContext; the parameterless one leaves
        /// the window unbound.
        /// </summary>
        private readonly ZaldeTia.UtilitiesLibrary.xTagSlope.ProxyPipeSlopeTagOptions proxyPipeElevationoptions = new ZaldeTia.UtilitiesLibrary.xTagSlope.ProxyPipeSlopeTagOptions();
        public xTagSlope()
        {
            InitializeComponent();
        }
        //=======================
        public xTagSlope(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            //-----Create the view.------
            DataContext = proxyPipeElevationoptions;
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1700);  
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
        }
        //========================
        private void localize()
        {
        }
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCreate.Selected = false;
            ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions.IsManual = false;
            // SelectedFamily is read at click time, so the family passed is whichever one it names
            // when the button is pressed.
            RevitNameSpaceUT.RevitUT.tagPipeSlope(ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions.PipeSlopeFamilies[ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions.SelectedFamily]);
        }
        private void BtnCreateManual_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCreateManual.Selected = false;
            ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions.IsManual = true;
            // Identical to the automatic path except that IsManual is true before the call.
            RevitNameSpaceUT.RevitUT.tagPipeSlope(ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions.PipeSlopeFamilies[ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions.SelectedFamily]);
        }
    }
}
