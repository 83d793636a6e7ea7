/*
 * A WPF window for tagging pipe elevations. It loads the document's levels into a bound proxy and
 * picks a default level before binding. The create button hides the window and calls
 * RevitUT.tagPipeElevation, which works from the state registered with RevitUT.init.
 */
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ZaldeTia.UtilitiesLibrary.xTagPipeElevation;
using ZenbeRel;

namespace xUtiltiesLibrary.xTagPipeElevation {


    public partial class xTagPipeElevation : Window {

        readonly ProxyPipeElevationOptions proxyPipeElevationoptions =
            new ProxyPipeElevationOptions();

        #region Constructor

        public xTagPipeElevation() {

            InitializeComponent();

        }

        public xTagPipeElevation(RevitInfo rt) {

            InitializeComponent();

            // Must run before loadLevels, which reads the document through RevitUT.revitInfo.
            RevitUT.init(this, rt);

            loadLevels();

            DataContext = proxyPipeElevationoptions;

            //Load the tutorial video
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1600);
        }
        #endregion


        #region Helper Methods

        void loadLevels() {

            var levelCollector = new Autodesk.Revit.DB.FilteredElementCollector(RevitUT.revitInfo.doc);

            // Collects every Level element in the document.
            var levelCollection =
                levelCollector.OfClass(typeof(Autodesk.Revit.DB.Level)).ToElements();

            proxyPipeElevationoptions.Levels =
                new ObservableCollection<Autodesk.Revit.DB.Level>(
                levelCollection.Cast<Autodesk.Revit.DB.Level>());

            // A SelectedLevel of null or one not in the new list is replaced. The active view's
            // level is tried first, then the first collected level. If the document has no levels,
            // SelectedLevel ends up null.
            if (!proxyPipeElevationoptions.Levels.Contains(proxyPipeElevationoptions.SelectedLevel)) {

                var planLevel =
                    RevitUT.revitInfo.doc.GetElement(
                        (RevitUT.revitInfo.doc.ActiveView).LevelId) as Autodesk.Revit.DB.Level;

                // GetElement with the cast gives null when the active view is not tied to a level,
                // for example a 3D or sheet view.
                if (planLevel == null) {
                                       
                    planLevel = levelCollection.FirstOrDefault() as Autodesk.Revit.DB.Level;
                }

                proxyPipeElevationoptions.SelectedLevel = planLevel;
            }
        }
        #endregion




        #region Event Methods

        /// <summary>
        /// Local the UI data
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e) {

            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");

            localize();

        }


        void localize() {

        }



        /// <summary>
        /// The window is hidden, not closed, before the long tagging routine runs.
        /// </summary>
        void BtnCreate_Click(object sender, System.EventArgs e) {

            Hide();
            Topmost = false;

            //We need to do this to make the longer process happen properly
            RevitUT.tagPipeElevation();
        }

        #endregion
    }

}
