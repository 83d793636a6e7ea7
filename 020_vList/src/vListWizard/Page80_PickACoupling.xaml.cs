/*
 * Lets the user pick a coupling for an autosplit of a pipe through category, subcategory and
 * component lists. The lists and the current choices live on the shared vListData.table.config
 * object, which the page uses as its DataContext. ConfigData.configChangedEvent drives a cascade:
 * a new category refills the subcategory list, and a new subcategory refills the component list,
 * each clearing the choices below it. The caller learns the outcome from the static isCanceled
 * flag, which stays true unless OK is pressed.
 */
using ControlLib;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page80_PickACoupling : Page
    {
        /// <summary>
        /// Static, so it holds the result of the most recently opened coupling page; each
        /// constructor sets it true and only OK sets it false.
        /// </summary>
        public static bool isCanceled;
        public static bool isBullTee;
        internal vWizard parent;
        readonly Args args;

        public Page80_PickACoupling(vWizard parent, object obj)
        {
            // With no window given, the page uses the application's wizard window.
            if (parent == null) this.parent = DalsaVia.appInfo.wizardWindow;
            else this.parent = parent;

            if (obj != null)
            {
                // obj must be an Args instance, otherwise the cast throws.
                args = (Args)obj;
            }
            this.parent.Width = 250;
            this.parent.Height = 180;
            InitializeComponent();

            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            isCanceled = false;
            this.parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOff();

            // Calling the handler directly fills the category list, then the subcategory list for
            // any category already chosen, before the first binding.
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
            eventsOff();
            btnNext.Click += new EventHandler(BtnNext_Click);
            vListData.ConfigData.configChangedEvent += new vListData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        private void eventsOff()
        {
            btnNext.Click -= new EventHandler(BtnNext_Click);
            vListData.ConfigData.configChangedEvent -= new vListData.ConfigData.configChangedEventDelegate(ConfigData_configChangedEvent);
        }

        private void ConfigData_configChangedEvent(string actionName, string id)
        {
            // Unsubscribing while config properties are written keeps any configChangedEvent
            // raised by those writes from re-entering this handler.
            eventsOff();
            // Action names other than these three change no lists but still rebind.
            switch (actionName)
            {
                case "Cat":
                    vListData.table.config.CatFits = vListData.table.components.getCategoriesCouplings();
                    // The chained assignment sets all three lower choices to the empty string, so
                    // a refreshed category list starts with nothing chosen below it.
                    vListData.table.config.FitSub = vListData.table.config.FitCom = vListData.table.config.FitPart = "";
                    break;
                case "FitCat":
                    // With no category chosen the subcategory list is set to null instead of being
                    // queried.
                    if (vListData.table.config.FitCat != "")
                    {
                        vListData.table.config.SubFits = vListData.table.components.getGetCouplings(vListData.table.config.FitCat);
                        vListData.table.config.FitCom = vListData.table.config.FitPart = "";
                    }
                    else vListData.table.config.SubFits = null;
                    break;
                case "FitSub":
                    if (vListData.table.config.FitSub != "")
                    {
                        vListData.table.config.ComFits = vListData.table.componentHangerKits.getCouplingsForSubCategory(vListData.table.config.FitSub);
                        vListData.table.config.FitCom = vListData.table.config.FitPart = "";
                    }
                    else vListData.table.config.ComFits = null;
                    break;
            }
            eventsOn();
            bindControls();
        }
        private void bindControls()
        {
            // Clearing the DataContext first makes WPF re-read every binding, since assigning the
            // same object again would not.
            DataContext = null;
            DataContext = vListData.table.config;
        }
        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");

            // Only the autosplit coupling wizard may use this page; any other type throws.
            if (args.wizardType != "autosplitCoupling")
            {
                throw new Exception("Unexpected wizard type " + args.wizardType);
            }

            parent.wTitle.Text = "Select Coupling for AutoSplit";

            if (args.dr != null)
            {
                string pipeInfo = "";
                // The description is built only when the row has all four columns, and a DBNull
                // piece_id counts as 0.
                if (args.dr.Table.Columns.Contains("pipe_category") &&
                    args.dr.Table.Columns.Contains("pipe_name") &&
                    args.dr.Table.Columns.Contains("line_name") &&
                    args.dr.Table.Columns.Contains("piece_id"))
                {
                    string cat = args.dr["pipe_category"]?.ToString() ?? "";
                    string pipeName = args.dr["pipe_name"]?.ToString() ?? "";
                    string line = args.dr["line_name"]?.ToString() ?? "";
                    long id = 0;
                    if (args.dr["piece_id"] != DBNull.Value) id = Convert.ToInt64(args.dr["piece_id"]);
                    // For example, line L1, piece 42, category Steel and pipe Sch40 give
                    // "Splitting: L1.42" on one line and "Steel-Sch40" on the next.
                    pipeInfo = $"Splitting: {line}.{id}\n{cat}-{pipeName}";
                }

                if (!string.IsNullOrEmpty(pipeInfo))
                {
                    txtPipeDescription.Text = pipeInfo;
                    txtPipeDescription.Visibility = Visibility.Visible;
                    // The window grows from 180 to 220 to make room for the two-line description.
                    parent.Height = 220;
                }
            }

            lblCat.Text = "Category";
            lblSub.Text = "Subcategory";
            lblCom.Text = "Component";
        }

        public class Args
        {
            public string wizardType { get; set; } = "";
            /// <summary>
            /// Optional row for the pipe being split; without it no description is shown.
            /// </summary>
            public DataRow dr { get; set; }

            public Args(string wizardType, DataRow dr = null)
            {
                this.wizardType = wizardType;
                this.dr = dr;
            }
        }
    }
}
