/*
 * Prepares a Revit dialog for tagging pipe elevations. It lists the document's levels, makes sure
 * a level is selected and binds the proxy options as DataContext. On create it hides itself and
 * runs tagPipeElevation.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using static utilsNameSpace.convertMetricImperial;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.xTagPipeElevation;

namespace xUtiltiesLibrary.xTagPipeElevation
{
    public partial class xTagPipeElevation : Window
    {
        readonly ProxyPipeElevationOptions proxyPipeElevationoptions = new ProxyPipeElevationOptions();

        #region Constructor
        public xTagPipeElevation()
        {
            InitializeComponent();
        }
        public xTagPipeElevation(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            // Levels are filled before DataContext is set, so the bound view starts with a
            // populated list and a selected level.
            loadLevels();
            DataContext = proxyPipeElevationoptions;
            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1600);
        }
        private void loadLevels()
        {
            var filer = new FilteredElementCollector(RevitNameSpaceUT.RevitUT.revitInfo.doc);
            var levels = filer.OfClass(typeof(Level)).ToElements();
            proxyPipeElevationoptions.Levels = new ObservableCollection<Level>(levels.Cast<Level>());
            // A selected level that is missing from the fresh list is replaced by the active
            // view's level. When the view has no level, the lookup yields no Level and the first
            // collected level is used. With no levels at all, the selection becomes null.
            if (!proxyPipeElevationoptions.Levels.Contains(proxyPipeElevationoptions.SelectedLevel))
            {
                Level l = RevitNameSpaceUT.RevitUT.revitInfo.doc.GetElement(RevitNameSpaceUT.RevitUT.revitInfo.doc.ActiveView.LevelId) as Level ?? levels.FirstOrDefault() as Level;
                proxyPipeElevationoptions.SelectedLevel = l;
            }

        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
        }

        private void localize()
        { }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            // Hiding rather than closing keeps the proxy options alive while tagPipeElevation
            // runs.
            Hide();
            this.Topmost = false;
            RevitNameSpaceUT.RevitUT.tagPipeElevation();
        }
    }
}
