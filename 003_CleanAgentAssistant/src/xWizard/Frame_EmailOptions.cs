using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace xWizard {
  public partial class Frame_EmailOptions {

    /// <summary>
    /// Page_Loaded does the binding and event wiring, so the page is built again each time it is
    /// shown.
    /// </summary>
    public Frame_EmailOptions() {
      InitializeComponent();
    }

    #region Page Loaded

    public void Page_Loaded(object sender, RoutedEventArgs e) {
      // When the page is load call localize to update the display
      localize();

      // Bind the controls from this page to their respective XML element
      bindControls();

      // Subscribing after binding means a language change only relabels controls that are already
      // bound.
      eventsOn();
    }

    public void Page_Unloaded(object sender, RoutedEventArgs e) {
      eventsOff();
    }

    #endregion Page Loaded


    #region Bind Controls 

    /// <summary>Grab the infomation from the xml and add to each elements data context</summary>
    private void bindControls() {

      // Without a project row and a plant row nothing is bound, and the fields keep whatever
      // context they had.
      if (xDesignManagerData.table.project.row == null) {
        return;
      }

      if (xDesignManagerData.table.plant.row == null) {
        return;
      }

      // Add the information that we would like the controls in the form to edit/display 
      txtCustomer.DataContext = xDesignManagerData.table.project;
      // Clearing the context first makes WPF re-evaluate the bindings even when Options is the
      // same object as before.
      DataContext = null;
      DataContext = BelsaVia.VikingEmail.Options;

      cmbBranch.ItemsSource = BelsaVia.CYNOTORBranch.getBranches();
      cmbBranch.SelectedValue = BelsaVia.VikingEmailCLass.Branch;
      CleanAgentAssistant.helpers.bind.toControl(cmbBranch, BelsaVia.VikingEmail.Options, "Branch");
    }

    #endregion Bind Controls 

    #region eventsOn & eventsOff

    /// <summary>This is the change liseneer for localization events
    /// You must remove the old liseneer first otherwise you will get many triggers.</summary>
    private void eventsOn() {
      // Events must be triggered off so we don't get dups
      eventsOff();

      // Add new listeners
      ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
    }

    /// <summary>
    /// Removing a handler that was never added does nothing, so this is safe to call on every load.
    /// </summary>
    private void eventsOff() {
      // Remove existing if there
      ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
    }
    #endregion eventsOn & eventsOff

    /// <summary>
    /// The name argument is not used. It exists so this method matches localizationEventDelegate.
    /// </summary>
    public void localize(string name = "") {

      grpEmail.Header = ZenbeRel.res.Str("E-Mail options");
      lblCustomer.Text = ZenbeRel.res.Str("Customer");
      lblEmail.Text = ZenbeRel.res.Str("E-mail");
      lblFirstName.Text = ZenbeRel.res.Str("First Name");
      lblLastName.Text = ZenbeRel.res.Str("Last Name");
      lblCompany.Text = ZenbeRel.res.Str("Company");
      lblPhone.Text = ZenbeRel.res.Str("Phone");
      lblBranch.Text = ZenbeRel.res.Str("CYNOTOR Branch");
    }
  }
}
