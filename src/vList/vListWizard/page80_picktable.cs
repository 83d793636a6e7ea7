/*
 * Several wizard pages let the user pick a coupling, component, parts kit, hanger kit or pipe from
 * cascading category lists, and one page copies job header information from another project file.
 * Four pages bind to the shared vListData.table.config and listen to
 * vListData.ConfigData.configChangedEvent. Each change fills the list one level down and blanks
 * the choices below it. Those pages set a static isCanceled to true when built and to false only
 * on OK, so callers read it after the wizard window closes. Page80_PickAComponent instead drives
 * its combo boxes directly and inserts the chosen component itself.
 */
using System;
using System.Linq;
using System.Data;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using ControlLib;
using ControlItem = ControlLib.ControlItem;
using UserControl = System.Windows.Controls.UserControl;

namespace vListWizard {
    public partial class Page80_PickACoupling : Page {

        /// <summary>
        /// Static, so one value is shared by every instance of this page; it stays true unless OK
        /// is clicked, so closing the window any other way reports a cancel.
        /// </summary>
        public static bool isCanceled;
        public static bool isBullTee;
        /// <summary>
        /// Hosting wizard window; the page sizes it, sets its title and closes it through this
        /// reference.
        /// </summary>
        internal vWizard parent;

        /// <summary>
        /// Assigned only when the constructor gets a non-null obj, yet localize and the "Cat" case
        /// read args.wizardType, so callers are expected to pass an Args.
        /// </summary>
        private readonly Args args;

        /// <summary>
        /// Carries the wizard type and an optional data row describing the pipe being split.
        /// </summary>
        public class Args {
            public string wizardType { get; set; } = "";
            public System.Data.DataRow dr { get; set; }
            public Args(string wizardType, System.Data.DataRow dr=null) {
                this.wizardType = wizardType;
                this.dr = dr;
            }
        }
        /// <summary>
        /// Falls back to the application's shared wizard window when no parent is given; obj is
        /// cast to Args, so an object of another type throws InvalidCastException here.
        /// </summary>
        public Page80_PickACoupling(vWizard parent, object obj) {
            if (parent == null)
                this.parent = DalsaVia.appInfo.wizardWindow;
            else this.parent = parent;
            if (obj!=null)
                args = (Args)obj;

            // Base size for the page; localize raises the height to 220 when it shows a pipe
            // description.
            this.parent.Width = 250;
            this.parent.Height = 180;

            InitializeComponent();
            // Reset on every construction so a false left by an earlier use of this page does not
            // carry over.
            isCanceled = true;
        }

        //==================================
        private void BtnNext_Click(object sender, EventArgs e)
            {
            isCanceled = false;
            parent.close();
            }


        #region standard event Handlers


        /// <summary>
        /// Order matters: localize checks the wizard type and can throw before anything is hooked
        /// up; the two direct handler calls fill the category list and then the subcategory list
        /// from whatever FitCat already holds; binding follows, and subscribing comes last.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
            {
            localize();
            eventsOff();
            // Calling the handler directly runs the same refresh a config change would; the
            // handler re-subscribes at its end, and the later eventsOn still leaves a single
            // subscription.
            ConfigData_configChangedEvent("Cat", "");
            ConfigData_configChangedEvent("FitCat","");
            bindControls();
            eventsOn();
            }

        /// <summary>
        /// Detaching here stops the page reacting to config changes after it has been unloaded.
        /// </summary>
        private void Window_UnLoaded(object sender, RoutedEventArgs e)
            {
            eventsOff();
            }

        #endregion standard event Handlers

        #region events on off

        private void eventsOn()
            {
            // Removing first makes this idempotent: removing a handler that is not attached does
            // nothing, so two eventsOn calls in a row still leave exactly one subscription each.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            vListData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            }

        private void eventsOff()
            {
            btnNext.Click -= BtnNext_Click;

            vListData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            }
        #endregion events on off


        /// <summary>
        /// actionName names the config value that changed and id is not used. Each level reloads
        /// the list one level down and blanks the choices beneath it, so a pick made under an old
        /// parent cannot survive. For example, choosing FitSub "X" loads ComFits for "X" and clears
        /// FitCom and FitPart while FitCat stays.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
            {
            // Off while the switch assigns config values, so if those assignments raise
            // configChangedEvent they do not re-enter this handler.
            eventsOff();
            switch(actionName)
                {
                    case "Cat":
                    // Debug.Assert fires only in debug builds; a release build carries on with the
                    // other wizard type.
                    if (args.wizardType!="autosplitCoupling")
                        System.Diagnostics.Debug.Assert(false, "unexpected " + args.wizardType);
                    // Blanks the lower choices but leaves FitCat as it is, which is why the
                    // "FitCat" pass at load can rebuild the subcategory list from the existing
                    // value.
                    vListData.table.config.CatFits = vListData.table.components.getCategoriesCouplings();
                    vListData.table.config.FitSub =
                    vListData.table.config.FitCom =
                    vListData.table.config.FitPart = "";
                        break;

                    case "FitCat":
                    // An empty category clears the subcategory list, so nothing from an earlier
                    // category can be picked.
                    if (vListData.table.config.FitCat == "")
                            vListData.table.config.SubFits = null;
                    else
                        {
                        // A new category reloads the subcategory list, empties the component list
                        // and blanks every lower choice.
                        vListData.table.config.SubFits = vListData.table.components.getGetCouplings(vListData.table.config.FitCat);
                        vListData.table.config.ComFits = null;
                        vListData.table.config.FitSub =
                        vListData.table.config.FitCom =
                        vListData.table.config.FitPart = "";
                        }
                        break;
                case "FitSub":
                    // An empty subcategory empties the component list.
                    if (vListData.table.config.FitSub == "")
                        {
                        vListData.table.config.ComFits = null;
                        }
                    else
                        {
                        // Component choices for a subcategory come from componentHangerKits, not
                        // from components as the upper levels do.
                        vListData.table.config.ComFits = vListData.table.componentHangerKits.getCouplingsForSubCategory(vListData.table.config.FitSub);
                        vListData.table.config.FitCom =
                        vListData.table.config.FitPart = "";
                        }
                        break;
                    }

            // Re-subscribe before rebinding so later user changes are heard again.
            eventsOn();
            bindControls();
            }

        #region binding
        /// <summary>
        /// Setting DataContext to null and back to the same config object makes WPF re-evaluate
        /// every binding; assigning the same reference again would not, so lists replaced inside
        /// config would not show.
        /// </summary>
        private void bindControls()
            {
            DataContext =null;
            base.DataContext = vListData.table.config;
            }
        #endregion binding


        /// <summary>
        /// Throws for any wizard type other than "autosplitCoupling", so load stops before events
        /// are attached.
        /// </summary>
        private void localize()
            {
            btnNext.Text = ZenbeRel.res.Str( "OK");
            if (args.wizardType != "autosplitCoupling")
                throw new Exception("Unexpected wizard type " +  args.wizardType);
            parent.wTitle.Text = "Select Coupling for AutoSplit";

            // A description is built only when the row has all four columns; if any is missing the
            // text stays hidden and the height stays at 180.
            if (args.dr!=null)
                {
                string pipeDescription = "";
                if (args.dr.Table.Columns.Contains("pipe_category") &&
                    args.dr.Table.Columns.Contains("pipe_name") &&
                    args.dr.Table.Columns.Contains("line_name") &&
                    args.dr.Table.Columns.Contains("piece_id") )
                    {
                    // A DBNull cell turns into an empty string through ToString, and the ?? covers
                    // a null cell.
                    string pipe_category = args.dr["pipe_category"]?.ToString() ?? "";
                    string pipe_name = args.dr["pipe_name"]?.ToString() ?? "";
                    string line_name = args.dr["line_name"]?.ToString() ?? "";
                    // piece_id stays 0 for a DBNull cell; Convert.ToInt64 throws for a value it
                    // cannot convert.
                    long piece_id = 0;
                    if (args.dr["piece_id"] != DBNull.Value)
                        piece_id = Convert.ToInt64(args.dr["piece_id"]);

                    // Example: line_name "L1", piece_id 7, pipe_category "Steel" and pipe_name
                    // "P2" give "Splitting: L1.7" on one line and "Steel-P2" on the next.
                    pipeDescription = $"Splitting: {line_name}.{piece_id}\n{pipe_category}-{pipe_name}";
                    }
                if (!string.IsNullOrEmpty(pipeDescription))
                    {
                    txtPipeDescription.Text = pipeDescription;
                    txtPipeDescription.Visibility = Visibility.Visible;
                    // Extra height for the second line of the description.
                    parent.Height = 220;
                    }
                }

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            }


        }
        //end of Page80_PickACoupling   
        }

namespace vListWizard {
    public partial class Page80_PickAComponent : Page
        {
        /// <summary>
        /// Sizes and closes the application's shared wizard window instead of taking one as a
        /// parameter; the page has no isCanceled flag because OK performs the insert itself.
        /// </summary>
        public Page80_PickAComponent()
            {
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 175;

            InitializeComponent();
            // Attached once here and not part of eventsOn/eventsOff, so unloading does not detach
            // it.
            btnNext.Click += BtnNext_Click;
            }

        #region events on off

        private void eventsOn()
            {
            eventsOff();
            cbxCom.SelectionChanged += CbxCom_SelectionChanged;
            cbxSub.SelectionChanged += CbxSub_SelectionChanged;
            }

        private void eventsOff()
            {
            cbxCom.SelectionChanged -= CbxCom_SelectionChanged;
            cbxSub.SelectionChanged -= CbxSub_SelectionChanged;
            }
        #endregion events on off

        //==================================



        private void BtnNext_Click(object sender, EventArgs e)
            {
            // With no component selected, OK just closes the window without inserting anything.
            if (cbxCom.SelectedValue != null)
                vListData.table.componentHangerKits.insertSelectedComponent(cbxCom.SelectedValue.ToString());
            DalsaVia.appInfo.wizardWindow.close();
            }



        #region standard event Handlers


        private void Window_Loaded(object sender, RoutedEventArgs e)
            {
            localize();
            // The subcategory list is filled before the SelectionChanged handlers are attached, so
            // filling it does not load a component list.
            cbxSub.ItemsSource = vListData.table.componentHangerKits.getPartSubCategories();

            bindControls();

            eventsOn();
            }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
            {
            eventsOff();
            }

        #endregion standard event Handlers

        /// <summary>
        /// Picking a subcategory replaces the component list; a null selection returns early and
        /// leaves the previous component items in place.
        /// </summary>
        private void CbxSub_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            if (cbxSub.SelectedValue == null)
                return;
            cbxCom.ItemsSource = vListData.table.componentHangerKits.getPartsForSubCategory(cbxSub.SelectedValue.ToString(), false, false);
            }

        private void CbxCom_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            }

        private void localize()
            {
            btnNext.Text = ZenbeRel.res.Str("OK");

            DalsaVia.appInfo.wizardWindow.wTitle.Text =
            "Select A Component";

            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            }

         /// <summary>
         /// This page binds nothing through DataContext; its combo boxes get ItemsSource set
         /// directly.
         /// </summary>
         private void bindControls()
            {
            return;
            }
        }
    }


namespace vListWizard {
    public partial class Page60_CopyJobInformation : Page
        {
        /// <summary>
        /// Sizes the application's shared wizard window, which this page also titles and closes.
        /// </summary>
        public Page60_CopyJobInformation()
            {
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 175;
            InitializeComponent();
            }

        //=========================================

        #region standard event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
            {
            localize();
            eventsOn();
            }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
            {
            eventsOff();
            }

        #endregion standard event Handlers

        #region events on off

        private void eventsOn()
            {
            eventsOff();
            btnNext.Click += BtnNext_Click;
            btnCancel.Click += BtnCancel_Click;
            }

        private void eventsOff()
            {
            btnNext.Click -= BtnNext_Click;
            btnCancel.Click -= BtnCancel_Click;
            }
        #endregion events on off

        //==================================


        private void BtnNext_Click(object sender, EventArgs e)
            {
            // The header is copied only when the user confirms a file and ignore(...) returns 0
            // for it; any other outcome leaves the wizard open so the user can choose again or
            // cancel.
            string newFile;
            using (var dlg = new OpenFileDialog())
                {
                dlg.InitialDirectory = configNameSpace.config_vList.vikingStocklistingWork();
                dlg.Filter = configNameSpace.config_vList.title + " files|*.vlist;*.pdf|vList pdf (*.pdf)|*.pdf|All files (*.*)|*.*";
                // FilterIndex is 1-based, so the first filter entry, the combined .vlist and .pdf
                // one, is selected.
                dlg.FilterIndex = 1;
                // Restores the process's current directory after the dialog closes, so browsing
                // does not change it.
                dlg.RestoreDirectory = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                    {
                    newFile = dlg.FileName;
                    if (BelsaVia.networkDriveWarning.ignore(configNameSpace.config_vList.title, newFile) == 0)
                        {
                        // Constructed only for what its constructor does with the chosen file; the
                        // object itself is not kept.
                        new vListData.CopyHeader(newFile);
                        DalsaVia.appInfo.wizardWindow.close();
                        return;
                        }
                    }
                }
            }

        /// <summary>
        /// Closes without copying anything.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e) => DalsaVia.appInfo.wizardWindow.close();

        private void localize()
            {
            btnNext.Text = ZenbeRel.res.Str( "OK");
            btnCancel.Text = ZenbeRel.res.Str( "Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str( "Copy Job Information");
            lbl1.Text = ZenbeRel.res.Str( "To copy job header information from another project, click OK, and select the project to copy from.");
            }

        }
    }
namespace vListWizard {
    public partial class Page80_PickAPartsKit : Page
        {
        /// <summary>
        /// Separate from the other pages' isCanceled flags; true until OK is clicked.
        /// </summary>
        public static bool isCanceled;
        private readonly vWizard parent;

        public Page80_PickAPartsKit(vWizard tempWizardWindow)
            {
            // The window is used straight away, so a null argument throws here.
            parent = tempWizardWindow;
            parent.Width = 250;
            parent.Height = 180;

            InitializeComponent();
            isCanceled = true;
            }

        //==================================
        private void BtnNext_Click(object sender, EventArgs e)
            {
            isCanceled = false;
            parent.close();
            }


        #region standard event Handlers


        private void Window_Loaded(object sender, RoutedEventArgs e)
            {
            localize();
            vListData.table.config.PartsKitSub = "";
            ConfigData_configChangedEvent("Cat", "");
            ConfigData_configChangedEvent("PartsKitCat", "");
            bindControls();
            eventsOn();
            }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
            {
            eventsOff();
            }

        #endregion standard event Handlers

        #region events on off

        private void eventsOn()
            {
            eventsOff();
            btnNext.Click += BtnNext_Click;
            vListData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            }

        private void eventsOff()
            {
            btnNext.Click -= BtnNext_Click;

            vListData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            }
        #endregion events on off


        /// <summary>
        /// "Cat" loads the category list and blanks the subcategory and component choices;
        /// "PartsKitCat" loads the subcategory list for the chosen category and blanks only the
        /// component choice; "PartsKitSub" loads the component list.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
            {
            eventsOff();
            switch(actionName)
                {
                    case "Cat":
                    vListData.table.config.hCatPartsKit = vListData.table.category.getCategoryPartsKits();
                    vListData.table.config.PartsKitSub =
                    vListData.table.config.PartsKitCom = "";
                        break;

                    case "PartsKitCat":
                    // Subcategory choices come from subCategory.getPartsForSubCategory keyed by
                    // the chosen category.
                    vListData.table.config.hSubPartsKit = vListData.table.subCategory.getPartsForSubCategory(vListData.table.config.PartsKitCat);
                    vListData.table.config.PartsKitCom = "";
                        break;
                    case "PartsKitSub":
                    vListData.table.config.hComPartsKit = vListData.table.components.getHangerKits(vListData.table.config.PartsKitSub);
                        break;
                    }

            eventsOn();
            bindControls();
            }

        #region binding
        private void bindControls()
            {
            DataContext =null;
            base.DataContext = vListData.table.config;
            }
        #endregion binding


        private void localize()
            {
            btnNext.Text = ZenbeRel.res.Str( "OK");
            parent.wTitle.Text = "Select A Parts kit";

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            }

        }
    }



namespace vListWizard {
    public partial class Page80_PickAHangerKit : Page
        {
        /// <summary>
        /// Separate from the other pages' isCanceled flags; true until OK is clicked.
        /// </summary>
        public static bool isCanceled;
        private readonly vWizard parent;

        public Page80_PickAHangerKit(vWizard tempWizardWindow)
            {
            // The window is used straight away, so a null argument throws here.
            parent = tempWizardWindow;
            parent.Width = 250;
            parent.Height = 180;

            InitializeComponent();
            isCanceled = true;
            }

        //==================================
        private void BtnNext_Click(object sender, EventArgs e)
            {
            isCanceled = false;
            parent.close();
            }


        #region standard event Handlers


        private void Window_Loaded(object sender, RoutedEventArgs e)
            {
            localize();
            ConfigData_configChangedEvent("Cat", "");
            // This page handles the action name "PipeCat" by loading hanger kit subcategories from
            // HangerKitCat, so the load-time call fills that list from the current category.
            ConfigData_configChangedEvent("PipeCat", "");
            bindControls();
            eventsOn();
            }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
            {
            eventsOff();
            }

        #endregion standard event Handlers

        #region events on off

        private void eventsOn()
            {
            eventsOff();
            btnNext.Click += BtnNext_Click;
            vListData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            }

        private void eventsOff()
            {
            btnNext.Click -= BtnNext_Click;

            vListData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            }
        #endregion events on off


        /// <summary>
        /// Cascade is "Cat" to category list, "PipeCat" to subcategory list from HangerKitCat, and
        /// "HangerKitSub" to component list; the first two blank both lower choices and the last
        /// blanks only the component.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
            {
            eventsOff();
            switch(actionName)
                {
                    case "Cat":
                    vListData.table.config.hCatHangerKit = vListData.table.category.getCategoryHangersKits();
                    vListData.table.config.HangerKitSub =
                    vListData.table.config.HangerKitCom = "";
                        break;

                    case "PipeCat":
                    vListData.table.config.hSubHangerKit = vListData.table.subCategory.getPartsForSubCategory(vListData.table.config.HangerKitCat);
                    vListData.table.config.HangerKitSub =
                    vListData.table.config.HangerKitCom = "";
                        break;
                    case "HangerKitSub":
                    vListData.table.config.hComHangerKit = vListData.table.components.getHangerKits(vListData.table.config.HangerKitSub);
                    vListData.table.config.HangerKitCom = "";
                        break;
                    }
            eventsOn();
            bindControls();
            }
        #region binding
        private void bindControls()
            {
            DataContext =null;
            base.DataContext = vListData.table.config;
            }
        #endregion binding


        private void localize()
            {
            btnNext.Text = ZenbeRel.res.Str( "OK");
            parent.wTitle.Text = "Select A Hanger kit";

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            }
        }
    }
namespace vListWizard {

    public partial class Page80_PickAPipe : Page {
        /// <summary>
        /// Separate from the other pages' isCanceled flags; true until OK is clicked.
        /// </summary>
        public static bool isCanceled;
        private readonly vWizard parent;

        /// <summary>
        /// The window is used straight away, so a null argument throws here.
        /// </summary>
        public Page80_PickAPipe(vWizard parent) {
            this.parent = parent;
            parent.Width = 250;
            parent.Height = 180;

            InitializeComponent();
            isCanceled = true;
        }

        //==================================
        private void BtnNext_Click(object sender, EventArgs e)
            {
            isCanceled = false;
            parent.close();
            }


        #region standard event Handlers


        private void Window_Loaded(object sender, RoutedEventArgs e)
            {
            localize();
            ConfigData_configChangedEvent("Cat", "");
            ConfigData_configChangedEvent("PipeCat", "");
            bindControls();
            eventsOn();
            }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
            {
            eventsOff();
            }

        #endregion standard event Handlers

        #region events on off

        private void eventsOn()
            {
            eventsOff();
            btnNext.Click += BtnNext_Click;
            vListData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            }

        private void eventsOff()
            {
            btnNext.Click -= BtnNext_Click;

            vListData.ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            }
        #endregion events on off


        /// <summary>
        /// Four levels: "Cat" loads categories, "PipeCat" loads subcategories, "PipeSub" loads
        /// components and "PipeCom" loads parts. Each of the first three blanks every choice below
        /// it; for example a new PipeSub clears PipeCom and PipePart, while PipeCat stays.
        /// "PipeCom" fills the part list and blanks nothing.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
            {
            eventsOff();
            switch(actionName)
                {
                    case "Cat":
                    vListData.table.config.hCatPipes = vListData.table.category.getCategoryPipes();
                    vListData.table.config.PipeSub =
                    vListData.table.config.PipeCom =
                    vListData.table.config.PipePart = "";
                        break;

                    case "PipeCat":
                    vListData.table.config.hSubPipes = vListData.table.subCategory.getSubCategoryPipes(vListData.table.config.PipeCat);
                    vListData.table.config.PipeSub =
                    vListData.table.config.PipeCom =
                    vListData.table.config.PipePart = "";
                        break;
                    case "PipeSub":
                    vListData.table.config.hComPipes = vListData.table.components.getComponentsPipes(vListData.table.config.PipeSub);
                    vListData.table.config.PipeCom =
                    vListData.table.config.PipePart = "";

                    break;

                case "PipeCom":
                    vListData.table.config.hPartPipes = vListData.table.componentPipe.getPartsForPipe(vListData.table.config.PipeCom);
                    break;
                }
            eventsOn();
            bindControls();
            }

        #region binding
        private void bindControls()
            {
            DataContext =null;
            base.DataContext = vListData.table.config;
            }
        #endregion binding


        private void localize()
            {
            btnNext.Text = ZenbeRel.res.Str( "OK");
            parent.wTitle.Text = "Select A Pipe";

			lblCat.Text = "Category";
			lblSub.Text = "Subcategory";
			lblCom.Text = "Component";
			// This label heads the part level that hPartPipes fills, shown to the user as a
			// diameter choice.
			lblPipe.Text = "Diameter";
            }
        }
    }
