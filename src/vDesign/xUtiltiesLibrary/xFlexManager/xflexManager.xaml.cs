/*
 * A WPF window that lets the user pick a set of fittings for building flex pipe connections. The
 * constructor first loads the stock tee, cross, tap, reducer and union families into the document
 * inside one transaction. It then scans every pipe fitting type in the project and sorts each one
 * by its family part type into observable lists. From those lists it builds the named
 * configurations the user can choose from. The chosen configuration is passed to
 * RevitUT.createFlexManagerPipe when the create button is pressed.
 */
using ControlLib;

using utilsNameSpace;

using RevitNameSpaceUT;

using System.Windows;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB;
using ZaldeTia.UtilitiesLibrary.xFlexManager;
using RevitCmdNameSpace;
using FenmeRia;
using ZenbeRel;
using System.Linq;
using BelsaVia;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Controls;

namespace xUtiltiesLibrary.xFlexManager {
    public partial class xFlexManager : Window {

        public FlexOptions flexOptions = new FlexOptions();        

        #region Constructor

        public xFlexManager() {

            InitializeComponent();
            
        }

        public xFlexManager(RevitInfo rt) {

            InitializeComponent();

            // Must run before the loaders, which take the document from RevitUT.revitInfo.
            RevitUT.init(this, rt);

            //get the proper families...
            loadFittingFamilies();

            //get the existing fitting types from the project...
            loadFittings();

            // Bound only after loadFittings has filled the lists and the default configuration.
            DataContext = flexOptions;

            //Load the tutorial video
            FrameUtils.setVideoFrame(frameHelpVideo, config.title, 2500);
        }
        #endregion


        #region Helper Methods

        /// <summary>
        /// Loads Flex Family from Revit Family Library if not currently loaded
        /// </summary>
        void loadFamilyGroup(string family, string group) {

            // Loads one named family from the given library group. The family name and group are
            // passed in reverse order to the order of this method's parameters.
            FenmeRia.LoadFamily.loadFamily(RevitUT.revitInfo.doc, group, family, null, false, true, true);

        }


        /// <summary>
        /// Runs before loadFittings, so that families loaded here are found by its collector. All
        /// loads share one transaction, which is committed once at the end.
        /// </summary>
        void loadFittingFamilies() {

            //get the families we need...
           Transaction t = new Transaction(RevitUT.revitInfo.doc, "Load Fitting Families");
            t.Start();

            List<string> ftgFamilies = new List<string>();
            List<string> tapFamilies = new List<string>();

            ftgFamilies.Add(FlexOptions.POLFamily);
            ftgFamilies.Add(FlexOptions.POLCrossFamily);

            tapFamilies.Add(FlexOptions.WeldOletFamily);
            tapFamilies.Add(FlexOptions.ThreadedTeeFamily);
            tapFamilies.Add(FlexOptions.ThreadedCrossFamily);
            tapFamilies.Add(FlexOptions.ThreadedReducerFammily);
            tapFamilies.Add(FlexOptions.ThreadedUnionFamily);

            //get the others needed...
            foreach (string s in tapFamilies)
                loadFamilyGroup(s, "Pipe");


            foreach (string s in ftgFamilies)
                loadFamilyGroup(s, "PipeV2");


            t.Commit();

        }


        /// <summary>
        /// Loads all appropriate fittings to be used for the Flex-Pipe Manager dialog
        /// </summary>
        void loadFittings() {

            //gets all Revit fitings...
            FilteredElementCollector collector = new FilteredElementCollector(RevitUT.revitInfo.doc)
                     .WhereElementIsElementType()
                     .OfCategory(BuiltInCategory.OST_PipeFitting);



            ObservableCollection<FamilySymbol> revitTees = new ObservableCollection<FamilySymbol>();
            ObservableCollection<FamilySymbol> revitCrosses = new ObservableCollection<FamilySymbol>();
            ObservableCollection<FamilySymbol> revitTaps = new ObservableCollection<FamilySymbol>();
            ObservableCollection<FamilySymbol> revitReducers = new ObservableCollection<FamilySymbol>();
            ObservableCollection<FamilySymbol> revitUnions = new ObservableCollection<FamilySymbol>();
            ObservableCollection<FlexConfiguration> config = new ObservableCollection<FlexConfiguration>();

            FamilySymbol polTee = null, polCross = null, threadTee = null, threadCross = null, tap = null, reducer = null, union = null;

            // Every pipe fitting type goes into at most one list, chosen by its family's part
            // type. A symbol whose family name matches a stock family is also kept as that slot's
            // candidate. When a family has several symbols, the last one met in collector order
            // wins.
            foreach (var ftg in collector) {

                if (ftg is FamilySymbol fs) {


                    var f = fs.Family;

                    // The part type is read as an integer from the family parameter and cast to
                    // PartType.
                    PartType pt = (PartType)f.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger();

                    //Add exisitng Fittings to container
                    if (pt == PartType.Tee) {

                        revitTees.Add(fs);
                        if (f.Name == FlexOptions.POLFamily)
                            polTee = fs;
                        else if (f.Name == FlexOptions.ThreadedTeeFamily)
                            threadTee = fs;
                    }

                    //Add exisitng Fittings to container
                    else if (pt == PartType.Cross) {

                        revitCrosses.Add(fs);
                        if (f.Name == FlexOptions.POLCrossFamily)
                            polCross = fs;
                        else if (f.Name == FlexOptions.ThreadedCrossFamily)
                            threadCross = fs;
                    }

                    else if (pt == PartType.SpudAdjustable || pt == PartType.SpudPerpendicular || pt == PartType.TapAdjustable || pt == PartType.TapPerpendicular) {

                        revitTaps.Add(fs);
                        if (f.Name == FlexOptions.WeldOletFamily)
                            tap = fs;
                    }

                    else if (pt == PartType.Transition) {

                        revitReducers.Add(fs);

                        if (f.Name == FlexOptions.ThreadedReducerFammily)
                            reducer = fs;
                    }

                    else if (pt == PartType.Union) {

                        revitUnions.Add(fs);
                        if (f.Name == FlexOptions.ThreadedUnionFamily)
                            union = fs;
                    }
                }
            }




            //Stock - POL Tee, POL Cross, Weldolet, Reducer, Union
            flexOptions.Taps = revitTaps;
            flexOptions.Tees = revitTees;
            flexOptions.Crosses = revitCrosses;
            flexOptions.Reducers = revitReducers;
            flexOptions.Unions = revitUnions;

            // Union and tap may still be null in these configurations. Only the POL tee, POL cross
            // and threaded reducer are required. For example, with those three present but no
            // union family, both POL and Custom are added with a null UnionSymbol.
            if (polTee != null && polCross != null && reducer != null) {
                config.Add(new FlexConfiguration() {
                    CoreName = "POL",
                    UnionSymbol = union,
                    ReducerSymbol = reducer,
                    TeeSymbol = polTee,
                    CrossSymbol = polCross,
                    UseTap = false
                });

                // Custom starts from the same stock symbols but is marked editable and also
                // carries the tap symbol.
                config.Add(new FlexConfiguration() {
                    CoreName = "Custom",
                    UnionSymbol = union,
                    ReducerSymbol = reducer,
                    TeeSymbol = polTee,
                    CrossSymbol = polCross,
                    TapSymbol = tap,
                    UseTap = false,
                    CanEdit = true
                });
            }



            //Threadlets - Threaded Tee, Threaded Cross, Reducer, Union
            if (threadTee != null && threadCross != null && reducer != null)
                config.Add(new FlexConfiguration() {
                    CoreName = "Threaded Tee",
                    UnionSymbol = union,
                    ReducerSymbol = reducer,
                    TeeSymbol = threadTee,
                    CrossSymbol = threadCross,
                    UseTap = false
                });

            //Going to just use Tap types (no pipe)
            if (tap != null && reducer != null)
                config.Add(new FlexConfiguration() {
                    CoreName = "Tap",
                    UnionSymbol = union,
                    ReducerSymbol = reducer,
                    UseTap = true,
                    TapSymbol = tap,
                });


            //for Custom used only if POL and Threadlets not available
            if (config.Count == 0 && revitTees.Count > 0 && revitCrosses.Count > 0 && revitReducers.Count > 0 && revitUnions.Count > 0)
                config.Add(new FlexConfiguration() {
                    CoreName = "Custom",
                    UnionSymbol = revitUnions.First(),
                    ReducerSymbol = revitReducers.First(),
                    TeeSymbol = revitTees.First(),
                    CrossSymbol = revitCrosses.First(),
                    TapSymbol = tap,
                    UseTap = false,
                    CanEdit = true,
                }) ;


            // No configuration means nothing can be built, so the error is logged and the window
            // is closed before any options are assigned.
            if (config.Count == 0) {
                log.fatal(log.eApp.revit, "No valid fittings found in project", true);
                Close();
                return;
            }

            flexOptions.FlexConfigurations = config;
            // The first configuration added becomes the default. POL takes precedence when
            // present, then Threaded Tee, then Tap, then the fallback Custom.
            flexOptions.FlexConfiguration = config.First();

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
        /// Hidden, not closed, before the long creation routine runs. Only the selected
        /// configuration is passed on.
        /// </summary>
        void BtnCreate_Click(object sender, EventArgs e) {

            Hide();
            Topmost = false;

            //We need to do this to make the longer process happen properly
            RevitUT.createFlexManagerPipe(flexOptions.FlexConfiguration);
        }

        #endregion
    }

}
