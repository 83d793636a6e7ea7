/*
 * Steps through the traced pipe paths one at a time, lets the user set end preps, colors, make-on
 * and flange options for each path, and creates a weld or thread line from it. Page_Loaded points
 * an enumerator at the first path, highlights that path's elements and binds the controls. OK or
 * Just do it calls processLine, which creates lines and advances until the paths run out or a path
 * needs user input. The selection handlers write choices into table.config and refresh the
 * make-on/flange area. When every path is done, the tables are re-read and validated, and
 * traceEvent and showMeListedLine are raised.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlLib;
using BelsaVia;
using vListData;
using vListWizard;
using ZenbeRel;
using vList.helpers;
using RevitCmdNameSpace;
using configNameSpace;
using System;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame createlines.xaml
    /// </summary>
    public partial class frameLineNames : Page
    {
        /// <summary>
        /// Raised with "done" when processLine reaches the end of the paths, after the tables have
        /// been re-read and validated.
        /// </summary>
        public delegate void traceEventDelegate(string action);
        public static event traceEventDelegate traceEvent;

        /// <summary>
        /// Path shown on the page right now; the handlers check isWeldLine/isThreadLine on it to
        /// decide whether the weld or the thread fields of table.config are written.
        /// </summary>
        RevitTraceInterface.InterfacePaths currentPipeLine;
        /// <summary>
        /// Set by Just do it for the kind of the current line. While a flag is set, processLine
        /// runs through later paths of that kind without stopping. Both flags are cleared on a
        /// project change and when all paths are done.
        /// </summary>
        public static bool processAllWeld, processAllThread;
        /// <summary>
        /// Enumerator over the traced paths, created in Page_Loaded and advanced by processLine; a
        /// null Current is treated as the end of the paths.
        /// </summary>
        Dictionary<long, RevitTraceInterface.InterfacePaths>.ValueCollection.Enumerator currentLinePtr;
        /// <summary>
        /// Names and element ids of the lines created in one processLine run. They are reset at its
        /// start and handed to clearElementsCreateTags when the run stops or ends.
        /// </summary>
        List<string> processedLineNames;
        List<long> processedElements;

        /// <summary>
        /// Diameter baseline for the break-on-size checks, one per line kind; 0 means no baseline
        /// yet. Set in the constructor and updated only by processLine, so it carries over between
        /// runs.
        /// </summary>
        double lastWeldDiameter, lastThreadDiameter;
        /// <summary>
        /// Kind of the most recently created line; after the last path it picks which list showme
        /// opens.
        /// </summary>
        bool bLastIsWeld;


        /// <summary>
        /// Binding to table.config lets the XAML fields read and write the config's line names;
        /// both diameter baselines start unset.
        /// </summary>
        public frameLineNames()
        {
            InitializeComponent();
            DataContext = table.config;
            lastWeldDiameter = 0;
            lastThreadDiameter = 0;
        }

        /// <summary>
        /// eventsOff runs first, so calling this more than once does not attach a second copy of
        /// any handler. It is reached on load through localize, which ends with this call.
        /// </summary>
        public void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            btnCancel.Click += BtnCancel_Click;
            btnOk.Click += BtnOk_Click;
            btnGo.Click += BtnGo_Click;
            btnMultPipeThread.Click += BtnPipeMap_Click;
            btnMultPipeWeld.Click += BtnPipeMap_Click;

            ConfigData.configChangedEvent += ConfigData_configChangedEvent;

            cbxWeldStartPrep.SelectionChanged += CbxWeldStartPrep_SelectionChanged;
            cbxWeldMidPrep.SelectionChanged += CbxWeldMidPrep_SelectionChanged;
            cbxWeldEndPrep.SelectionChanged += CbxWeldEndPrep_SelectionChanged;
            cbxThreadEndPrep.SelectionChanged += CbxThreadEndPrep_SelectionChanged;
            cbxThreadColor.SelectionChanged += CbxThreadColor_SelectionChanged;
            cbxWeldOutlet.SelectionChanged += CbxWeldOutlet_SelectionChanged;
            cbxMakeon.SelectionChanged += CbxMakeon_SelectionChanged;
            cbxFlange.SelectionChanged += CbxFlange_SelectionChanged;
            cbxFlangeType.SelectionChanged += CbxFlangeType_SelectionChanged;
            cbxThreadFittingClass.SelectionChanged += CbxThreadFittingClass_SelectionChanged;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            btnBreakOnThreadSize.Click += BtnBreakOnThreadSize_Click;
            btnBreakOnWeldSize.Click += BtnBreakOnWeldSize_Click;
            btnMoveToWeld.Click += BtnMoveToWeld_Click;
            btnMoveToThread.Click += BtnMoveToThread_Click;
            btnInfo.MouseUp += BtnInfo_MouseUp;
        }


        /// <summary>
        /// Fills the pipe labels of both panels. With more than one pipe family type on the path
        /// (for example two PipeMap keys) it shows "Multiple Pipe Types". Otherwise it shows the
        /// single entry's component name, or "Unmapped" when getCountOfPipesOnCurrentPipeLine found
        /// no component gid for it.
        /// </summary>
        private void setPipe()
        {
            if (1 < currentPipeLine.PipeMap.Count)
            {
                lblWeldPipeType.Text = lblThreadPipeType.Text = res.Str("Multiple Pipe Types");
                return;
            }

            RevitTraceInterface.PipeDetails pipeDetails = currentPipeLine.PipeMap.First().Value;
            {
                string pipeName = res.Str("Unmapped");

                if (pipeDetails.ComponentGid != "")
                {
                    pipeName = table.components.getName(pipeDetails.ComponentGid);
                }

                lblWeldPipeType.Text = pipeName;
                lblWeldPipeType.ToolTip = pipeName;
                lblThreadPipeType.Text = pipeName;
                lblThreadPipeType.ToolTip = pipeName;

            }
        }

        /// <summary>
        /// Shows the rules for end preps and for weld lines as an information message.
        /// </summary>
        private void BtnInfo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            MsgBox.Show(res.Str("If the fitting is Grooved then the end prep is G otherwise the user settings are used.\n\n" +
                "If the fitting is Threaded then the end prep is T otherwise the user settings are used.\n\n" +
                "If the line has outlets or grooved fittings it is considered a weld line"),
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Detached around programmatic updates so that filling combos and setting SelectedValue
        /// does not fire the handlers that write into table.config. Page_Unloaded also calls this
        /// so the static events no longer reach the page after it leaves.
        /// </summary>
        void eventsOff()
        {
            res.localizationEvent -= localize;
            btnCancel.Click -= BtnCancel_Click;
            btnOk.Click -= BtnOk_Click;
            btnGo.Click -= BtnGo_Click;
            btnMultPipeThread.Click -= BtnPipeMap_Click;
            btnMultPipeWeld.Click -= BtnPipeMap_Click;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;

            cbxWeldStartPrep.SelectionChanged -= CbxWeldStartPrep_SelectionChanged;
            cbxWeldMidPrep.SelectionChanged -= CbxWeldMidPrep_SelectionChanged;
            cbxWeldEndPrep.SelectionChanged -= CbxWeldEndPrep_SelectionChanged;
            cbxThreadEndPrep.SelectionChanged -= CbxThreadEndPrep_SelectionChanged;
            cbxThreadColor.SelectionChanged -= CbxThreadColor_SelectionChanged;
            cbxWeldOutlet.SelectionChanged -= CbxWeldOutlet_SelectionChanged;
            cbxMakeon.SelectionChanged -= CbxMakeon_SelectionChanged;
            cbxFlange.SelectionChanged -= CbxFlange_SelectionChanged;
            cbxFlangeType.SelectionChanged -= CbxFlangeType_SelectionChanged;
            cbxThreadFittingClass.SelectionChanged -= CbxThreadFittingClass_SelectionChanged;
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            btnBreakOnThreadSize.Click -= BtnBreakOnThreadSize_Click;
            btnBreakOnWeldSize.Click -= BtnBreakOnWeldSize_Click;
            btnMoveToWeld.Click -= BtnMoveToWeld_Click;
            btnMoveToThread.Click -= BtnMoveToThread_Click;
            btnInfo.MouseUp -= BtnInfo_MouseUp;
        }
        /// <summary>
        /// Reclassifies the current path as a weld line and rebuilds the bindings and texts so the
        /// weld panel replaces the thread panel. localize shows this button only for thread lines.
        /// </summary>
        private void BtnMoveToWeld_Click(object sender, System.EventArgs e)
        {
            btnMoveToWeld.Selected = false;
            currentPipeLine.LineType = "W";
            bindControls();
            localize();
        }

        /// <summary>
        /// Reverse of BtnMoveToWeld_Click; localize hides this button for lines with outlets.
        /// </summary>
        private void BtnMoveToThread_Click(object sender, System.EventArgs e)
        {
            btnMoveToThread.Selected = false;
            currentPipeLine.LineType = "T";
            bindControls();
            localize();
        }

        /// <summary>
        /// processLine reads this setting to stop at a weld path whose diameter differs from the
        /// baseline.
        /// </summary>
        private void BtnBreakOnWeldSize_Click(object sender, System.EventArgs e)
        {
            config_vList.JustDoItBreakOnWeldSize = btnBreakOnWeldSize.Selected;
        }

        private void BtnBreakOnThreadSize_Click(object sender, System.EventArgs e)
        {
            config_vList.JustDoItBreakOnThreadSize = btnBreakOnThreadSize.Selected;
        }

        /// <summary>
        /// A project change aborts the session. Both process-all flags are cleared, the wizard is
        /// told the stock list is done when the project closes, and the cancel path closes the
        /// wizard window and marks the current path CANCELED.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            processAllWeld = processAllThread = false;
            if (action == "close")
            {
                vWizard.wizardevent("stocklistdone", 0, 0);
            }

            BtnCancel_Click(null, null);
            RevitCmdNameSpace.StockList.Processing = false;
        }

        private void CbxThreadFittingClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.ThreadFittingSubCategoryGID = (string)cbxThreadFittingClass.SelectedValue;
        }

        private void CbxWeldOutlet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldOutlet = (string)cbxWeldOutlet.SelectedValue;
        }

        /// <summary>
        /// Make-on is stored separately for weld and thread lines. The refresh that follows decides
        /// whether the flange options appear, because they require a make-on other than "N".
        /// </summary>
        private void CbxMakeon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentPipeLine.isWeldLine)
            {
                table.config.WeldMakeOn = (string)cbxMakeon.SelectedValue;
            }
            else
            {
                table.config.ThreadMakeOn = (string)cbxMakeon.SelectedValue;
            }

            bothThreadFittingAndMakeon();
        }

        private void CbxFlange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentPipeLine.isWeldLine)
            {
                table.config.WeldMakeOnFlange = (string)cbxFlange.SelectedValue;
            }
            else
            {
                table.config.ThreadMakeOnFlange = (string)cbxFlange.SelectedValue;
            }

            bothThreadFittingAndMakeon();
        }

        private void CbxFlangeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentPipeLine.isWeldLine)
            {
                table.config.WeldMakeOnFlangeType = (string)cbxFlangeType.SelectedValue;
            }
            else
            {
                table.config.ThreadMakeOnFlangeType = (string)cbxFlangeType.SelectedValue;
            }

            bothThreadFittingAndMakeon();
        }

        /// <summary>
        /// The thread end prep drives bothThreadFittingAndMakeon: a value containing "T" shows the
        /// fitting class, and "PP" gives the slip flange options.
        /// </summary>
        private void CbxThreadEndPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.ThreadEndPrep = (string)cbxThreadEndPrep.SelectedValue;
            bothThreadFittingAndMakeon();
        }

        private void CbxThreadColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.ThreadColor = (string)cbxThreadColor.SelectedValue;
            bothThreadFittingAndMakeon();
        }

        /// <summary>
        /// The weld start prep matters to the refresh: "P" at both start and end keeps the make-on
        /// area, and a "P" start gives the slip flange options.
        /// </summary>
        private void CbxWeldStartPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldStartPrepSingle = (string)cbxWeldStartPrep.SelectedValue;
            bothThreadFittingAndMakeon();
        }

        private void CbxWeldMidPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldMidPrepSingle = (string)cbxWeldMidPrep.SelectedValue;
            bothThreadFittingAndMakeon();
        }
        private void CbxWeldEndPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldEndPrepSingle = (string)cbxWeldEndPrep.SelectedValue;
            bothThreadFittingAndMakeon();
        }

        /// <summary>
        /// A config change reapplies texts and visibility, which also reattaches the handlers.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            localize();
        }

        /// <summary>
        /// Clearing DataContext and setting it again forces the bound fields to re-read
        /// table.config after the line names may have changed. When no weld or thread lines exist
        /// yet, the names start from the configured initial names.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = null;
            if (table.weldLines.isEmpty && table.threadLines.isEmpty)
            {
                table.config.ThreadLineName = config_vList.initialThreadLineName;
                table.config.WeldLineName = config_vList.initialWeldLineName;
            }
            DataContext = table.config;
            // Just do it is only offered when there is more than one path to step through.
            btnGo.Visibility = RevitTraceInterface.Interface.paths.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // MoveNext is needed once before Current points at the first path.
            currentLinePtr = RevitTraceInterface.Interface.paths.Values.GetEnumerator();
            currentLinePtr.MoveNext();
            currentPipeLine = currentLinePtr.Current;
            getCountOfPipesOnCurrentPipeLine();
            // Highlights the path being edited with the same color values that processLine uses
            // when it stops on a new path.
            vListCommands.colorElements(currentPipeLine.AllElements, 250, 200, 150, true);
            localize();
            bindControls();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Also sets the visibility of the panels and buttons for the current line kind, so it must
        /// run whenever that kind changes. Handlers are detached while it works and reattached at
        /// the end.
        /// </summary>
        public void localize(string name = "")
        {
            eventsOff();

            // Start of Line info
            lblWeld.Text = res.Str("Weld line name");

            lblWeldStartPrep.Text = res.Str("Default start prep");
            lblWeldMidPrep.Text = res.Str("Default middle prep");
            lblWeldEndPrep.Text = res.Str("Default end prep");
            cbxWeldStartPrep.ToolTip = cbxWeldMidPrep.ToolTip = cbxWeldEndPrep.ToolTip = lblWeldEndPrep.ToolTip =  lblWeldStartPrep.ToolTip = lblWeldMidPrep.ToolTip = res.Str("vList tries to determine the end prep by looking at the start/end fittings. This value is used if T, G, or P could not be determined");

            lblWeldColor.Text = res.Str("Weld Color");
            lblWeldOutlet.Text = res.Str("Weld outlet");

            lblThread.Text = res.Str("Thread line name");
            lblThreadEndPrep.Text = res.Str("Thread end prep");
            cbxThreadEndPrep.ToolTip = lblThreadEndPrep.ToolTip = res.Str("vList tries to determine the end prep by looking at the start/end fittings. This value is used if T, G, or P could not be determined");

            lblThreadColor.Text = res.Str("Thread Color");
            lblThreadFittingClass.Text = res.Str("Thread Fitting class");
            btnMoveToWeld.Text = res.Str("Move to weld");
            btnMoveToThread.Text = res.Str("Move to thread");


            lblMakeOn.Text = Lines.strMakeOn;

            // Summary and actions
            // configure page according to selected line type

            if (null != DalsaVia.appInfo.wizardWindow)
            {
                // The wizard window title is only updated when a wizard window exists.
                DalsaVia.appInfo.wizardWindow.wTitle.Text = currentPipeLine.isThreadLine ? res.Str("Create Thread Line") : res.Str("Create Weld Line");
            }
            grpStockListType.Header = currentPipeLine.isThreadLine ? res.Str("Create Thread Line") : res.Str("Create Weld Line");
            // A thread line offers "Move to weld" and the thread break-on-size toggle; a weld line
            // offers the opposite pair.
            btnMoveToWeld.Visibility = stkBreakOnThreadSize.Visibility = currentPipeLine.isThreadLine ? Visibility.Visible : Visibility.Collapsed;
            btnMoveToThread.Visibility = stkBreakOnWeldSize.Visibility = currentPipeLine.isThreadLine ? Visibility.Collapsed : Visibility.Visible;

            // Button for lines with Outlets
            if (currentPipeLine.HasOutlets)
            {
                // A line with outlets counts as a weld line, so moving it to thread is not
                // offered. Hidden keeps the button's layout space, unlike Collapsed.
                btnMoveToThread.Visibility = Visibility.Hidden;
            }

            // The toggles are synced from config_vList, where their click handlers store them.
            btnBreakOnWeldSize.Selected = config_vList.JustDoItBreakOnWeldSize;
            btnBreakOnThreadSize.Selected = config_vList.JustDoItBreakOnThreadSize;

            lblBreakOnThreadSize.Text = lblBreakOnWeldSize.Text =  res.Str("Show options if diameter changes");

            grpJustDoItOptions.Header = res.Str("Just do it options");
            btnGo.Text = res.Str("Just do it");
            btnCancel.Text = res.Str("Cancel");
            btnOk.Text = res.Str("OK");



            // Matches the visibility of btnGo in Page_Loaded: the options only matter when there
            // are several paths.
            grpJustDoItOptions.Visibility = RevitTraceInterface.Interface.paths.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            // Only the panel for the current line kind is visible.
            grdThread.Visibility = currentPipeLine.isThreadLine ? Visibility.Visible : Visibility.Collapsed;
            grdWeld.Visibility = currentPipeLine.isWeldLine ? Visibility.Visible : Visibility.Collapsed;

            setInfoIcons();
            btnMultPipeWeld.Text = btnMultPipeThread.Text = res.Str("Pipe Map");
            btnMultPipeWeld.Visibility = btnMultPipeThread.Visibility = Visibility.Visible;

            eventsOn();
        }

        /// <summary>
        /// Looks up the mapped component gid for every piece's pipe family and stores it in the
        /// path's PipeMap; an empty gid means unmapped. The first piece with a non-empty gid sets
        /// the default pipe component for the line kind. Example: pieces with gids "", "g1", "g2"
        /// make "g1" the default. It then refreshes the pipe labels.
        /// </summary>
        void getCountOfPipesOnCurrentPipeLine()
        {
            eventsOff();
            bool pipeComSet = false;

            foreach (RevitTraceInterface.InterfacePipeLine ptr in currentPipeLine.Pieces)
            {
                string strTypeName = ptr.FamilyName;
                string gidKit = table.map.getGidKitFromRevitFamilyType("Pipe", ptr.FamilyName);

                // The first mapped component on the line becomes the default pipe component
                if (!pipeComSet && gidKit != "")
                {
                    pipeComSet = true;
                    if (currentPipeLine.LineType == "T")
                    {
                        table.config.ThreadPipeCom = gidKit;
                    }
                    else
                    {
                        table.config.WeldPipeCom = gidKit;
                    }
                }

                currentPipeLine.PipeMap[strTypeName].ComponentGid = gidKit;
            }

            setPipe();
            eventsOn();
        }

        /// <summary>
        /// Fills the combos from table.components and selects the saved config values, with
        /// handlers detached so the selections are not written back. An exception is logged and the
        /// page continues; eventsOn sits after the catch so the handlers are reattached in either
        /// case.
        /// </summary>
        void bindControls()
        {
            eventsOff();
            try
            {
                cbxThreadColor.ItemsSource = cbxWeldColor.ItemsSource = table.components.getColors();

                if (currentPipeLine.isThreadLine)
                {
                    cbxThreadEndPrep.ItemsSource = table.components.getEndPrepThread();

                    // Thread
                    cbxThreadEndPrep.SelectedValue = table.config.ThreadEndPrep;
                    cbxThreadColor.SelectedValue = table.config.ThreadColor;
                    bothThreadFittingAndMakeon();
                }
                else
                {
                    // Weld
                    cbxWeldColor.Text = table.config.WeldColor;

                    // The start, middle and end prep combos share one list of choices.
                    List<string> endPreps = table.components.getEndPrepWeldSingle();
                    cbxWeldStartPrep.ItemsSource = endPreps;
                    cbxWeldStartPrep.SelectedValue = table.config.WeldStartPrepSingle;

                    cbxWeldMidPrep.ItemsSource = endPreps;
                    cbxWeldMidPrep.SelectedValue = table.config.WeldMidPrepSingle;

                    cbxWeldEndPrep.ItemsSource = endPreps;
                    cbxWeldEndPrep.SelectedValue = table.config.WeldEndPrepSingle;
                    bothThreadFittingAndMakeon();

                    cbxWeldOutlet.ItemsSource = table.components.getWeldOLets();
                    cbxWeldOutlet.SelectedValue = table.config.WeldOutlet;
                }
            }
            catch (System.Exception ex)
            {
                log.fatal(log.eApp.EXCEPTION_CONTINUE, ex.Message, true);
            }

            eventsOn();
        }

        /// <summary>
        /// Decides which make-on and flange controls apply. An end prep containing "T" shows the
        /// make-on area and the thread fitting class. A plain start and end ("P" and "P" for weld,
        /// "PP" for thread) leaves the area's visibility as it is. Any other prep resets make-on
        /// and flange to "N" and hides the area. Flange options follow only for paths with flanges
        /// and a make-on other than "N".
        /// </summary>
        void bothThreadFittingAndMakeon()
        {
            cbxMakeon.SelectedValue = currentPipeLine.isWeldLine ? table.config.WeldMakeOn : table.config.ThreadMakeOn;
            cbxMakeon.ItemsSource = table.config.MakeOnValues;
            // The flange grid starts hidden so that it only shows when one of the flange blocks
            // below matches.
            grdFlange.Visibility = Visibility.Hidden;

            cbxThreadFittingClass.Visibility = lblThreadFittingClass.Visibility = Visibility.Hidden;

            if ((currentPipeLine.isWeldLine && table.config.WeldEndPrepSingle.Contains("T"))
                || (!currentPipeLine.isWeldLine && table.config.ThreadEndPrep.Contains("T")))
            {
                grdBoth.Visibility = Visibility.Visible;

                cbxThreadFittingClass.Visibility = lblThreadFittingClass.Visibility = Visibility.Visible;
                var ffittings = table.subCategory.getSubCategoryFittings();
                cbxThreadFittingClass.ItemsSource = ffittings;
                // The saved subcategory is kept only if it is still in the list; otherwise the
                // first entry is selected.
                if (ffittings.ContainsKey(table.config.ThreadFittingSubCategoryGID))
                {
                    cbxThreadFittingClass.SelectedValue = table.config.ThreadFittingSubCategoryGID;
                }
                else
                {
                    cbxThreadFittingClass.SelectedIndex = 0;
                }
            }
            else if ((currentPipeLine.isWeldLine && table.config.WeldEndPrepSingle == "P" && table.config.WeldStartPrepSingle == "P")
              || (currentPipeLine.isThreadLine && table.config.ThreadEndPrep == "PP"))
            {
            }
            else
            {
                // Make-on is not offered for this prep, so the stored make-on and flange choices
                // for this line kind are reset to "N".
                if (currentPipeLine.isWeldLine)
                {
                    table.config.WeldMakeOn = "N";
                    table.config.WeldMakeOnFlange = "N";
                }
                else
                {
                    table.config.ThreadMakeOn = "N";
                    table.config.ThreadMakeOnFlange = "N";
                }
                grdBoth.Visibility = Visibility.Hidden;
                return;
            }

            if (!currentPipeLine.HasFlanges)
            {
                return;
            }

            if ((string)cbxMakeon.SelectedValue == "N")
            {
                return;
            }


            // Threaded ends get a thread flange type, with flanges taken from the chosen thread
            // fitting subcategory. For weld lines this test reads WeldEndPrep from config.
            if ((currentPipeLine.isThreadLine && table.config.ThreadEndPrep.StartsWith("T"))
               || (currentPipeLine.isWeldLine && table.config.WeldEndPrep.StartsWith("T")))
            {
                grdFlange.Visibility = Visibility.Visible;
                cbxFlange.SelectedValue = currentPipeLine.isWeldLine ? table.config.WeldMakeOnFlange : table.config.ThreadMakeOnFlange;
                lblFlange.Text = res.Str("Add start flange");
                cbxFlange.ItemsSource = table.config.MakeOnFlangeValues;
                lblFlange.ToolTip = cbxFlange.ToolTip = res.Str("Flanges have been detected. Make on both ends");
                lblFlangeType.Text = res.Str("Thread flange type");
                cbxFlangeType.SelectedValue = currentPipeLine.isWeldLine ? table.config.WeldMakeOnFlangeType : table.config.ThreadMakeOnFlangeType;

                var ffittings = table.components.getFlanges(table.config.ThreadFittingSubCategoryGID);
                cbxFlangeType.ItemsSource = ffittings;
                cbxFlangeType.SelectedValue = currentPipeLine.isWeldLine ? table.config.WeldMakeOnFlangeType : table.config.ThreadMakeOnFlangeType;
            }

            // Plain ends get a slip flange type from the unfiltered flange list. If both blocks
            // match for a weld line, this one runs last, so its texts and list are the ones shown.
            if ((currentPipeLine.isThreadLine && table.config.ThreadEndPrep == "PP")
               || (currentPipeLine.isWeldLine && table.config.WeldStartPrepSingle == "P" ))
            {
                grdFlange.Visibility = Visibility.Visible;
                cbxFlange.SelectedValue = currentPipeLine.isWeldLine ? table.config.WeldMakeOnFlange : table.config.ThreadMakeOnFlange;
                lblFlange.Text = res.Str("Add start flange");
                cbxFlange.ItemsSource = table.config.MakeOnFlangeValues;
                lblFlange.ToolTip = cbxFlange.ToolTip = res.Str("Flanges have been detected. Make on both ends");
                lblFlangeType.Text = res.Str("Slip flange type");

                var ffittings = table.components.getFlanges("");
                cbxFlangeType.ItemsSource = ffittings;
                cbxFlangeType.SelectedValue = currentPipeLine.isWeldLine ? table.config.WeldMakeOnFlangeType : table.config.ThreadMakeOnFlangeType;
            }

        }
        /// <summary>
        /// Sets the process-all flag only for the current line's kind, so processLine still stops
        /// at the next path of the other kind.
        /// </summary>
        private void BtnGo_Click(object sender, System.EventArgs e)
        {
            btnGo.Selected = false;
            if (null == currentPipeLine)
            {
                return;
            }
            if (currentPipeLine.isThreadLine)
            {
                processAllThread = true;
            }
            else
            {
                processAllWeld = true;
            }

           processLine();
        }

        /// <summary>
        /// Processes the current path; processLine then stops at the next path unless a process-all
        /// flag or the diameter check lets it continue.
        /// </summary>
        private void BtnOk_Click(object sender, System.EventArgs e)
        {
            btnOk.Selected = false;
            processLine();
        }


        /// <summary>
        /// Returns false when it stops on a path that needs user input, and true after every path
        /// is done. Example: for paths T1, T2, W1 with Just do it pressed on T1, T1 and T2 are
        /// created, and the run stops on W1 because processAllWeld is false. OK on W1 then creates
        /// it, Current becomes null and the run finishes.
        /// </summary>
        bool processLine()
        {
            bool bDone = false;

            processedLineNames = new List<string>();
            processedElements = new List<long>();

            res.waitCursor();

            double weldLineDiam = 0, threadLineDiam = 0;

            while (!bDone)
            {
                if (null == currentPipeLine)
                {
                    break;
                }

                if (currentPipeLine.isThreadLine)
                {
                    // create thread and process this guy
                    currentPipeLine.LineName = table.config.ThreadLineName;
                    // The combo's current thread color is saved into config before the line is
                    // created from the trace.
                    table.config.ThreadColor = (string)cbxThreadColor.SelectedValue;
                    table.threadLines.createLineFromTrace(currentPipeLine);
                }
                else
                {
                    currentPipeLine.LineName = table.config.WeldLineName;
                    table.config.WeldColor = cbxWeldColor.Text;
                    table.weldLines.createLineFromTrace(currentPipeLine);
                }
                bLastIsWeld = currentPipeLine.isWeldLine;

                processedLineNames.Add(currentPipeLine.LineName);
                processedElements.AddRange(currentPipeLine.AllElements);

                Lines.setNextLineName(currentPipeLine.isThreadLine);

                // Advances to the next path; a null Current ends the loop and leads to the
                // finishing steps.
                currentLinePtr.MoveNext();
                currentPipeLine = currentLinePtr.Current;

                if (null == currentPipeLine)
                {
                    break;           // we're done
                }

                // Maps the new path's pipes before the stop checks, so its controls are ready if
                // the run stops here.
                getCountOfPipesOnCurrentPipeLine();

                // Check list limits
                bool bResetLineReset = (currentPipeLine.isThreadLine && !processAllThread) || (currentPipeLine.isWeldLine && !processAllWeld);
                bool bBreakOnThreadSizeChange = false;
                bool bBreakOnWeldSizeChange = false;
                if (currentPipeLine.isThreadLine)
                {
                    if (currentPipeLine.Pieces.Count > 0)
                    {
                        // The first piece's diameter, rounded to 2 places, stands for the whole
                        // path. A path with no pieces keeps the value the loop held before (0 at
                        // first).
                        threadLineDiam = System.Math.Round(currentPipeLine.Pieces[0].Diameter, 2);
                    }
                    if (0 == lastThreadDiameter)
                    {
                        lastThreadDiameter = threadLineDiam;
                    }
                    // Example: with the thread break toggle on and a baseline of 2.0, a next
                    // thread path of 2.5 stops the run, and the baseline becomes 2.5. An unset
                    // baseline of 0 takes the new diameter first, so the first comparison never
                    // stops.
                    bBreakOnThreadSizeChange = config_vList.JustDoItBreakOnThreadSize && lastThreadDiameter != threadLineDiam;
                }
                else
                {
                    if (currentPipeLine.Pieces.Count > 0)
                    {
                        weldLineDiam = System.Math.Round(currentPipeLine.Pieces[0].Diameter, 2);
                    }
                    if ( 0 == lastWeldDiameter)
                    {
                        lastWeldDiameter = weldLineDiam;
                    }
                    bBreakOnWeldSizeChange = config_vList.JustDoItBreakOnWeldSize && lastWeldDiameter != weldLineDiam;
                }

                // Stopping here means: hand the lines created so far to clearElementsCreateTags,
                // move the baseline to the new diameter, rebind so the name fields show the
                // config's next names, and highlight the new path for the user.
                if (bResetLineReset || bBreakOnWeldSizeChange || bBreakOnThreadSizeChange)
                {
                    vListCommands.clearElementsCreateTags(processedElements, processedLineNames);
                    if (currentPipeLine.isThreadLine)
                    {
                        lastThreadDiameter = System.Math.Round(threadLineDiam, 3);
                    }
                    else
                    {
                        lastWeldDiameter = System.Math.Round(weldLineDiam, 3);
                    }
                    DataContext = null;
                    DataContext = table.config;
                    vListCommands.colorElements(currentPipeLine.AllElements, 250, 200, 150, true);
                    localize();
                    bindControls();
                    res.normalCursor(false);
                    return false;
                }
            }

            res.waitCursor();
            vListCommands.clearElementsCreateTags(processedElements, processedLineNames);

            // Cleared so the next session steps through its paths one at a time again.
            processAllWeld = processAllThread = false;

            vWizard.wizardevent("stocklistdone", 0, 0);
            res.waitCursor();

            // The current line gids are captured before the tables are re-read. They are used
            // afterwards for the insert notifications and showme.
            string weldLineGid = table.weldLines.CurrentLineIdGid;
            string threadLineGid = table.threadLines.CurrentLineIdGid;

            // read data from database to update all tables
            table.weldLines.read(true);
            table.threadLines.read(true);

            RevitCmdNameSpace.StockList.Processing = false;

            Validate.validateWeldLines();
            Validate.validateThreadLines();
            Validate.validateISPDropLines();
            Validate.validateHangerLines();
            Validate.validateRevitImport();

            traceEvent?.Invoke("done");

            // Insert notifications are raised for both line tables, whichever kinds were created.
            table.weldLines.weldLineChangedEx("insert", table.weldLines.TableName, weldLineGid);
            table.threadLines.weldLineChangedEx("insert", table.threadLines.TableName, threadLineGid);

            // Fake an insert because we're not inserting hangers, we're creating them
            table.hangers.LineChangedEx("insert");
            res.normalCursor(true);

            // Opens the list of the kind that was created last.
            if (bLastIsWeld)
            {
                showme(table.weldLines.TableName, "", weldLineGid);
            }
            else
            {
                showme(table.threadLines.TableName, "", threadLineGid);
            }

            return true;

        }

        /// <summary>
        /// Raised by showme with "show" and an empty line name, so listeners get the table and gid.
        /// </summary>
        public delegate void showMeListedLineDelegate(string action, string tableName, string lineName, string gid);
        public static event showMeListedLineDelegate showMeListedLine;
        void showme(string tableName, string lineName, string gid)
        {
            showMeListedLine?.Invoke("show", tableName, lineName, gid);
        }


        /// <summary>
        /// Restricts the mapping page to this path's pipe family names through Map.typeNames and
        /// opens it as a modal dialog. The previous wizardWindow is saved first and put back after
        /// the dialog closes, and typeNames is set to null again. The pipes are then remapped so
        /// new mappings appear on the labels.
        /// </summary>
        private void BtnPipeMap_Click(object sender, System.EventArgs e)
        {
            Map.typeNames = new HashSet<string>();
            foreach (string key in currentPipeLine.PipeMap.Keys)
            {
                Map.typeNames.Add(key);
            }
            vWizard prevWindow = DalsaVia.appInfo.wizardWindow;
            vWizard wizard = new vWizard();
            wizard._mainFrame.Navigate(new Page07_Mappings(wizard));
            wizard.ShowDialog();

            DalsaVia.appInfo.wizardWindow = prevWindow;
            Map.typeNames = null;

            getCountOfPipesOnCurrentPipeLine();
        }

        /// <summary>
        /// Also reached from the project-change handler with null arguments. It clears tags for the
        /// current path's elements with no line names, marks the path CANCELED and ends stock-list
        /// processing.
        /// </summary>
        private void BtnCancel_Click(object sender, System.EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow?.close();
            vListCommands.clearElementsCreateTags(currentPipeLine.AllElements, new List<string>());
            currentPipeLine.State = RevitTraceInterface.ePipeProcessingState.CANCELED;
            RevitCmdNameSpace.StockList.Processing = false;
        }


        /// <summary>
        /// Sets the image of the info button, whose click shows the end-prep rules.
        /// </summary>
        void setInfoIcons()
        {
            btnInfo.Source = res.imageSource("information_icon");
        }


    }
}
