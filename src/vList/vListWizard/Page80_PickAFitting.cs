/*
 * Lets the user narrow a fitting choice from category to subcategory to component to part, with
 * each choice held on the shared table.config object and the pick lists rebuilt on the way down.
 * The constructor picks the host wizard, sizes it and sets the result to canceled. On load, the
 * page replays the "Cat" and "FitCat" change actions to fill the first lists, binds to
 * table.config and then subscribes to ConfigData.configChangedEvent. After that, each selection
 * change lands in one handler, which rebuilds the next list and clears the choices below it.
 * Args.wizardType sets the query flags and which controls are shown. The caller reads the static
 * isCanceled and isBullTee after the page closes.
 */
using Autodesk.Revit.UI;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using vListData;
using BelsaVia;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for page80_PickAFitting.xaml
    /// </summary>
    public partial class Page80_PickAFitting : Page
    {
        /// <summary>
        /// Static so the caller can read it after the wizard closes; it stays true unless OK is
        /// clicked.
        /// </summary>
        public static bool isCanceled;
        /// <summary>
        /// Set only on the thread-start component step, and true only when the component is a tee
        /// and the user answers Yes to the prompt.
        /// </summary>
        public static bool isBullTee;
        internal vWizard parent;
        /// <summary>
        /// Assigned only when obj is given; every wizard-type branch and localize read
        /// args.wizardType.
        /// </summary>
        private readonly Args args;
        public Page80_PickAFitting(vWizard parent, object obj)
        {
            // When parent is null the current wizard window is used instead.
            if (parent == null)
            {
                this.parent = DalsaVia.appInfo.wizardWindow;
            }
            else
            {
                this.parent = parent;
            }
            if (obj != null)
            {
                // A direct cast, so any obj that is not an Args throws InvalidCastException here.
                args = (Args)obj;
            }
            // The host is resized before the XAML is loaded, so the window already has this page's
            // size when it shows.
            this.parent.Width = 250;
            this.parent.Height = 210;
            InitializeComponent();
            // Closing the wizard any way other than OK leaves the result canceled.
            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // The flag is cleared before close so the caller already sees a confirmed pick.
            isCanceled = false;
            parent.close();
        }

        // Handles Loaded event
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // Handlers are detached while the lists are seeded by hand, so the seeding cannot fire
            // them.
            eventsOff();
            // Replaying "Cat" fills CatFits for this wizard type and clears any leftover
            // subcategory, component and part choice.
            ConfigData_configChangedEvent("Cat", "");
            // Replaying "FitCat" uses whatever category table.config already holds; an empty
            // category gives a null subcategory list.
            ConfigData_configChangedEvent("FitCat", "");
            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Removing a delegate that is not attached does nothing in C#, so calling this first
            // means repeated calls never attach a handler twice.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        /// <summary>
        /// actionName is the name of the config value that changed; id is not read. The handler
        /// detaches its own subscriptions while it writes to table.config, then reattaches them and
        /// rebinds, so the controls show the new lists.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            eventsOff();

            switch (actionName)
            {
                case "Cat":
                    {
                        // Thread-start shows the Part box from the start. Thread-second hides it
                        // until a component is chosen, when it is shown again. Other wizard types
                        // leave its visibility as it was.
                        switch (args.wizardType)
                        {
                            case "threadStartFitting":
                                {
                                    table.config.CatFits = table.componentHangerKits.getPartCategories(true);
                                    lblFit.Visibility = cbxFit.Visibility = Visibility.Visible;
                                    break;
                                }
                            case "threadSecondFitting":
                                {
                                    table.config.CatFits = table.componentHangerKits.getPartCategories(true);
                                    lblFit.Visibility = cbxFit.Visibility = Visibility.Collapsed;
                                    break;
                                }
                            default:
                                {
                                    table.config.CatFits = table.componentHangerKits.getPartCategories(false, true);
                                    break;
                                }
                        }
                        // A new category list makes every lower choice stale, so all three are
                        // reset.
                        table.config.FitSub = table.config.FitCom = table.config.FitPart = "";
                        break;
                    }
                case "FitCat":
                    {
                        // An empty category only drops the subcategory list; the lower choices
                        // keep their values.
                        if (table.config.FitCat == "")
                        {
                            table.config.SubFits = null;
                        }
                        else
                        {
                            table.config.SubFits = table.componentHangerKits.getPartSubCategories(table.config.FitCat);
                            // Choosing a category resets the subcategory, component and part.
                            table.config.FitSub = table.config.FitCom = table.config.FitPart = "";
                        }
                        break;
                    }
                case "FitSub":
                    {
                        if (table.config.FitSub == "")
                        {
                            table.config.ComFits = null;
                        }
                        else
                        {
                            // Each wizard type passes a different set of flags to
                            // getPartsForSubCategory; "threadStartFitting" and "hangerFitting"
                            // share one call.
                            switch (args.wizardType)
                            {
                                case "threadSecondFitting":
                                    {
                                        table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(
                                            table.config.FitSub, true);
                                        break;
                                    }
                                case "threadStartFitting":
                                case "hangerFitting":
                                    {
                                        table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(
                                            table.config.FitSub, false, true);
                                        break;
                                    }
                                default:
                                    {
                                        table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(
                                            table.config.FitSub);
                                        break;
                                    }
                            }
                            // The subcategory choice itself is kept; only the component and part
                            // below it are reset.
                            table.config.FitCom = table.config.FitPart = "";
                        }
                        break;
                    }
                case "FitCom":
                    {
                        if (table.config.FitCom == "")
                        {
                            table.config.PartFits = null;
                        }
                        else
                        {
                            switch (args.wizardType)
                            {
                                case "threadStartFitting":
                                    {
                                        isBullTee = false;
                                        if (table.components.isTee(table.config.FitCom) && table.config.FitCom != "")
                                        {
                                            // A modal Yes/No prompt, shown each time a tee is
                                            // chosen in this mode; its answer is also stored in
                                            // the static isBullTee.
                                            isBullTee = MsgBox.Show("Bull tee?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
                                            table.config.PartFits =
                                                table.componentHangerKits.getPartsForComponent(
                                                    table.config.FitCom, args.d1, isBullTee);
                                        }
                                        else
                                        {
                                            // args.d1 is the source row's diameter_id, or -1 when
                                            // there was no row or no such column.
                                            table.config.PartFits = table.componentHangerKits.getPartsForComponent(
                                                table.config.FitCom, args.d1);
                                        }

                                        break;
                                    }
                                case "threadSecondFitting":
                                    {
                                        // Second fittings use the bushing-aware query and say
                                        // whether the chosen component is a bushing.
                                        var isBushing = table.components.isBushing(table.config.FitCom);
                                        // Second fittings need the source row's component_part_gid
                                        // and make_on columns; a database null is read as an empty
                                        // string, and the casts throw if those columns are missing
                                        // or hold another type.
                                        var gid = args.dr["component_part_gid"] is DBNull ? "" : (string)args.dr["component_part_gid"];
                                        var makeOn = args.dr["make_on"] is DBNull ? "" : (string)args.dr["make_on"];
                                        table.config.PartFits = table.componentHangerKits.getPartsForComponentBushing(
                                            table.config.FitCom, args.d1, gid, makeOn, isBushing);
                                        // Reveals the Part box that the "Cat" step collapsed for
                                        // this wizard type.
                                        lblFit.Visibility = cbxFit.Visibility = Visibility.Visible;
                                        // Preselects the first part key. If PartFits is null or
                                        // empty, the part becomes "".
                                        table.config.FitPart = table.config.PartFits?.Keys.FirstOrDefault() ?? "";

                                        break;
                                    }
                                default:
                                    {
                                        // For other wizard types the diameter filter is always -1,
                                        // whatever args.d1 holds.
                                        table.config.PartFits = table.componentHangerKits.getPartsForComponent(
                                            table.config.FitCom, -1);
                                        break;
                                    }
                            }
                        }

                        break;
                    }
            }
            // Handlers are reattached before the rebind, so later user changes reach this method
            // again.
            eventsOn();
            bindControls();
        }

        private void bindControls()
        {
            // Note: if you bind DataContext to the entire ConfigData object, you need to reset DataContext in order to refresh control contents.
            DataContext = null;
            // Setting null first forces WPF to re-read every binding even though the same
            // table.config object is assigned.
            DataContext = table.config;
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            parent.wTitle.Text = "Select A Fit";
            {
                // The description stays collapsed unless a non-blank import name is found below.
                txtPipeDescription.Visibility = Visibility.Collapsed;

                if (args.wizardType == "mapImportFitting"
                    && args.dr != null
                    && args.dr.Table.Columns.Contains("import_name"))
                {
                    // A database null turns into an empty string through ToString, so the
                    // description stays hidden.
                    var importName = args.dr["import_name"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(importName))
                    {
                        txtPipeDescription.Text = importName;
                        txtPipeDescription.Visibility = Visibility.Visible;
                    }
                }
            }
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            lblFit.Text = "Part";
        }

        /// <summary>
        /// Carries the wizard mode, an optional source row and a diameter taken from that row.
        /// </summary>
        public class Args
        {
            public string wizardType { get; set; } = "";
            public long d1 { get; set; }
            public DataRow dr { get; set; }

            public Args(string wizardType, DataRow dr = null)
            {
                this.wizardType = wizardType;
                this.dr = dr;
                if (dr != null && dr.Table.Columns.Contains("diameter_id"))
                {
                    // This unboxes, so the column must hold a non-null long; a DBNull or an int
                    // value throws InvalidCastException.
                    d1 = (long)dr["diameter_id"];
                }
                else
                {
                    // -1 marks "no diameter" when there is no row or the row has no diameter_id
                    // column.
                    d1 = -1;
                }
            }
        }
    }
}
