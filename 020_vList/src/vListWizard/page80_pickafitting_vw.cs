/*
 * Shows a four-level fitting picker (category, subcategory, component, part) bound to
 * table.config, and fills each level's list from table.componentHangerKits when the level above
 * changes. ConfigData.configChangedEvent drives the cascade: the handler switches on the changed
 * field's name, loads the next list with flags chosen by Args.wizardType, clears lower selections,
 * then rebinds the page. Window_Loaded seeds the first two levels by calling the handler directly
 * before it listens for changes. The caller reads table.config and the static isCanceled and
 * isBullTee after the wizard window closes, and must pass an Args, since the Cat step run on load
 * reads its wizardType.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using vListData;

namespace vListWizard
{
    public partial class Page80_PickAFitting : Page
    {
        /// <summary>
        /// Static, so it is shared by every instance and stays readable after the page closes; the
        /// constructor sets it true and only BtnNext_Click clears it, so closing the window any
        /// other way counts as a cancel.
        /// </summary>
        public static bool isCanceled;
        /// <summary>
        /// Written only by the threadStartFitting branch of the FitCom step, which resets it to
        /// false and then sets it from the bull tee answer; other wizard types leave it as it was.
        /// </summary>
        public static bool isBullTee;

        internal vWizard parent;
        private readonly Args args;

        public Page80_PickAFitting(vWizard parent, object obj)
        {
            if (parent == null)
            {
                // With no parent given, the page attaches to the application's shared wizard
                // window, so the size and title set below change that window.
                this.parent = DalsaVia.appInfo.wizardWindow;
            }
            else
            {
                this.parent = parent;
            }

            if (obj != null)
            {
                // obj has to be an Args; any other type makes this cast throw, and a null obj
                // leaves args null for the load handler, which reads args.wizardType.
                args = (Args)obj;
            }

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
            // The first two levels are seeded by direct calls to the change handler, which also
            // detaches and reattaches events around its own work; eventsOn at the end leaves both
            // handlers attached once.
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
            // Detaching first keeps the handlers from being attached twice; removal matches
            // because delegates for the same method and target compare equal.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            ConfigData.configChangedEvent -= new ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Unsubscribing here means a configChangedEvent raised while this method writes
            // table.config does not re-enter it; eventsOn at the end restores both handlers.
            eventsOff();
            switch (actionName)
            {
                case "Cat":
                    // Only the two thread wizard types pass true as the first flag; thread start
                    // shows the part combo, thread second hides it until a component is chosen,
                    // and any other type keeps the combo's current visibility.
                    switch (args.wizardType)
                    {
                        case "threadStartFitting":
                        {
                            table.config.CatFits = table.componentHangerKits.getPartCategories(true, false);
                            lblFit.Visibility = cbxFit.Visibility = Visibility.Visible;
                            break;
                        }
                        case "threadSecondFitting":
                        {
                            table.config.CatFits = table.componentHangerKits.getPartCategories(true, false);
                            lblFit.Visibility = cbxFit.Visibility = Visibility.Collapsed;
                            break;
                        }
                        default:
                        {
                            table.config.CatFits = table.componentHangerKits.getPartCategories(false, true);
                            break;
                        }
                    }
                    // A new category list invalidates the lower choices, so subcategory, component
                    // and part are cleared while FitCat is kept.
                    table.config.FitSub = table.config.FitCom = table.config.FitPart = "";
                    break;

                case "FitCat":
                    // An empty category empties the subcategory list.
                    if (table.config.FitCat == "")
                    {
                        table.config.SubFits = null;
                    }
                    else
                    {
                        table.config.SubFits = table.componentHangerKits.getPartSubCategories(table.config.FitCat);
                        table.config.FitCom = table.config.FitPart = "";
                    }
                    break;

                case "FitSub":
                    if (table.config.FitSub == "")
                    {
                        table.config.ComFits = null;
                    }
                    else
                    {
                        // Flag pairs by type: threadSecondFitting passes (true, false),
                        // threadStartFitting and hangerFitting (false, true), anything else
                        // (false, false).
                        switch (args.wizardType)
                        {
                            case "threadSecondFitting":
                            {
                                table.config.ComFits = table.componentHangerKits.getPartsForSubCategory(
                                    table.config.FitSub, true, false);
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
                                    table.config.FitSub, false, false);
                                break;
                            }
                        }
                        table.config.FitCom = table.config.FitPart = "";
                    }
                    break;

                case "FitCom":
                    // An empty component empties the part list.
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
                                // Only a tee component asks the bull tee question, and the answer
                                // is passed on to getPartsForComponent.
                                if (table.components.isTee(table.config.FitCom) && table.config.FitCom != "")
                                {
                                    isBullTee = MsgBox.Show(
                                        "Bull tee?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                                                DialogResult.Yes;
                                }
                                table.config.PartFits =
                                    table.componentHangerKits.getPartsForComponent(
                                        table.config.FitCom,
                                        args.d1, isBullTee);
                                break;
                            }

                            case "threadSecondFitting":
                            {
                                var isBush = table.components.isBushing(table.config.FitCom);
                                // The second fitting reads component_part_gid and make_on from the
                                // caller's row; a database null is read as an empty string, and a
                                // missing row or column, or another value that is not a string,
                                // throws here.
                                var inPart = args.dr["component_part_gid"] is DBNull ? "" : (string)args.dr["component_part_gid"];
                                var make_on = args.dr["make_on"] is DBNull ? "" : (string)args.dr["make_on"];
                                table.config.PartFits =
                                    table.componentHangerKits.getPartsForComponentBushing(
                                        table.config.FitCom,
                                        args.d1, inPart, make_on, isBush);
                                // The part combo hidden by the Cat step for this type is shown
                                // again once parts exist to pick.
                                lblFit.Visibility = cbxFit.Visibility = Visibility.Visible;
                                // The first part key becomes the default pick; a null or empty
                                // PartFits gives an empty FitPart.
                                table.config.FitPart = table.config.PartFits?.Keys.FirstOrDefault() ?? "";
                                break;
                            }
                            default:
                            {
                                // Other wizard types look parts up with no diameter (-1) and
                                // without the bull tee option.
                                table.config.PartFits = table.componentHangerKits.getPartsForComponent(
                                    table.config.FitCom, -1, false);
                                break;
                            }
                        }
                    }
                    break;
            }
            eventsOn();
            bindControls();
        }

        private void bindControls()
        {
            // Clearing DataContext before setting the same table.config object again makes every
            // binding re-read its source; assigning the same reference alone raises no change.
            DataContext = null;
            DataContext = table.config;
        }

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = "Select A Fit";
            txtPipeDescription.Visibility = Visibility.Collapsed;
            // The import name shows only for mapImportFitting with a row that has an import_name
            // column and a non-blank value; a database null becomes an empty string and keeps it
            // hidden.
            if (args.wizardType == "mapImportFitting" && args.dr != null && args.dr.Table.Columns.Contains("import_name"))
            {
                var importName = args.dr["import_name"]?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(importName))
                {
                    txtPipeDescription.Text = importName;
                    txtPipeDescription.Visibility = Visibility.Visible;
                }
            }
            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
            lblFit.Text = "Part";
        }

        public class Args
        {
            public Args(string wizardType, DataRow dr = null)
            {
                this.wizardType = wizardType;
                this.dr = dr;
                if (dr != null && dr.Table.Columns.Contains("diameter_id"))
                {
                    // diameter_id has to hold a boxed long; a database null or another numeric
                    // type makes this unboxing cast throw.
                    d1 = (long)dr["diameter_id"];
                }
                else
                {
                    // -1 marks no diameter, the same value the default FitCom lookup passes.
                    d1 = -1;
                }
            }

            public long d1 { get; set; }
            public DataRow dr { get; set; }
            public string wizardType { get; set; } = "";
        }
    }
}
