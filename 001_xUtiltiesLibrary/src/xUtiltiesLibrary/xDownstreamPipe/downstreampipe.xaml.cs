/*
 * Window with three buttons that start the downstream-pipe command in different modes. Each button
 * hides the window and clears its Selected state. It then writes the static DownstreamPipeOptions
 * flags and the current Revit selection ids before calling RevitUT.downstreamPipe with a mode
 * string. Existing sets AddToSelection, Create sets neither flag, and Cleanup sets CleanupPipe.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;


using utilsNameSpace;
using RevitNameSpaceUT;
using Res = ZenbeRel.res;
using Plumbing = Autodesk.Revit.DB.Plumbing;

namespace xUtiltiesLibrary.xDownstreamPipe
{
    /// <summary>
    /// Interaction logic for DownstreamPipe.xaml
    /// </summary>
    public partial class xDownstreamPipe : Window
    {
        /// <summary>
        /// Used as DataContext only by the Revit constructor; the parameterless one leaves the
        /// window unbound.
        /// </summary>
        public ZaldeTia.UtilitiesLibrary.xDownstreamPipe.ProxyDownstreamPipeOptions proxyOptions = new ZaldeTia.UtilitiesLibrary.xDownstreamPipe.ProxyDownstreamPipeOptions();

        public xDownstreamPipe()
        {
            InitializeComponent();
        }

        public xDownstreamPipe(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            DataContext = proxyOptions;

            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, config.title, 1400);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = Res.imageSourceIcon("zenvizo1");
            localize();
        }

        /// <summary>
        /// Nothing is localized yet, though Window_Loaded still calls this.
        /// </summary>
        private void localize()
        {
        }

        private void BtnCreateExisting_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            btnCreateExisting.Selected = false;
            // Adds to the existing selection: AddToSelection true, CleanupPipe false, mode
            // "AddToSelection".
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.AddToSelection = true;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.CleanupPipe = false;
            // The selection ids are captured when the button is clicked, so they reflect whatever
            // is selected at that moment.
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.ElementIds = RevitUT.revitInfo.uidoc.Selection.GetElementIds().ToList();
            RevitUT.downstreamPipe("AddToSelection");
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            btnCreate.Selected = false;
            // Both flags are false here, so the mode "NewSelection" is told not to add to the
            // selection.
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.AddToSelection = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.CleanupPipe = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.ElementIds = RevitUT.revitInfo.uidoc.Selection.GetElementIds().ToList();
            RevitUT.downstreamPipe("NewSelection");
        }


        private void btnCleanupPipe_Click(object sender, EventArgs e)
        {
            Hide(); Topmost = false;
            btnCleanupPipe.Selected = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.AddToSelection = false;
            // CleanupPipe is true and AddToSelection false, matching the "CleanupPipe" mode
            // string.
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.CleanupPipe = true;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.ElementIds = RevitUT.revitInfo.uidoc.Selection.GetElementIds().ToList();
            RevitUT.downstreamPipe("CleanupPipe");
        }
    }
}
