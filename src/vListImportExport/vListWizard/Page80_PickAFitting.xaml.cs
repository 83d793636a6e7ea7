/*
 * Implements a wizard page where the user picks a fitting by drilling down from category to
 * subcategory, component and part, with every list and selection held in the shared table.config.
 * Each selection change raises ConfigData.configChangedEvent. The handler loads the next level's
 * list, clears the selections below it, and resets DataContext so the bound controls refresh. The
 * wizard type in Args chooses the filter flags passed to componentHangerKits, and Args' optional
 * row supplies a diameter id and other values used in later steps. isCanceled and isBullTee are
 * static, so the caller can read them after the page closes.
 */
using System.Data;
using vListData;
using System;
using System.Linq;
using System.Transactions;
using System.Windows;
using ZenbeRel;
using Page = System.Windows.Controls.Page;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page80_PickAFitting.xaml
    /// </summary>
    public partial class Page80_PickAFitting : Page
    {
        /// <summary>
        /// Set only in the threadStartFitting component step, from the user's Yes/No answer.
        /// </summary>
        public static Boolean isBullTee;
        /// <summary>
        /// Stays true from construction until OK is clicked, so closing the window any other way
        /// reads as a cancel.
        /// </summary>
        public static Boolean isCanceled;
        readonly Args args;

        /// <summary>
        /// Carries the wizard type and an optional source row. d1 is the row's diameter_id, or -1
        /// when there is no row or the column is absent. For example, a row with diameter_id 12
        /// gives d1 = 12.
        /// </summary>
        public class Args
        {
            public long d1 { get; set; }
            public string wizardType { get; set; } = "";
            public DataRow dr { get; set; }

            public Args(string wizardType, DataRow dr = null)
            {
                this.wizardType = wizardType;
                this.dr = dr;
                if (dr != null && dr.Table.Columns.Contains("diameter_id"))
                {
                    // The cast unboxes, so the column value must be stored as a long.
                    d1 = (long)dr["diameter_id"];
                }
                else
                    d1 = -1;
            }
        }
        internal vWizard parent;

        public Page80_PickAFitting(vWizard parent, object obj)
        {
            if (parent == null)
            {
                // With no parent given, the page attaches to the application's shared wizard
                // window.
                this.parent = DalsaVia.appInfo.wizardWindow;
            }
            else
            {
                this.parent = parent;
            }

            if (obj != null)
            {
                this.args = (Args)obj;
            }
            // Sizes the host window to 250 by 210 before the page content is built.
            this.parent.Width = 250;
            this.parent.Height = 210;

            InitializeComponent();

            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            isCanceled = false;
            parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // Events are detached while the category and subcategory lists are seeded. The Cat
            // call fills CatFits and clears FitSub, FitCom and FitPart. The FitCat call loads
            // subcategories for the current FitCat, or clears them when FitCat is empty.
            eventsOff();

            ConfigData_configChangedEvent("Cat", "");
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
            // Detaching first means repeated calls never attach a handler twice. Removing a
            // handler that is not attached does nothing.
            eventsOff();

            btnNext.Click += BtnNext_Click;

            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;

            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // The handler detaches itself while it assigns config properties, so any change event
            // those assignments raise is not handled recursively. It reattaches and rebinds at the
            // end.
            eventsOff();

            switch (actionName)
            {
                case "Cat": //set the cat
                    // Both thread types ask for categories with flags (true, false) and every
                    // other type with (false, true). A start fitting shows the Part row, while a
                    // second fitting hides it until a component is chosen.
                    switch (args.wizardType)
                    {
                        case "threadStartFitting":
                            table.config.CatFits = table.componentHangerKits.getPartCategories(true, false);
                            lblFit.Visibility = cbxFit.Visibility = Visibility.Visible;
                            break;
                        case "threadSecondFitting":
                            table.config.CatFits = table.componentHangerKits.getPartCategories(true, false);
                            lblFit.Visibility = cbxFit.Visibility = Visibility.Hidden;
                            break;
                        default:
                            table.config.CatFits = table.componentHangerKits.getPartCategories(false, true);
                            break;
                    }
                    // A new category invalidates every lower selection.
                    table.config.FitSub = table.config.FitCom = table.config.FitPart = "";
                    break;
                case "FitCat": //set the sub
                    // Clearing the category stops the cascade here and empties the subcategory
                    // list.
                    if (table.config.FitCat == "")
                    {
                        table.config.SubFits = null;
                        break;
                    }
                    table.config.SubFits = table.componentHangerKits.getPartSubCategories(table.config.FitCat);
                    table.config.FitCom = table.config.FitPart = "";
                    break;
                case "FitSub": //set the com
                    // An empty subcategory clears the component list and skips the resets below.
                    if (table.config.FitSub == "")
                    {
                        table.config.ComFits = null;
                        break;
                    }
                    // threadSecondFitting filters with (true, false), threadStartFitting and
                    // hangerFitting with (false, true), and other types use the overload without
                    // flags.
                    switch (args.wizardType)
                    {
                        case "threadSecondFitting":
                            table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(table.config.FitSub, true, false);
                            break;
                        case "threadStartFitting":
                        case "hangerFitting":
                            table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(table.config.FitSub, false, true);
                            break;
                        default:
                            table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(table.config.FitSub);
                            break;
                    }
                    table.config.FitCom = table.config.FitPart = "";
                    break;
                case "FitCom": //set the part
                    if (table.config.FitCom == "")
                    {
                        table.config.PartFits = null;
                        break;
                    }
                    switch (args.wizardType)
                    {
                        case "threadStartFitting":
                            // Reset on every component change so an earlier answer does not carry
                            // over. The question is asked only when the component is a tee.
                            isBullTee = false;
                            if (table.components.isTee(table.config.FitCom) && table.config.FitCom != "")
                                isBullTee = BelsaVia.MsgBox.Show("Bull tee?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;

                            // Parts are narrowed by the row's diameter id (d1) and by the bull-tee
                            // answer.
                            table.config.PartFits = table.componentHangerKits.getPartsForComponent(table.config.FitCom, args.d1, isBullTee);
                            break;
                        case "threadSecondFitting":
                            Boolean isBushing = table.components.isBushing(table.config.FitCom);
                            // Both columns are read as strings from the source row and passed as
                            // the previous fitting's part gid and make-on value.
                            string cg = (string)args.dr["component_part_gid"];
                            string made = (string)args.dr["make_on"];

                            table.config.PartFits = table.componentHangerKits.getPartsForComponentBushing(table.config.FitCom, args.d1, lastFittingGid: cg, makeOn: made, isBushing: isBushing);
                            // Shows the Part row hidden in the Cat step. It then preselects the
                            // first part key, or an empty string when the part list is null or
                            // empty.
                            lblFit.Visibility = cbxFit.Visibility = Visibility.Visible;
                            table.config.FitPart =
                                table.config.PartFits?.Keys?.FirstOrDefault() ?? "";
                            break;
                        default:
                            table.config.PartFits = table.componentHangerKits.getPartsForComponent(table.config.FitCom);
                            break;
                    }
                    break;
                default: //do nothing
                    break;
            }

            eventsOn();

            bindControls();
        }

        private void bindControls()
        {
            // Clearing DataContext before reassigning the same table.config object makes every
            // binding read its values again.
            DataContext = null;
            DataContext = table.config;
        }

        void localize()
        {

            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = "Select A Fit";

            txtPipeDescription.Visibility = Visibility.Hidden;

            // For map-import fittings, the row's import_name is shown above the lists when it is
            // not blank. In every other case the description stays hidden.
            if (args.wizardType == "mapImportFitting" && args.dr != null && args.dr.Table.Columns.Contains("import_name"))
            {
                string s = args.dr["import_name"]?.ToString() ?? "";

                if (!string.IsNullOrWhiteSpace(s))
                {
                    txtPipeDescription.Text = s;
                    txtPipeDescription.Visibility = Visibility.Visible;
                }
            }

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            lblFit.Text = "Part";
        }
    }
}
