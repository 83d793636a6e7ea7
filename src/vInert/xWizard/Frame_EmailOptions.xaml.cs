/*
 * Shows the e-mail contact options page. On load it sets the group header and the labels from the
 * localized string table. When a project row and a plant row both exist, it also binds the
 * customer text box to the project table, binds the rest of the page to VikingEmail.Options and
 * fills the branch combo box. It then subscribes to localization changes so the labels refresh
 * when the language changes, and unloading removes that subscription.
 */
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using CleanAgentAssistant.helpers;
using static CleanAgentAssistant.helpers.bind;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Controls.Primitives;
using BelsaVia;
using static BelsaVia.VikingEmail;
using static ZenbeRel.res;

namespace xWizard
{
    public partial class Frame_EmailOptions : Page
    {
        public Frame_EmailOptions()
        {
            InitializeComponent();
        }

        #region Private Members
        #endregion

        #region Public Events -------------------------------

        #endregion

        #region User Control Events-----------------------------------------------------
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        #endregion

        #region Public Methods
        private void bindControls()
        {
            // Binding needs both a current project row and a plant row. If either is null the
            // controls stay unbound, but Page_Loaded still localizes the labels and attaches the
            // event.
            if (xDesignManagerData.table.project.row == null) { return; }
            if (xDesignManagerData.table.plant.row == null) { return; }

            txtCustomer.DataContext = xDesignManagerData.table.project;
            // Clearing the DataContext first makes WPF re-evaluate every binding, even when a
            // later load assigns the same Options object again.
            DataContext = null;
            DataContext = VikingEmail.Options;

            cmbBranch.ItemsSource = CYNOTORBranch.getBranches() ;
            cmbBranch.SelectedValue = VikingEmailCLass.Branch;
            bind.toControl(cmbBranch, VikingEmail.Options, "Branch");    // binded to VikingCommmon Options.Branch
        }


        private void eventsOn()
        {
            // Removing first means a second Loaded does not attach localize twice; removing a
            // handler that is not attached does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
        }

        public void localize(string name = "")
        {
            grpEmail.Header = ZenbeRel.res.Str("E-Mail options");

            lblCustomer.Text = ZenbeRel.res.Str("Customer");
            lblEmail.Text = ZenbeRel.res.Str("E-mail");
            lblFirstName.Text = ZenbeRel.res.Str("First Name");
            lblLastName.Text = ZenbeRel.res.Str("Last Name");
            lblCompany.Text = ZenbeRel.res.Str("Company");
            lblPhone.Text = ZenbeRel.res.Str("Phone");
            lblBranch.Text = ZenbeRel.res.Str("CYNOTOR Branch");
        }

        #endregion
    }
}
