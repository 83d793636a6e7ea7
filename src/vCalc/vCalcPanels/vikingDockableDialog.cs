/*
 * WPF control hosted as a Revit dockable pane showing the logo, banner, project name and a message
 * line. It registers itself as appInfo.dockedWindow and subscribes to static project, message,
 * design-area and localization events. Message events decide which clickable icons are shown, and
 * project events set the project label. Revit calls SetupDockablePane to dock it in a tab behind
 * the Project Browser, and Loaded opens the default panel page and raises an external event.
 */
#region Namespaces

using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelsaVia;
using ZenbeRel;
using vCalc.helpers;
using vCalcData;
using Visibility = System.Windows.Visibility;

#endregion Namespaces

namespace vCalcPanels
{
  /// <summary>
  /// WPF user control hosted in the Revit dockable panel; the calc's window.
  /// </summary>
  public partial class VikingDockableDialog : UserControl, IDockablePaneProvider
  {
    /// <summary>
    /// Created in the constructor from eventHandler and raised once each time the control loads.
    /// </summary>
    private readonly ExternalEvent externalEvent;
    private readonly APIExternalEventHandler eventHandler = new APIExternalEventHandler();

    #region APIAppCommand class

    /// <summary>
    /// Execute has an empty body, so raising the event does nothing inside Revit; GetName returns
    /// the configured title.
    /// </summary>
    internal class APIExternalEventHandler : IExternalEventHandler
    {
      /// <summary>
      /// This method gets invoked in response to a raise from
      /// outside of the API context.
      /// </summary>
      public void Execute(UIApplication app)
      {
      }

      /// <summary>
      /// A method for the name of this event for identification purposes.
      /// </summary>
      public string GetName()
      {
        return configNameSpace.configHA.title;
      }
    }

    #endregion APIAppCommand class

    public VikingDockableDialog()
    {
      // InitializeComponent must run before localize, which sets the named image and text
      // elements.
      InitializeComponent();
      localize();
      externalEvent = ExternalEvent.Create(eventHandler);
      DalsaVia.appInfo.dockedWindow = this;
      DalsaVia.appInfo.isRevit = true;
      frameStartPageUpdate.Source = new Uri("../frames/startPage/StartPage Update.xaml", UriKind.Relative);
      eventsOn();
    }

    private void eventsOn()
    {
      // Removing handlers that were never added has no effect, so unsubscribing first keeps
      // repeated calls from attaching each handler twice to the static events.
      eventsOff();
      this.Loaded += new RoutedEventHandler(VikingDockableDialogg_Loaded);
      this.Unloaded += VikingDockableDialog_Unloaded;
      vCalc.helpers.fileManager.projectChangedEvent += new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
      vCalcData.Messages.messagesChanged += new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
      DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
      res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
    }

    private void eventsOff()
    {
      this.Loaded -= new RoutedEventHandler(VikingDockableDialogg_Loaded);
      this.Unloaded -= VikingDockableDialog_Unloaded;
      vCalc.helpers.fileManager.projectChangedEvent -= new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
      vCalcData.Messages.messagesChanged -= new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
      DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
      res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
    }

    private void localize(string name = "")
    {
      imgLogo.Source = res.imageSource(@"Logo_VikingBlue");
      banner.ImageSource = res.imageSource(@"ha_banner");
      txtBanner.Text = configNameSpace.configHA.title;
      // Both icons start hidden; Messages_messagesChanged shows them again when a message carries
      // a gid or URL.
      imgShowMe.Visibility = Visibility.Collapsed;
      imgShowURL.Visibility = Visibility.Collapsed;
      imgShowMe.Source = res.imageSource(@"showMe");
      imgShowURL.Source = res.imageSource(@"play_video");

      vCalcData.table.messages?.announceMessageStatus("dockpanelload");
    }

    private void DesignAreas_designAreaChanged(string action)
    {
      // Only acts when no validation message is pending; it then hides the icons, detaches the
      // click handlers and shows the project safety text.
      if (vCalcData.table.messages.validationMessageLevel == Messages.eMsgLevel.none)
      {
        imgShowMe.Visibility = Visibility.Collapsed;
        imgShowURL.Visibility = Visibility.Collapsed;
        imgShowMe.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
        lblMessage.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
        imgShowURL.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);

        lblMessage.Text = table.projectInformation.strSafety;
      }
    }

    private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
    {
      // Every click handler is detached before being re-added, so repeated messages never stack
      // handlers; an empty gid and URL leave the message text not clickable.
      imgShowMe.Visibility = Visibility.Collapsed;
      imgShowURL.Visibility = Visibility.Collapsed;
      stkShowMeMessage.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
      imgShowMe.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
      lblMessage.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
      imgShowURL.MouseUp -= new MouseButtonEventHandler(imgShowURL_MouseUp);

      if (msgGid != "")
      {
        imgShowMe.Visibility = Visibility.Visible;
        imgShowMe.MouseUp += new MouseButtonEventHandler(ShowMe_MouseUp);
        lblMessage.MouseUp += new MouseButtonEventHandler(ShowMe_MouseUp);
      }
      if (msgUrl != "")
      {
        imgShowURL.Visibility = Visibility.Visible;
        imgShowURL.MouseUp += new MouseButtonEventHandler(imgShowURL_MouseUp);
      }

      lblMessage.ToolTip = lblMessage.Text = msg;
    }

    private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
    {
      table.messages.ShowMeMessage();
    }

    private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
    {
      table.messages.ShowUrl();
    }

    private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
    {
      try
      {
        // Clears the message line and icons on every project change, including close.
        Messages_messagesChanged("", "", "", "");
        if (action == "close")
        {
          lblProject.Text = "";
          lblProject.ToolTip = "";
          return;
        }
        // The label shows only the file name, for example "house.db" from a full path, while the
        // tooltip keeps the whole path; a bad or empty path throws and is logged below.
        FileInfo info = new FileInfo(table.projectInformation.ProjectFilePath);
        lblProject.Text = info.Name;
        lblProject.ToolTip = table.projectInformation.ProjectFilePath;
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.revit, "project changed event error:" + ex.Message);
      }
    }

    private void VikingDockableDialog_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    private void VikingDockableDialogg_Loaded(object sender, RoutedEventArgs e)
    {
      // The default page is opened each time WPF raises Loaded for the control, which can happen
      // more than once.
      panel.goToPage(panel.panelId.Panel_Default, null);

      externalEvent.Raise();
    }

    /// <summary>
    /// Implementation of the IDockablePaneProvider interface
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
      // This control instance itself is the pane's content.
      data.FrameworkElement = this;
      DockablePaneState state = new DockablePaneState();
      // choose a dock position
      state.DockPosition = DockPosition.Tabbed;
      // Show this dockable panel along with Project Browser
      state.TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser;

      data.InitialState = state;
    }

    private void btnPushME_Click(object sender, RoutedEventArgs e)
    {
    }
  }
}
