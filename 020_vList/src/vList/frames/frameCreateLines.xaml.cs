/*
 * Turns each traced Revit pipe path in Interface.paths into a weld line or a thread line, one path
 * at a time, by stepping an enumerator over the paths. On load the page takes the first path, maps
 * its pipe family types to components, highlights its elements and fills the option combo boxes,
 * whose handlers write the user's choices straight into table.config. OK creates the current line
 * and moves on. Just do it sets a process-all flag so the loop keeps going, pausing only on a path
 * of the other type or, when the break option is on, on a diameter change. Once the paths run out,
 * the page tags the new lines, rereads and validates the line tables and raises events so the last
 * line is shown. Handlers are detached by eventsOff while code changes controls and reattached by
 * eventsOn, so those changes are not written back into config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlLib;
using RevitTraceInterface;
using RevitCmdNameSpace;
using configNameSpace;
using BelsaVia;
using ZenbeRel;
using vListData;
using vList.helpers;
using static RevitCmdNameSpace.vListCommands;
using static configNameSpace.config_vList;
using static vListData.table;
using static DalsaVia.appInfo;
using static BelsaVia.log;
using static ZenbeRel.res;
using static vList.helpers.fileManager;
using static vListWizard.vWizard;
using static RevitTraceInterface.Interface;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame createLines.xaml
    /// </summary>
    public partial class frameLineNames : Page
    {
        /// <summary>
        /// The path being shown and edited. Page_Loaded sets it from currentLinePtr, and
        /// processLine advances it after each created line. Almost every handler reads it, so they
        /// all assume Page_Loaded has run first.
        /// </summary>
        RevitTraceInterface.InterfacePaths currentPipeLine;

        public frameLineNames()
        {
            InitializeComponent();
            DataContext = config;
            // A value of 0 means no earlier line has been measured yet. processLine then adopts
            // the first diameter it sees instead of treating 0 as a size change.
            lastWeldDiameter = 0.0;
            lastThreadDiameter = 0.0;
        }
        /// <summary>
        /// These are static, so they outlive a page instance. Just do it sets the flag for the
        /// current line type; a project change and the end of processing clear both. processLine
        /// pauses on a path whose type has no flag set.
        /// </summary>
        public static bool processAllWeld = false; // if true dont ask about diameter change
        public static bool processAllThread = false; // if true dont ask about diameter change

        public delegate void traceEventDelegate(string action);
        /// <summary>
        /// Raised with "done" once every path has been created and the line tables have been
        /// validated.
        /// </summary>
        public static event traceEventDelegate traceEvent;

        public delegate void showMeListedLineDelegate(string action, string tableName, string lineName, string gid);
        /// <summary>
        /// Raised by showme with "show", the table name and the gid, so a listing can select the
        /// line that was created last.
        /// </summary>
        public static event showMeListedLineDelegate showMeListedLine;

        public void eventsOn()
        {
            // Detaching first means repeated calls never attach a handler twice. A doubly attached
            // C# event handler would run twice per click or selection change.
            eventsOff();
            localizationEvent += new localizationEventDelegate(localize);
            btnCancel.Click += BtnCancel_Click;
            btnOk.Click += BtnOk_Click;
            btnGo.Click += BtnGo_Click;
            // Both Pipe Map buttons share one handler, because it works on currentPipeLine
            // whichever type of line it is.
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
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            btnBreakOnThreadSize.Click += BtnBreakOnThreadSize_Click;
            btnBreakOnWeldSize.Click += BtnBreakOnWeldSize_Click;
            btnMoveToWeld.Click += BtnMoveToWeld_Click;
            btnMoveToThread.Click += BtnMoveToThread_Click;
            btnInfo.MouseUp += BtnInfo_MouseUp;
        }

        private void setPipe()
        {
            // With more than one pipe family type on the path, both labels show a generic text and
            // the tooltips keep their earlier values.
            if (currentPipeLine.PipeMap.Count > 1)
            {
                lblWeldPipeType.Text = lblThreadPipeType.Text = res.Str("Multiple Pipe Types");
                return;
            }

            // Expects at least one PipeMap entry, because First throws on an empty sequence.
            var first = currentPipeLine.PipeMap.First();
            var pipeDetail = first.Value;

            string com = res.Str("Unmapped");

            // An empty gid is what getCountOfPipesOnCurrentPipeLine stores when no component is
            // mapped to the family type, so the label keeps the "Unmapped" text.
            if (pipeDetail.ComponentGid != "")
            {
                com = table.components.getName(pipeDetail.ComponentGid);
            }

            lblWeldPipeType.Text = com;
            lblThreadPipeType.Text = com;

            lblWeldPipeType.ToolTip = com;
            lblThreadPipeType.ToolTip = com;
        }

        private void BtnInfo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Explains how the end prep and the line type are decided. The same rules drive the
            // outlet check in localize and the end-prep branches in bothThreadFittingAndMakeon.
            MsgBox.Show(res.Str("If the fitting is Grooved then the end prep is G otherwise the user settings are used.\n\nIf the fitting is Threaded then the end prep is T otherwise the user settings are used.\n\nIf the line has outlets or grooved fittings it is considered a weld line"),
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        private void eventsOff()
        {
            // Mirrors eventsOn, handler for handler, so every handler eventsOn attaches is removed
            // here.
            localizationEvent -= localize;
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
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            btnBreakOnThreadSize.Click -= BtnBreakOnThreadSize_Click;
            btnBreakOnWeldSize.Click -= BtnBreakOnWeldSize_Click;
            btnMoveToWeld.Click -= BtnMoveToWeld_Click;
            btnMoveToThread.Click -= BtnMoveToThread_Click;
            btnInfo.MouseUp -= BtnInfo_MouseUp;
        }

        private void BtnMoveToWeld_Click(object sender, EventArgs e)
        {
            // Clears the button's selected look so it does not stay pressed after the click.
            btnMoveToWeld.Selected = false;
            // Changes the type this path will be created as. bindControls and localize then swap
            // which grid, combo contents, title and move button are shown.
            currentPipeLine.LineType = "W";
            bindControls();
            localize();
        }

        private void BtnMoveToThread_Click(object sender, EventArgs e)
        {
            btnMoveToThread.Selected = false;
            currentPipeLine.LineType = "T";
            bindControls();
            localize();
        }

        private void BtnBreakOnWeldSize_Click(object sender, EventArgs e)
        {
            // Stores the Just do it option. processLine reads it to decide whether a diameter
            // change between weld paths pauses the run.
            config_vList.JustDoItBreakOnWeldSize = btnBreakOnWeldSize.Selected;
        }

        private void BtnBreakOnThreadSize_Click(object sender, EventArgs e)
        {
            config_vList.JustDoItBreakOnThreadSize = btnBreakOnThreadSize.Selected;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A new or closed project ends any Just do it run, and on close the wizard is also
            // told that processing is done.
            processAllWeld = processAllThread = false;
            if (action == "close")
            {
                wizardevent("stocklistdone");
            }
            // Passing null for sender and e is fine, because the cancel handler reads neither.
            BtnCancel_Click(null, null); //this is what we want user to do - basically hitting cancel

            //if this page is called before completing project then following does not happen.
            //Stock list always called after project is set up
            StockList.Processing = false;
        }

        private void CbxThreadFittingClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each of these handlers copies the combo's SelectedValue, cast to string, into the
            // matching table.config field.
            table.config.ThreadFittingSubCategoryGID = (string)cbxThreadFittingClass.SelectedValue;
        }

        private void CbxWeldOutlet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldOutlet = (string)cbxWeldOutlet.SelectedValue;
        }

        private void CbxMakeon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // One make-on combo serves both line types, so the config field it writes depends on
            // the current path. bothThreadFittingAndMakeon then works out again which fitting
            // class and flange options apply.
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

        private void CbxThreadEndPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.ThreadEndPrep = (string)cbxThreadEndPrep.SelectedValue;
            // The thread end prep decides whether the fitting class and flange sections appear, so
            // the panel is rebuilt after each change.
            bothThreadFittingAndMakeon();
        }

        private void CbxThreadColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.ThreadColor = (string)cbxThreadColor.SelectedValue;
            bothThreadFittingAndMakeon();
        }

        private void CbxWeldStartPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A weld start prep of P is one of the conditions that opens the slip-flange options.
            table.config.WeldStartPrepSingle = (string)cbxWeldStartPrep.SelectedValue;
            bothThreadFittingAndMakeon(); //for flange
        }

        private void CbxWeldMidPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldMidPrepSingle = (string)cbxWeldMidPrep.SelectedValue;
            bothThreadFittingAndMakeon(); //for flange
        }

        private void CbxWeldEndPrep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.config.WeldEndPrepSingle = (string)cbxWeldEndPrep.SelectedValue;
            bothThreadFittingAndMakeon(); //for flange
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Any config change only needs the texts and visibilities redone. localize itself
            // detaches and reattaches the handlers around its work.
            localize();
        }

        //==========Begin events=================================
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext is cleared and set again so the bindings read config afresh after the
            // line names may have been reset below.
            DataContext = null;
            // Only when no weld or thread lines exist yet do the line names restart from the
            // configured initial names.
            if (table.weldLines.isEmpty && table.threadLines.isEmpty)
            {
                table.config.ThreadLineName = config_vList.initialThreadLineName;
                table.config.WeldLineName = config_vList.initialWeldLineName;
            }
            DataContext = config;
            // Just do it is only offered when there is more than one path to step through.
            btnGo.Visibility = Interface.paths.Count > 1 ? Visibility.Visible : Visibility.Hidden;
            // currentLinePtr is a struct enumerator kept in a mutable field, so MoveNext here and
            // in processLine advances the stored enumerator itself. This first MoveNext puts it on
            // the first path.
            currentLinePtr = Interface.paths.Values.GetEnumerator();
            currentLinePtr.MoveNext();

            currentPipeLine = currentLinePtr.Current;

            getCountOfPipesOnCurrentPipeLine();

            // Marks the current path's elements so the user can see which path the page is asking
            // about. processLine makes the same call when it pauses on a later path.
            colorElements(currentPipeLine.AllElements, 250, 200, 150, true);

            localize();
            // localize runs first because it sets which of the weld and thread grids is visible;
            // bindControls then fills the combos for that type.
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            // Setting texts and visibilities here must not fire the selection handlers, so they
            // are detached until the end.
            eventsOff();
            lblWeld.Text = res.Str("Weld line name");
            lblWeldStartPrep.Text = res.Str("Default start prep");
            lblWeldMidPrep.Text = res.Str("Default middle prep");
            lblWeldEndPrep.Text = res.Str("Default end prep");
            cbxWeldStartPrep.ToolTip = cbxWeldMidPrep.ToolTip = cbxWeldEndPrep.ToolTip = lblWeldStartPrep.ToolTip = lblWeldMidPrep.ToolTip = lblWeldEndPrep.ToolTip =
            res.Str("vList tries to determine the end prep by looking at the start/end fittings. This value is used if T, G, or P could not be determined");
            lblWeldColor.Text = res.Str("Weld Color");
            lblWeldOutlet.Text = res.Str("Weld outlet");

            lblThread.Text = res.Str("Thread line name");
            lblThreadEndPrep.Text = res.Str("Thread end prep");
            cbxThreadEndPrep.ToolTip = lblThreadEndPrep.ToolTip =
               res.Str("vList tries to determine the end prep by looking at the start/end fittings. This value is used if T, G, or P could not be determined");
            lblThreadColor.Text = res.Str("Thread Color");
            lblThreadFittingClass.Text = res.Str("Thread Fitting class");

            btnMoveToWeld.Text = res.Str("Move to weld");
            btnMoveToThread.Text = res.Str("Move to thread");
            lblMakeOn.Text = Lines.strMakeOn;
            if (wizardWindow != null)
            {
                // The title is only updated when a wizard window exists to hold it.
                wizardWindow.wTitle.Text = currentPipeLine.isThreadLine
                       ? res.Str("Create Thread Line")
                       : res.Str("Create Weld Line");
            }
            grpStockListType.Header = currentPipeLine.isThreadLine
                   ? res.Str("Create Thread Line")
                   : res.Str("Create Weld Line");

            // Each move button offers a switch to the other type, and each break-on-size option is
            // shown only for the type it controls.
            btnMoveToWeld.Visibility = stkBreakOnThreadSize.Visibility = currentPipeLine.isThreadLine ? Visibility.Visible : Visibility.Hidden;
            btnMoveToThread.Visibility = stkBreakOnWeldSize.Visibility = !currentPipeLine.isThreadLine ? Visibility.Visible : Visibility.Hidden;
            // A path with outlets counts as a weld line, so moving it to thread is not offered.
            if (currentPipeLine.HasOutlets)
            {
                btnMoveToThread.Visibility = Visibility.Hidden;
            }
            btnBreakOnWeldSize.Selected = config_vList.JustDoItBreakOnWeldSize;
            btnBreakOnThreadSize.Selected = config_vList.JustDoItBreakOnThreadSize;
            lblBreakOnThreadSize.Text = lblBreakOnWeldSize.Text = res.Str("Show options if diameter changes");
            grpJustDoItOptions.Header = res.Str("Just do it options");
            //Navigation
            btnGo.Text = res.Str("Just do it");
            btnCancel.Text = res.Str("Cancel");
            btnOk.Text = res.Str("OK");
            // The Just do it options matter only when more than one path is waiting.
            grpJustDoItOptions.Visibility = Interface.paths.Count > 1 ? Visibility.Visible : Visibility.Hidden;
            grdThread.Visibility = currentPipeLine.isThreadLine ? Visibility.Visible : Visibility.Hidden;
            grdWeld.Visibility = currentPipeLine.isWeldLine ? Visibility.Visible : Visibility.Hidden;

            btnMultPipeWeld.Text = btnMultPipeThread.Text = res.Str("Pipe Map");
            btnMultPipeWeld.Visibility = btnMultPipeThread.Visibility = Visibility.Visible;

            setInfoIcons();
            eventsOn();
        }


        //==========End events=================================

        private void getCountOfPipesOnCurrentPipeLine()
        {
            // For each pipe piece, looks up the component mapped to its Revit family type and
            // stores it in PipeMap. The first mapped component on the line also becomes the
            // default pipe component for the line type.
            eventsOff();

            // Only the first piece with a mapped component sets the default pipe component for the
            // line type. For example, with pieces A unmapped, B mapped to x and C mapped to y, the
            // default becomes x, and PipeMap records "" for A, x for B and y for C.
            var trace = currentPipeLine; //short cut
            bool pipeComSet = false;

            foreach (InterfacePipeLine piece in trace.Pieces)
            {
                string revitFamilyName = piece.FamilyName;
                string gidKit = table.map.getGidKitFromRevitFamilyType("Pipe", piece.FamilyName);

                if (!pipeComSet && gidKit != "")
                {
                    pipeComSet = true;
                    if (trace.LineType == "T")
                    {
                        table.config.ThreadPipeCom = gidKit;
                    }
                    else
                    {
                        table.config.WeldPipeCom = gidKit;
                    }
                }
                trace.PipeMap[revitFamilyName].ComponentGid = gidKit;
            }

            // Refreshes the pipe type labels from the PipeMap that was just filled.
            setPipe();

            eventsOn();
        }

        private void bindControls()
        {
            eventsOff();
            try
            {
                var colors = table.components.getColors();

                // Both color combos use the same list of component colors.
                cbxWeldColor.ItemsSource = cbxThreadColor.ItemsSource = colors;

                if (currentPipeLine.isThreadLine)
                {
                    cbxThreadEndPrep.ItemsSource = table.components.getEndPrepThread();
                    cbxThreadEndPrep.SelectedValue = table.config.ThreadEndPrep;
                    cbxThreadColor.SelectedValue = table.config.ThreadColor;
                    bothThreadFittingAndMakeon();
                }
                else
                {
                    // Weld color is set and later read through Text rather than SelectedValue;
                    // processLine copies cbxWeldColor.Text back into config.
                    cbxWeldColor.Text = table.config.WeldColor;
                    var endPreps = table.components.getEndPrepWeldSingle();
                    cbxWeldStartPrep.ItemsSource = endPreps;
                    cbxWeldStartPrep.SelectedValue = table.config.WeldStartPrepSingle; //this also gets Flange stuff
                    cbxWeldMidPrep.ItemsSource = endPreps;
                    cbxWeldMidPrep.SelectedValue = table.config.WeldMidPrepSingle; //this also gets Flange stuff
                    cbxWeldEndPrep.ItemsSource = endPreps;
                    cbxWeldEndPrep.SelectedValue = table.config.WeldEndPrepSingle; //this also gets Flange stuff

                    // The weld end prep has just been set, so this works out the make-on and
                    // flange options for it.
                    bothThreadFittingAndMakeon();

                    cbxWeldOutlet.ItemsSource = table.components.getWeldOLets();
                    cbxWeldOutlet.SelectedValue = table.config.WeldOutlet;
                }
            }
            catch (Exception error)
            {
                // Any failure while filling the combos goes to fatal with its message, and the
                // handlers are still reattached afterwards.
                fatal(log.eApp.viking, error.Message, true);
            }
            eventsOn();
        }

        private void bothThreadFittingAndMakeon()
        {
            // Shows the make-on value stored for the current line type before the list of make-on
            // values is assigned.
            cbxMakeon.SelectedValue = currentPipeLine.isWeldLine
                ? table.config.WeldMakeOn
                : table.config.ThreadMakeOn;

            cbxMakeon.ItemsSource = table.config.MakeOnValues;

            grdFlange.Visibility = Visibility.Hidden;

            cbxThreadFittingClass.Visibility = lblThreadFittingClass.Visibility = Visibility.Hidden;

            // First branch: any end prep that contains T, such as "T" or "PT", shows the shared
            // make-on grid and the thread fitting class. If the stored class gid is not in the
            // list, the first entry is selected instead.
            if ((currentPipeLine.isWeldLine && table.config.WeldEndPrepSingle.Contains("T")) ||
                (!currentPipeLine.isWeldLine && table.config.ThreadEndPrep.Contains("T")))
            {
                grdBoth.Visibility = Visibility.Visible;
                cbxThreadFittingClass.Visibility = lblThreadFittingClass.Visibility = Visibility.Visible;
                Dictionary<string, string> s = table.subCategory.getSubCategoryFittings();
                cbxThreadFittingClass.ItemsSource = s;
                if (s.ContainsKey(table.config.ThreadFittingSubCategoryGID))
                {
                    cbxThreadFittingClass.SelectedValue = table.config.ThreadFittingSubCategoryGID;
                }
                else
                {
                    cbxThreadFittingClass.SelectedIndex = 0;
                }
            }
            else if ((currentPipeLine.isWeldLine && table.config.WeldEndPrepSingle == "P" && table.config.WeldStartPrepSingle == "P") ||
                (currentPipeLine.isThreadLine && table.config.ThreadEndPrep == "PP"))
            {
                //nothing! looked at it since makeon can apply to both int and flanges in P
            }
            else
            {
                //set it to No
                if (currentPipeLine.isWeldLine)
                {
                    // Third branch: every other prep forces make-on and flange make-on to N for
                    // this line type, hides the grid and skips the flange logic. For example, weld
                    // end prep "G" stores "N" in WeldMakeOn.
                    table.config.WeldMakeOn = coMakeOn.N.ToString();
                    table.config.WeldMakeOnFlange = coMakeOn.N.ToString();
                }
                else
                {
                    table.config.ThreadMakeOn = coMakeOn.N.ToString();
                    table.config.ThreadMakeOnFlange = coMakeOn.N.ToString();
                }

                grdBoth.Visibility = Visibility.Hidden;
                return;
            }

            //here showing both on makeon inton and flange. It's redundant but showing the options for both looks better
            if (!currentPipeLine.HasFlanges || (string)cbxMakeon.SelectedValue == "N") return;

            // A threaded end gives threaded flange types, and the list comes from the chosen
            // thread fitting class.
            if ((currentPipeLine.isThreadLine && table.config.ThreadEndPrep.StartsWith("T")) || (currentPipeLine.isWeldLine && table.config.WeldEndPrep.StartsWith("T")))
            {
                grdFlange.Visibility = Visibility.Visible;
                cbxFlange.SelectedValue = currentPipeLine.isWeldLine
                    ? table.config.WeldMakeOnFlange : table.config.ThreadMakeOnFlange;
                lblFlange.Text = res.Str("Add start flange");
                cbxFlange.ItemsSource = table.config.MakeOnFlangeValues;
                lblFlange.ToolTip = cbxFlange.ToolTip =
                    res.Str("Flanges have been detected. Make on both ends");

                lblFlangeType.Text = res.Str("Thread flange type");
                cbxFlangeType.SelectedValue = currentPipeLine.isWeldLine
                    ? table.config.WeldMakeOnFlangeType : table.config.ThreadMakeOnFlangeType;
                Dictionary<string, string> s = table.components.getFlanges(table.config.ThreadFittingSubCategoryGID);
                cbxFlangeType.ItemsSource = s;
                cbxFlangeType.SelectedValue = currentPipeLine.isWeldLine
                    ? table.config.WeldMakeOnFlangeType : table.config.ThreadMakeOnFlangeType;
            }

            // A P start or "PP" gives slip flange types. If both this block and the one above
            // match, this one runs last, so its label and flange list are the ones shown.
            if ((currentPipeLine.isThreadLine && table.config.ThreadEndPrep == "PP") ||
                (currentPipeLine.isWeldLine && table.config.WeldStartPrepSingle == coEndPrepSingle.P.ToString()))
            {
                grdFlange.Visibility = Visibility.Visible;
                cbxFlange.SelectedValue = currentPipeLine.isWeldLine
                    ? table.config.WeldMakeOnFlange : table.config.ThreadMakeOnFlange;
                lblFlange.Text = res.Str("Add start flange");
                cbxFlange.ItemsSource = table.config.MakeOnFlangeValues;
                lblFlange.ToolTip = cbxFlange.ToolTip =
                    res.Str("Flanges have been detected. Make on both ends");

                lblFlangeType.Text = res.Str("Slip flange type");
                Dictionary<string, string> s = table.components.getFlanges("");
                cbxFlangeType.ItemsSource = s;
                cbxFlangeType.SelectedValue = currentPipeLine.isWeldLine
                    ? table.config.WeldMakeOnFlangeType : table.config.ThreadMakeOnFlangeType;
            }
        }

        private void BtnGo_Click(object sender, EventArgs e) //just do it
        {
            // Clears the button's pressed look, as OK does.
            btnGo.Selected = false;
            if (currentPipeLine == null) return;
            // Only the current type's flag is set. The run therefore goes on through paths of this
            // type and pauses at the first path of the other type.
            if (currentPipeLine.isThreadLine)
                processAllThread = true;
            else
                processAllWeld = true;
            processLine();
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            btnOk.Selected = false;
            processLine();
        }

        /// <summary>
        /// Records the type of the last created line, so the end of processLine shows the matching
        /// table.
        /// </summary>
        bool bLastIsWeld = false;
        /// <summary>
        /// Names and elements of the lines created since the last pause. They are reset on each
        /// processLine call and passed to clearElementsCreateTags.
        /// </summary>
        List<string> processedLineNames;
        List<long> processedElements;
        double lastWeldDiameter;
        double lastThreadDiameter;

        /// <summary>
        /// Walks Interface.paths.Values. Page_Loaded creates it and processLine advances it.
        /// </summary>
        private Dictionary<long, InterfacePaths>.ValueCollection.Enumerator currentLinePtr;

        /// <summary>
        /// Returns false when it pauses on a path that needs the user's input, and true after the
        /// last path has been created and the tables refreshed.
        /// </summary>
        private bool processLine()
        {
            bool processingDone = false;
            processedLineNames = new List<string>();
            processedElements = new List<long>();

            waitCursor();
            double thisWeldDiameter = 0;
            double thisThreadDiameter = 0;
            while (!processingDone)
            {
                if (currentPipeLine == null) break;

                if (currentPipeLine.isThreadLine)
                {
                    // The line name comes from config, which the name box is bound to.
                    // setNextLineName then advances it for the next path of the same type.
                    currentPipeLine.LineName = table.config.ThreadLineName;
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

                //get next line name
                Lines.setNextLineName(currentPipeLine.isThreadLine);

                //move on - any more?
                currentLinePtr.MoveNext();
                // After the last path, Current comes back null, and the loop leaves for the
                // finishing steps.
                currentPipeLine = currentLinePtr.Current;
                if (currentPipeLine == null) break;

                // Maps the next path's pipes before deciding whether to pause, so the labels are
                // correct if the page is shown again.
                getCountOfPipesOnCurrentPipeLine();

                // Pauses unless the new path's type has its process-all flag. For example, after
                // Just do it on a thread path, the next weld path has processAllWeld false and
                // stops the run.
                bool breakOnNameChange = currentPipeLine.isThreadLine && !processAllThread
                    || currentPipeLine.isWeldLine && !processAllWeld;

                bool breakOnThreadSize = false;
                bool breakOnWeldSize = false;
                if (currentPipeLine.isThreadLine)
                {
                    // The diameter is the first piece's, rounded to 2 places. A path with no
                    // pieces keeps the value carried from the previous loop pass, because these
                    // variables live outside the loop.
                    if (currentPipeLine.Pieces.Count > 0)
                        thisThreadDiameter = Math.Round(currentPipeLine.Pieces[0].Diameter, 2);
                    if (lastThreadDiameter == 0) lastThreadDiameter = thisThreadDiameter;
                    // lastThreadDiameter changes only when the run pauses, so each path is
                    // compared with the diameter at the last pause. For example, 2.0, 2.0, 2.5
                    // with the break option on pauses at the third path.
                    breakOnThreadSize = (JustDoItBreakOnThreadSize && lastThreadDiameter != thisThreadDiameter);
                }
                else
                {
                    if (currentPipeLine.Pieces.Count > 0)
                        thisWeldDiameter = Math.Round(currentPipeLine.Pieces[0].Diameter, 2);
                    if (lastWeldDiameter == 0) lastWeldDiameter = thisWeldDiameter;
                    breakOnWeldSize = (JustDoItBreakOnWeldSize && lastWeldDiameter != thisWeldDiameter);
                }



                if (breakOnNameChange || breakOnWeldSize || breakOnThreadSize)
                {

                    //clear out colors and tags here before the break
                    clearElementsCreateTags(processedElements, processedLineNames);

                    if (currentPipeLine.isThreadLine)
                    {
                        // Rounding to 3 places does not change a value already rounded to 2, so
                        // the paused path's diameter becomes the new reference.
                        lastThreadDiameter = Math.Round(thisThreadDiameter, 3);
                    }
                    else
                    {
                        lastWeldDiameter = Math.Round(thisWeldDiameter, 3);
                    }

                    //reset databinding just to refresh valThread
                    DataContext = null;
                    DataContext = config;
                    colorElements(currentPipeLine.AllElements, 250, 200, 150, true);
                    localize();
                    bindControls();
                    normalCursor(false);

                    // The enumerator stays on the paused path, so the next OK continues from it.
                    return false;
                }
            }

            waitCursor();
            // Every line is created by now, so the remaining processed elements are cleared and
            // tagged, and the process-all flags end with the run.
            clearElementsCreateTags(processedElements, processedLineNames);

            processAllWeld = processAllThread = false;
            wizardevent("stocklistdone");
            waitCursor();

            // The current gids are taken before the tables are reread and are then passed to the
            // insert notifications and to showme.
            var weldlineGid = table.weldLines.CurrentLineIdGid;
            var threadlineGid = table.threadLines.CurrentLineIdGid;

            table.weldLines.read(true);
            table.threadLines.read(true);
            StockList.Processing = false;

            // Runs each validation pass over the refreshed tables before listeners are told
            // processing is done.
            Validate.validateWeldLines();
            Validate.validateThreadLines();
            Validate.validateISPDropLines();
            Validate.validateHangerLines();
            Validate.validateRevitImport();
            traceEvent?.Invoke("done");
            table.weldLines.weldLineChangedEx("insert", vListData.table.weldLines.TableName, weldlineGid);
            table.threadLines.weldLineChangedEx("insert", vListData.table.threadLines.TableName, threadlineGid);
            table.hangers.LineChangedEx("insert");
            normalCursor(true);
            // Shows the table matching the type of the last line created.
            if(bLastIsWeld)
            {
                showme(table.weldLines.TableName, "", weldlineGid);
            }
            else
            {
                showme(table.threadLines.TableName, "", threadlineGid);
            }
            return true;
        }

        private void showme(string tableName, string lineName, string gid)
        {
            // Raises nothing when no listener is attached.
            showMeListedLine?.Invoke("show", tableName, lineName, gid);
        }

        private void BtnPipeMap_Click(object sender, EventArgs e) //pipe naming
        {
            // For the length of the modal dialog, the shared typeNames set holds the current
            // path's pipe family type names; it is set back to null afterwards.
            vListData.Map.typeNames = new HashSet<string>();
            foreach (string name in currentPipeLine.PipeMap.Keys)
            {
                Map.typeNames.Add(name);
            }
            // The shared wizardWindow reference is saved before the dialog and restored after it,
            // so localize and cancel keep working with this page's wizard.
            var wizard = DalsaVia.appInfo.wizardWindow;
            var dlg = new vListWizard.vWizard() { Visibility = Visibility.Visible };
            dlg._mainFrame.Navigate(new vListWizard.Page07_Mappings(dlg));
            dlg.ShowDialog();
            DalsaVia.appInfo.wizardWindow = wizard;

            vListData.Map.typeNames = null;
            // Runs the mapping again so new or changed mappings show up in PipeMap and the labels.
            getCountOfPipesOnCurrentPipeLine();
        }

        /// <summary>
        /// Closes the wizard, puts the current path's elements back without creating tags, and
        /// marks the path canceled.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e) //this happens when the vWizard window is closed too
        {
            wizardWindow?.close();
            clearElementsCreateTags(currentPipeLine.AllElements, new List<string>()); //make sure elements go back to normal state
            currentPipeLine.State = ePipeProcessingState.CANCELED;
            //if this page is called before completing project then following does not happen.
            //Stock list always called after project is set up
            StockList.Processing = false;
        }

        private void setInfoIcons()
        {
            // Loads the information icon for btnInfo; localize calls this each time it runs.
            btnInfo.Source = ZenbeRel.res.imageSource("information_icon");
        }
    }
}
