/*
 * Shows the current project's customer, project, shipping, notes and options fields, binding the
 * page's DataContext to vListData.table.project. Page_Loaded and a non-close project change run
 * localize, bindControls and eventsOn, and Page_Unloaded removes the subscriptions. The handlers
 * mostly subscribe to static events, so eventsOn first calls eventsOff to avoid stacking duplicate
 * handlers when it runs more than once. Undo, redo, header copies and project property changes
 * re-read the project table before rebinding, while generic table updates only rebind and are
 * ignored during file loading.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using vListReports.reports.common;

using vList.helpers;
using fileManager = vList.helpers.fileManager;

namespace vList.tabs {
public partial class Tab01_Project : Page 
{

  public Tab01_Project() 
  {
    InitializeComponent();
    frameLocation.Source = new Uri("../frames/frame location.xaml", UriKind.Relative);
    frameUndo.Source     = new Uri("./frames/frame undo.xaml?tabProj", UriKind.Relative);
  }
  /// <summary>
  /// Safe to call repeatedly; bindControls calls it too, so by the end of Page_Loaded it has run
  /// twice with one set of handlers attached.
  /// </summary>
  private void eventsOn()
  {
    eventsOff();
    ZenbeRel.res.localizationEvent += localize;
    fileManager.projectChangedEvent   += FileManager_projectChangedEvent;
    vListData.Update.propertyChangedEvent   += Update_propertyChangedEvent;
    btnIncludeCapsPlugs.Click += BtnIncludeCapsPlugs_Click;
    vListData.UtilityFunctions.events += UtilityFunctions_events;

    Project.propertyChangedEvent += Project_propertyChangedEvent;
  }
  private void eventsOff()
  {
    ZenbeRel.res.localizationEvent -= localize;
    fileManager.projectChangedEvent         -= FileManager_projectChangedEvent;
    vListData.Update.propertyChangedEvent   -= Update_propertyChangedEvent;
    btnIncludeCapsPlugs.Click -= BtnIncludeCapsPlugs_Click;
    vListData.UtilityFunctions.events -= UtilityFunctions_events;

    Project.propertyChangedEvent -= Project_propertyChangedEvent;
  }

  // If this is the event that catches 
  // when the undo/redo functions fire, then anything that those functions update must be updated here as well. 
  private void UtilityFunctions_events(string action)
  {
    // Both branches do the same work; any other action string is ignored.
    if(action == "copyheader") 
    {
      vListData.table.project.read();
      bindControls();
    }
    if(action == "undo" || action == "redo") 
    {
      vListData.table.project.read();
      bindControls(); 
    }
  }
  private void BtnIncludeCapsPlugs_Click(object sender, EventArgs e)
  {
    // The Y/N flag is written both to the config default and to the current project, and the
    // minimum-length field is shown only while the option is selected.
    configNameSpace.config_vList.stockList_IncludeCapsPlugs = (btnIncludeCapsPlugs.Selected) ? "Y" : "N";
    vListData.table.project.IncludeCapsPlugs                = (btnIncludeCapsPlugs.Selected) ? "Y" : "N";
    lblCapsMinLen.Visibility = valCapsMinLen.Visibility     = (btnIncludeCapsPlugs.Selected) ? Visibility.Visible : Visibility.Collapsed;
  }
  private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
  {
    //Is the file loading?
    if (fileManager.bFileLoading || fileManager.bInitial)
    {
      return;//Don't worry about it
    }
    //Is this the item we're watching?
    if (tableName  == vListData.table.project.TableName)
    {
      // Unlike Project_propertyChangedEvent, this does not re-read the table first and only
      // rebinds.
      bindControls();
    }
  }
  private void Project_propertyChangedEvent(string tableName, string columnName, object newValue)
  {
    vListData.table.project.read();
    bindControls();
  }
  private void FileManager_projectChangedEvent(string action, bool bInitial)
  {
    // On close nothing is refreshed, because localize and bindControls would read the project that
    // is being closed.
    if (action == "close")
    {
      return;
    }
    localize();
    bindControls();
    eventsOn();
  }
  private void Page_Loaded(object sender, RoutedEventArgs e)
  {
    localize();
    bindControls();
    eventsOn();
  }
  private void Page_Unloaded(object sender, RoutedEventArgs e)
  {
    eventsOff();
  }
  private void localize(string Name = "")
  {
    if (fileManager.isNotOpened) { return; }//Don't update if we are closing because this will reopen the project by refreshing the controls

    // Group headers and captions go through ZenbeRel.res.Str, while the label texts are project
    // values copied as they are, not translated.
    grpCustomer.Header            = ZenbeRel.res.Str("Customer information");
    lblCustomerName.Text          = vListData.table.project.strCustomerName;
    lblCustomerId.Text            = vListData.table.project.strCustomerId;
    lblContractNumber.Text        = vListData.table.project.strContractNumber;
    lblCustomerPhone.Text         = vListData.table.project.strCustomerPhone;
                                                              
    grpProject.Header             = ZenbeRel.res.Str("Project information");                                                                     
    lblProjectNumber.Text         = vListData.table.project.strProjectNumber;                                                                            
    lblProjectName.Text           = vListData.table.project.strProjectName;
    lblProjectDate.Text           = vListData.table.project.strProjectDate;
    lblColorCode.Text             = vListData.table.project.strColorCode;
    lblListedBy.Text              = vListData.table.project.strListedBy;
    lblQuotedBy.Text              = vListData.table.project.strQuotedBy;
    lblPONumber.Text              = vListData.table.project.strPONumber;
                                                              
    grpShipping.Header            = ZenbeRel.res.Str("Shipping details");                                                                        
    lblShipToJobName.Text         = vListData.table.project.strShipToJobName;                                                                            
    lblShipToCustomerName.Text    = vListData.table.project.strShipToCustomerName;
    lblShipToAddress.Text         = vListData.table.project.strShipToAddress;
    lblShipToCityStateZip.Text    = vListData.table.project.strShipToCityStateZip;
    lblSpecificLocation.Text      = vListData.table.project.strSpecificLocation;
    lblPackaging.Text             = vListData.table.project.strPackaging;  
                                                               
    grpNotes.Header               = ZenbeRel.res.Str("Additional notes");                                                                       
    lblNotes.Text                 = vListData.table.project.strPageNotes;                                                                                
    lblOfficeNotes.Text           = vListData.table.project.strOfficeNotes;

    grpOptions.Header             = ZenbeRel.res.Str("Options");
    lblIncludeCapsPlugs.Text      = ZenbeRel.res.Str("Include caps & plugs for pipes");
    lblIncludeCapsPlugs.ToolTip   = ZenbeRel.res.Str("Include caps and plugs for pipes.");
    // Only the exact value "Y" selects the option; any other value, including an empty one, clears
    // it.
    btnIncludeCapsPlugs.Selected  = (vListData.table.project.IncludeCapsPlugs == "Y") ? true : false;
    lblCapsMinLen.Text            = ZenbeRel.res.Str("Caps Min Len");
    valCapsMinLen.ToolTip         = lblCapsMinLen.ToolTip = ZenbeRel.res.Str("The minimum length in inches for caps.");
    lblCapsMinLen.Visibility      = valCapsMinLen.Visibility   = (btnIncludeCapsPlugs.Selected) ? Visibility.Visible : Visibility.Collapsed;
  }

  private void bindControls()
  {
    // With no project or no row there is nothing to bind, and the event subscriptions are left
    // unchanged.
    if (vListData.table.project == null || vListData.table.project.row == null) { return; }
      
    // Detaches the handlers, several of which call bindControls, so they are not triggered while
    // the DataContext is swapped.
    eventsOff();
    // Clearing to null first makes WPF see a change and refresh every binding, even when the same
    // project object is assigned again.
    this.DataContext = null;
    this.DataContext = vListData.table.project;
    eventsOn();
  }

}//CLASS ENDS

}//NAMESPACE ENDS
