/*
 * Hosts a Revit dialog for tagging pipe slopes. The proxy slope options are its DataContext, and
 * two buttons start tagging in automatic or manual mode.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using static utilsNameSpace.convertMetricImperial;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.xTagSlope;

namespace xUtiltiesLibrary.xTagSlope
{
    public partial class xTagSlope : Window
    {
        readonly ProxyPipeSlopeTagOptions proxyPipeElevationoptions = new ProxyPipeSlopeTagOptions();

        #region Constructor
        public xTagSlope()
        {
            InitializeComponent();
        }
        public xTagSlope(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            DataContext = proxyPipeElevationoptions;
            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1700);
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
        }

        private void localize()
        { }


        /// <summary>
        /// The two handlers differ only in the value given to IsManual. The static flag is set
        /// before tagPipeSlope is called, so it is already in place when that call runs. The family
        /// passed is the PipeSlopeFamilies entry for SelectedFamily.
        /// </summary>
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            // Resets the button's Selected state before control passes to tagPipeSlope.
            btnCreate.Selected = false;
            PipeSlopeTagOptions.IsManual = false;
            RevitNameSpaceUT.RevitUT.tagPipeSlope(PipeSlopeTagOptions.PipeSlopeFamilies[PipeSlopeTagOptions.SelectedFamily]);
        }

        private void BtnCreateManual_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCreateManual.Selected = false;
            // True here marks the manual run; the other handler sets false for the automatic one.
            PipeSlopeTagOptions.IsManual = true;
            RevitNameSpaceUT.RevitUT.tagPipeSlope(PipeSlopeTagOptions.PipeSlopeFamilies[PipeSlopeTagOptions.SelectedFamily]);
        }
    }
}
