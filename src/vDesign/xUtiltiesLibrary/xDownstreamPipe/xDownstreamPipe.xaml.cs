/*
 * Front end for the downstream-pipe command, in which each of three buttons chooses a mode. A
 * click hides the window and clears the button's selected state. It then writes the mode flags and
 * the ids of the elements currently selected in Revit into the static DownstreamPipeOptions, and
 * calls RevitUT.downstreamPipe with a matching mode name. proxyOptions serves as the binding
 * DataContext.
 */
using System;
using System.Linq;
using System.Windows;

namespace xUtiltiesLibrary.xDownstreamPipe
{
    public partial class xDownstreamPipe : Window
    {
        /// <summary>
        /// Created with the window, but only the constructor taking RevitInfo binds it as
        /// DataContext, so the parameterless form has no bound options.
        /// </summary>
        public ZaldeTia.UtilitiesLibrary.xDownstreamPipe.ProxyDownstreamPipeOptions proxyOptions = new ZaldeTia.UtilitiesLibrary.xDownstreamPipe.ProxyDownstreamPipeOptions();
       
        public xDownstreamPipe()
        {
            InitializeComponent();
        }
        //======================
        public xDownstreamPipe(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);

            //-----Create the view.------
            DataContext = proxyOptions;
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1400);  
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
        private void BtnCreateExisting_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCreateExisting.Selected = false;
            // AddToSelection true with CleanupPipe false goes only with the "AddToSelection" mode;
            // the other two buttons set AddToSelection false.
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.AddToSelection = true;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.CleanupPipe = false;
            // The selection is read at click time, after Hide, so it is whatever is selected in
            // Revit when the button is pressed.
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.ElementIds 
                = RevitNameSpaceUT.RevitUT.revitInfo.uidoc.Selection.GetElementIds().ToList();
            RevitNameSpaceUT.RevitUT.downstreamPipe("AddToSelection");
        }
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCreate.Selected = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.AddToSelection = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.CleanupPipe = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.ElementIds 
                = RevitNameSpaceUT.RevitUT.revitInfo.uidoc.Selection.GetElementIds().ToList();
            RevitNameSpaceUT.RevitUT.downstreamPipe("NewSelection");
        }
        private void btnCleanupPipe_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;
            btnCleanupPipe.Selected = false;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.AddToSelection = false;
            // Only this button sets CleanupPipe true; all three still copy the current selection
            // before the call.
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.CleanupPipe = true;
            ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipeOptions.ElementIds 
                = RevitNameSpaceUT.RevitUT.revitInfo.uidoc.Selection.GetElementIds().ToList();
            RevitNameSpaceUT.RevitUT.downstreamPipe("CleanupPipe");
        }
    }
}
