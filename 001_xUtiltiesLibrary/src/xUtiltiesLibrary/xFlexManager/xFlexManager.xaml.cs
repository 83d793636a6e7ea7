/*
 * Builds a Revit dialog that offers flex pipe fitting configurations. The constructor first loads
 * the needed fitting families into the document inside one transaction. It then scans every pipe
 * fitting type and sorts the types by part type into tee, cross, tap, reducer and union lists.
 * From the specific families it recognises, it assembles named FlexConfiguration entries. Those
 * lists and the first configuration are placed on flexOptions, which becomes the DataContext. The
 * create button hides the window and passes the chosen configuration to createFlexManagerPipe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZaldeTia.UtilitiesLibrary.xFlexManager;


namespace xUtiltiesLibrary.xFlexManager
{
    public partial class xFlexManager : Window
    {
        public FlexOptions flexOptions = new FlexOptions();
        #region Constructor
        public xFlexManager()
        {
            InitializeComponent();
        }
        public xFlexManager(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitNameSpaceUT.RevitUT.init(this, rt);
            // loadFittingFamilies must come before loadFittings so that the families it loads are
            // present when the fitting types are collected.
            loadFittingFamilies();
            loadFittings();
            DataContext = flexOptions;
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 2500);
        }
        private void loadFamilyGroup(string family, string group)
        {
            // Loads one family name from the given library group. The caller is expected to hold
            // an open transaction, as loadFittingFamilies does.
            FenmeRia.LoadFamily.loadFamily(RevitNameSpaceUT.RevitUT.revitInfo.doc, group, family, null, false, true, true);
        }
        /// <summary>
        /// Loads the family required for creating the flex pipe configuration
        /// </summary>
        private void loadFittingFamilies()
        {
            // Loading families changes the document, and Revit allows that only inside a started
            // transaction, so all seven loads share this one transaction and are committed
            // together.
            Transaction t = new Transaction(RevitNameSpaceUT.RevitUT.revitInfo.doc, "Load Fitting Families");
            t.Start();
            var pipeV2Families = new List<string>();
            var pipeV1Families = new List<string>();
            
            pipeV2Families.Add(FlexOptions.POLFamily);
            pipeV2Families.Add(FlexOptions.POLCrossFamily);
            
            pipeV1Families.Add(FlexOptions.WeldOletFamily);
            pipeV1Families.Add(FlexOptions.ThreadedTeeFamily);
            pipeV1Families.Add(FlexOptions.ThreadedCrossFamily);
            pipeV1Families.Add(FlexOptions.ThreadedReducerFammily);
            pipeV1Families.Add(FlexOptions.ThreadedUnionFamily);

            // The weldolet and threaded families come from the "Pipe" group, and the two POL
            // families come from "PipeV2".
            foreach (string f in pipeV1Families)
            {
                loadFamilyGroup(f, "Pipe");
            }
            foreach (string f in pipeV2Families)
            {
                loadFamilyGroup(f, "PipeV2");
            }
            t.Commit();
        }
        private void loadFittings()
        {
            // Only element types in the pipe fitting category are collected, and the FamilySymbol
            // check below skips any other kind of type.
            var collector = new FilteredElementCollector(RevitNameSpaceUT.RevitUT.revitInfo.doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_PipeFitting);
            var tees = new ObservableCollection<FamilySymbol>();
            var crosses = new ObservableCollection<FamilySymbol>();
            var taps = new ObservableCollection<FamilySymbol>();
            var reducers = new ObservableCollection<FamilySymbol>();
            var unions = new ObservableCollection<FamilySymbol>();
            var flexConfig = new ObservableCollection<FlexConfiguration>();
            FamilySymbol tee = null;
            FamilySymbol cross = null;
            FamilySymbol plo = null;
            FamilySymbol polc = null;
            FamilySymbol tap = null;
            FamilySymbol reducer = null;
            FamilySymbol unionThreaded = null;

            foreach (Element e in collector)
            {
                if(e is FamilySymbol fs)
                {
                    Family f = fs.Family;
                    // The part type is read from the family rather than the symbol, so every
                    // symbol of one family lands in the same bucket.
                    var partType = (PartType)f.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger();

                        // Each list takes every symbol of its part type, while the named variables
                        // take a symbol only from the specific families. If such a family has
                        // several symbols, the last one seen wins.
                        if (partType == PartType.Tee)
                        {
                            tees.Add(fs);
                            if (f.Name == FlexOptions.POLFamily)
                            {
                                tee = fs;
                            }
                            else if (f.Name == FlexOptions.ThreadedTeeFamily)
                            {
                                plo = fs;
                            }
                                
                        }
                        else if (partType == PartType.Cross)
                        {
                            crosses.Add(fs);
                            if (f.Name == FlexOptions.POLCrossFamily)
                            {
                                cross = fs;
                            }
                            else if (f.Name == FlexOptions.ThreadedCrossFamily)
                            {
                                polc = fs;
                            }
                        }
                        else if (partType == PartType.SpudAdjustable || partType == PartType.SpudPerpendicular || partType == PartType.TapAdjustable || partType == PartType.TapPerpendicular)
                        {
                            // Spuds and taps, adjustable or perpendicular, all count as taps.
                            taps.Add(fs);
                            if (f.Name == FlexOptions.WeldOletFamily)
                            {
                                tap = fs;
                            }
                        }
                        else if (partType == PartType.Transition)
                        {
                            reducers.Add(fs);
                            if (f.Name == FlexOptions.ThreadedReducerFammily)
                            {
                                reducer = fs;
                            }
                        }
                        else if (partType == PartType.Union)
                        {
                            unions.Add(fs);
                            if (f.Name == FlexOptions.ThreadedUnionFamily)
                            {
                                unionThreaded = fs;
                            }
                        }
                    
                }
            }
            flexOptions.Taps = taps;
            flexOptions.Tees = tees;
            flexOptions.Crosses = crosses;
            flexOptions.Reducers = reducers;
            flexOptions.Unions = unions;
            // POL and Custom need the POL tee, the POL cross and the threaded reducer.
            // unionThreaded may still be null here and in every entry below. Custom differs only
            // in also carrying the weldolet tap and CanEdit.
            if (tee is not null && cross is not null && reducer is not null)
            {

                flexConfig.Add(new FlexConfiguration { CoreName = "POL", UnionSymbol = unionThreaded, ReducerSymbol = reducer, TeeSymbol = tee, CrossSymbol = cross, UseTap = false });
                flexConfig.Add(new FlexConfiguration { CoreName = "Custom", UnionSymbol = unionThreaded, ReducerSymbol = reducer, TeeSymbol = tee, CrossSymbol = cross, TapSymbol = tap, UseTap = false, CanEdit = true});
            }
            // Threaded Tee uses the symbols from the threaded tee and threaded cross families,
            // held in plo and polc.
            if (plo is not null && polc is not null && reducer is not null)
            {
                flexConfig.Add(new FlexConfiguration { CoreName = "Threaded Tee", UnionSymbol = unionThreaded, ReducerSymbol = reducer, TeeSymbol = plo, CrossSymbol = polc, UseTap = false});
            }
            // Tap needs only the weldolet and the reducer, and it leaves the tee and cross unset.
            if (tap is not null && reducer is not null)
            {
                flexConfig.Add(new FlexConfiguration { CoreName = "Tap", UnionSymbol = unionThreaded, ReducerSymbol = reducer, UseTap = true, TapSymbol = tap });
            }

            // Example: with just the POL tee, POL cross and threaded reducer present, the list is
            // POL then Custom (TapSymbol null), and this fallback is skipped. It runs only when
            // nothing has matched yet each of the four lists has a symbol, and it takes the first
            // of each.
            if (flexConfig.Count == 0 && tees.Count > 0 && crosses.Count > 0 && reducers.Count > 0 && unions.Count > 0)
            {
                //catch all for if there are other configurations to use
                flexConfig.Add(new FlexConfiguration { CoreName = "Custom", UnionSymbol = unions.First(), ReducerSymbol = reducers.First(), TeeSymbol = tees.First(), CrossSymbol = crosses.First(), TapSymbol = tap, UseTap = false, CanEdit = true});
            }
            // With no configuration the error is logged and the window closed, and
            // FlexConfigurations and FlexConfiguration are left unassigned.
            if (flexConfig.Count == 0)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.XUtilities, "No valid fittings found in project",true);
                Close();
                return;
            }
            flexOptions.FlexConfigurations =flexConfig;
            // Insertion order decides the default, so POL is preselected whenever its families
            // were found.
            flexOptions.FlexConfiguration = flexConfig.First();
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
            // The window is hidden rather than closed so that flexOptions stays reachable while
            // createFlexManagerPipe runs.
            Hide();
            this.Topmost = false;
            RevitNameSpaceUT.RevitUT.createFlexManagerPipe(flexOptions.FlexConfiguration);
        }

    }
}
