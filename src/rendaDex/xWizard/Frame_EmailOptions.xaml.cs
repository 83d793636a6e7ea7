/*
 * Provides the page shown inside the EmailOptions window. On load it localizes its labels, binds
 * the controls and subscribes its handlers. On unload it removes those handlers. Binding needs
 * both a project row and a plant row. The customer box uses the project table, the other fields
 * use VikingEmail.Options, and the branch combo reads and writes CYNOTORBranch.Branch.
 */
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;

namespace xWizard
{
    public partial class Frame_EmailOptions : Page
    {
        public Frame_EmailOptions()
        {
            InitializeComponent();
        }

        #region # events #

        public void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        /// <summary>
        /// Disengage events
        /// </summary>
        public void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        #endregion

        /// <summary>
		/// Assign controls to the View Model (project and unit) for the active class
		/// </summary>
		private void bindControls()
        {
            // With no project or plant row, the page stays unbound, including the branch list.
            if (ElvoLix.table.project.row == null)
                return;

            if (ElvoLix.table.plant.row == null)
                return;

            txtCustomer.DataContext = ElvoLix.table.project;

            // Setting null first makes WPF re-evaluate the bindings even when Options is the same
            // object as before.
            DataContext = null;
            DataContext = VikingEmail.Options;
            cmbBranch.ItemsSource = CYNOTORBranch.getBranches();
            cmbBranch.SelectedValue = CYNOTORBranch.Branch;
        }

        /// <summary>
        /// Define events
        /// </summary>
        private void eventsOn()
        {
            // Removing first keeps one subscription each, even if the page loads more than once.
            eventsOff();
            res.localizationEvent += localize;
            cmbBranch.SelectionChanged += CmbBranch_SelectionChanged;
        }

        /// <summary>
        /// Disengage events
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            cmbBranch.SelectionChanged -= CmbBranch_SelectionChanged;
        }

        private void CmbBranch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If nothing is selected, or the value is not a string, Branch becomes null.
            CYNOTORBranch.Branch = cmbBranch.SelectedValue as string;
        }

        public void localize(string name = "")
        {
            grpEmail.Header = res.Str("E-Mail options");
            lblCustomer.Text = res.Str("Customer");
            lblEmail.Text = res.Str("E-mail");
            lblFirstName.Text = res.Str("First Name");
            lblLastName.Text = res.Str("Last Name");
            lblCompany.Text = res.Str("Company");
            lblPhone.Text = res.Str("Phone");
            lblBranch.Text = res.Str("CYNOTOR Branch");
        }
    }
}
