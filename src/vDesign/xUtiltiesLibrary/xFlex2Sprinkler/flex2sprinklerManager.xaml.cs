/*
 * A WPF window that collects options for turning flex pipes into sprinkler connections in the open
 * Revit document and then hands the work back to RevitUT. The constructor registers the window
 * with RevitUT, then fills the proxy's list of flex pipe types from the document and picks a
 * diameter. Only after that does it bind the proxy as DataContext. Window_Loaded wires the
 * cross-margin numeric control to the proxy. The create button hides the window and calls
 * RevitUT.flex2Sprinkler, which works from the state registered in init.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using utilsNameSpace;
using ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler;
using ZenbeRel;

namespace xUtiltiesLibrary.xFlex2Sprinkler {


    ///<Summary>
    ///  This class provides the xFlex2Sprinkler Window 
    ///</Summary>
    public partial class xFlex2Sprinkler : Window {

        /// <summary>
        /// Bound as DataContext, so every UI edit lands here before RevitUT.flex2Sprinkler runs.
        /// </summary>
        public ProxyFlex2SprinklerOptions proxyFlex2SprinklerOptions = new ProxyFlex2SprinklerOptions();


        #region Constructor

        public xFlex2Sprinkler() {

            InitializeComponent();
        }

        public xFlex2Sprinkler(RevitInfo rt) {

            InitializeComponent();

            // Must come first: loadFlexPipes reads the document through RevitUT.revitInfo.
            RevitUT.init(this, rt);

            loadFlexPipes();



            var c = cbxFlexSize.SelectedValue;

            // The remembered diameter is kept only if it is a key of FlexPipeSizes. Otherwise the
            // third key in the dictionary's enumeration order (ElementAt(2)) becomes the default.
            if (!proxyFlex2SprinklerOptions.FlexPipeSizes.ContainsKey(Flex2SprinklerOptions.FlexDiameter))
                proxyFlex2SprinklerOptions.FlexDiameter = proxyFlex2SprinklerOptions.FlexPipeSizes.Keys.ElementAt(2);

            DataContext = proxyFlex2SprinklerOptions;

            //Load the tutorial video

            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1500);
        }
        #endregion


        #region Helper Methods

        /// <summary>
        /// Gets the current flex pipe types and sizes
        /// </summary>
        void loadFlexPipes() {


            // Only element types of class FlexPipeType are collected, so instances placed in the
            // model are never listed.
            proxyFlex2SprinklerOptions.FlexPipeTypes = new ObservableCollection<FlexPipeType>(new FilteredElementCollector(RevitUT.revitInfo.doc)
                            .WhereElementIsElementType()
                            .OfClass(typeof(FlexPipeType))
                            .Cast<FlexPipeType>().ToList());

            // With no types there is nothing to choose, so the user is told and the window is
            // closed.
            if (proxyFlex2SprinklerOptions.FlexPipeTypes.Count == 0) {
                MessageBox.Show(res.Str("No FlexPipe types found in the project. Please load a FlexPipe type and try again."));
                Close();
                return;
            }

            bool found = false;

            // The remembered type is reused only if it still exists in this document. When
            // IsValidObject is false, found stays false and the first type is used instead.
            if (Flex2SprinklerOptions.FlexPipeType != null) {
                if (Flex2SprinklerOptions.FlexPipeType.IsValidObject)
                    found = proxyFlex2SprinklerOptions.FlexPipeTypes.Any(x => x.Id == Flex2SprinklerOptions.FlexPipeType.Id);
                // The stored type is swapped for the matching object from the new collection,
                // matched by Id, so that it is the same instance the combo box holds.
                if (found)
                    Flex2SprinklerOptions.FlexPipeType = proxyFlex2SprinklerOptions.FlexPipeTypes.First(x => x.Id == Flex2SprinklerOptions.FlexPipeType.Id);
            }

            if (Flex2SprinklerOptions.FlexPipeType == null || found == false)
                Flex2SprinklerOptions.FlexPipeType = proxyFlex2SprinklerOptions.FlexPipeTypes[0];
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

            // The control always shows inches. The upper limit switches between 1220 and 48
            // depending on the metric setting.
            numCrossMargin.Units = utilsNameSpace.convertMetricImperial.strInch;
            // This is subscribed only on Window_Loaded. Until then, changes to the control do not
            // reach the proxy's CrossOffset.
            numCrossMargin.ValueChanged += NumCrossMargin_ValueChanged;
            numCrossMargin.MinValue = utilsNameSpace.convertMetricImperial.isMetric ? 0 : 0;
            numCrossMargin.MaxValue = utilsNameSpace.convertMetricImperial.isMetric ? 1220 : 48;



        }

        /// <summary>
        /// Update Cross Offset from UI using Numeric Control
        /// </summary>
        void NumCrossMargin_ValueChanged(object sender, ValueChangedEventArgs e) {

            proxyFlex2SprinklerOptions.CrossOffset = numCrossMargin.Value;

        }




        /// <summary>
        /// The window is hidden, not closed, and drops Topmost before the long RevitUT routine
        /// runs, so it does not sit over Revit while the pipes are created.
        /// </summary>
        void BtnCreate_Click(object sender, EventArgs e) {

            Hide();
            Topmost = false;

            //We need to do this to make the longer process happen properly
            RevitUT.flex2Sprinkler();
        }

        #endregion
    }

}
