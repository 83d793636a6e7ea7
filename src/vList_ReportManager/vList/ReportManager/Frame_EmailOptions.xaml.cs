/*
 * Shows the e-mail options page: its fields bind to VikingEmail.Options, and a combo lets the user
 * pick a branch from CYNOTORBranch's list. Each new choice is written straight back to
 * CYNOTORBranch.BranchVFS. On load, labels are filled from res.Str, the bindings are set, and only
 * then are the localization and selection handlers attached. Unloading detaches them again.
 */
using System.Windows;
using System.Windows.Controls;

using BelsaVia;
using ZenbeRel;


namespace vList.ReportManager
{
  public partial class Frame_EmailOptions : Page
  {
    public Frame_EmailOptions()       // Constructor
    {
      InitializeComponent();
    }
    //************************************************************************************
    public void Page_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      // Binding runs before eventsOn, so setting the combo's initial selection does not fire the
      // handler and write the same value back.
      bindControls();
      eventsOn();
    }
    //************************************************************************************
    public void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }
    //************************************************************************************
    private void bindControls()
    {
      // Clearing first forces the bindings to refresh when Loaded runs again and Options is still
      // the same object, because assigning an identical reference raises no change.
      DataContext     = null;
      DataContext     = VikingEmail.Options;

      cmbBranch.ItemsSource       = CYNOTORBranch.getVFSBranches();
      // This is set after ItemsSource so that the value can match an item in the list that was
      // just loaded.
      cmbBranch.SelectedValue     = CYNOTORBranch.BranchVFS;
    }
    //************************************************************************************
    private void eventsOn()
    {
      // Detaching first keeps a repeated Loaded from subscribing the same handler twice.
      eventsOff();
      res.localizationEvent             += localize;
      cmbBranch.SelectionChanged        += CmbBranch_SelectionChanged;
    }
    //************************************************************************************
    private void CmbBranch_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectedValue is cast directly, so an empty selection stores null.
      CYNOTORBranch.BranchVFS       = (string)cmbBranch.SelectedValue;
    }
    //************************************************************************************
    private void eventsOff()
    {
      res.localizationEvent             -= localize;
      cmbBranch.SelectionChanged        -= CmbBranch_SelectionChanged;
    }
    //************************************************************************************
    public void localize(string name = "")
    {
      grpEmail.Header = res.Str("E-Mail options");
      lblCustomer.Text      = res.Str("Customer");
      lblEmail.Text         = res.Str("E-mail");
      lblFirstName.Text     = res.Str("First Name");
      lblLastName.Text      = res.Str("Last Name");
      lblCompany.Text       = res.Str("Company");
      lblPhone.Text         = res.Str("Phone");
      lblBranch.Text        = res.Str("CYNOTOR Branch");
    }
  } // End of Class
} // End of Namespace
