/*
 * A wizard page that hosts the design-area tab and a message bar. It also shows a refresh button
 * only while the current design area points at a filled region that HACommands.validElement
 * accepts. The page subscribes to static events on vCalcData.DesignAreas and vCalcData.Messages.
 * eventsOn always detaches first, and Unloaded detaches again, so an instance never holds a
 * handler twice. The static isOpen flag is true from Loaded until Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RevitCmdNameSpace;
using BelsaVia;
using ZenbeRel;

namespace vCalc
{
  public partial class Page06_ViewDesignArea: Page
  {
    public static bool isOpen { get; set; }

    /// <summary>
    /// Set only by the constructor that takes an object. It stays 0 with the parameterless
    /// constructor or when the fallback lookup throws.
    /// </summary>
    private readonly long designAreaId;
    private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

    public Page06_ViewDesignArea()
    {
      InitializeComponent();

      eventsOn();

      localize();

      tab4.Source = new Uri("../../tabs/tab04 Area.xaml", UriKind.Relative);
    }

    public Page06_ViewDesignArea(object obj)
    {
      if(obj != null)
      {
        // obj must be a boxed long. Any other type throws InvalidCastException here.
        designAreaId = (long)obj;
      }
      else
      {
        try
        {
          // Any exception while reading the current design-area Id is swallowed, leaving
          // designAreaId at 0.
          designAreaId = vCalcData.table.designAreas.Id;
        }
        catch { }
      }

      InitializeComponent();

      localize();
      eventsOn();
      tab4.Source = new Uri("../../tabs/tab04 Area.xaml", UriKind.Relative);

      // This runs after eventsOn, so this page's handlers are already attached when the
      // "wizardLoaded" notice goes out.
      vCalcData.table.designAreas.send("wizardLoaded");
    }

    private void eventsOff()
    {
      // Removing a handler that was never added does nothing. That lets eventsOff run before the
      // first eventsOn.
      res.localizationEvent -= localize;
      btnNext.Click -= BtnNext_Click;
      Unloaded -= Page06_ViewDesignArea_Unloaded;
      Loaded -= Page06_ViewDesignArea_Loaded;
      btnRefresh.Click -= BtnRefresh_Click;

      // These events are static and keep a reference to this page until it is detached, so
      // Unloaded must call eventsOff.
      vCalcData.DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
      vCalcData.Messages.messagesChanged -= Messages_messagesChanged;
    }

    private void eventsOn()
    {
      // clear events first so they are not duplicated
      // subsequent wizard page loads call eventsOn
      eventsOff();

      res.localizationEvent += localize;
      btnNext.Click += BtnNext_Click;
      Unloaded += Page06_ViewDesignArea_Unloaded;
      Loaded += Page06_ViewDesignArea_Loaded;
      btnRefresh.Click += BtnRefresh_Click;
      vCalcData.DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
      vCalcData.Messages.messagesChanged += Messages_messagesChanged;
    }

    private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
    {
      // Both icons are hidden and their handlers removed before being reattached conditionally, so
      // repeated messages never stack MouseUp handlers. For example, a message with a gid and no
      // URL shows only imgShowMe, which is clickable together with the label.
      imgShowMe.Visibility = Visibility.Collapsed;
      imgShowURL.Visibility = Visibility.Collapsed;
      imgShowMe.MouseUp -= ShowMe_MouseUp;
      lblMessage.MouseUp -= ShowMe_MouseUp;
      imgShowURL.MouseUp -= imgShowURL_MouseUp;

      if(msgGid != "")
      {
        imgShowMe.Visibility = Visibility.Visible;
        imgShowMe.MouseUp += ShowMe_MouseUp;
        lblMessage.MouseUp += ShowMe_MouseUp;
      }

      if(msgUrl != "")
      {
        imgShowURL.Visibility = Visibility.Visible;
        imgShowURL.MouseUp += imgShowURL_MouseUp;
      }

      lblMessage.Text = msg;
      lblMessage.ToolTip = msg;
    }

    private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
    {
      vCalcData.table.messages.ShowMeMessage();
    }

    private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
    {
      vCalcData.table.messages.ShowUrl();
    }

    private void BtnRefresh_Click(object sender, EventArgs e)
    {
      // The button's selected state is cleared before the refresh command runs.
      btnRefresh.Selected = false;
      HACommands.refreshDesignAreaSprinklers(this);
    }

    private void Page06_ViewDesignArea_Unloaded(object sender, RoutedEventArgs e)
    {
      // Clearing Source drops the hosted tab content when the page leaves the wizard.
      tab4.Source = null;
      isOpen = false;

      eventsOff();
    }

    private void Page06_ViewDesignArea_Loaded(object sender, RoutedEventArgs e)
    {
      isOpen = true;
      mainForm.Width = 750;
      mainForm.Height = 400;

      // The validation message is cleared before status is announced, so the bar does not carry
      // over text from an earlier page.
      vCalcData.table.messages.validationMessage = "";
      vCalcData.table.messages?.announceMessageStatus("viewdesignareaload");
    }

    private void DesignAreas_designAreaChanged(string actionName)
    {
      // The refresh button needs three things: a table with rows, a nonzero FilledRegionId, and an
      // element that HACommands.validElement accepts. For example, FilledRegionId 0 hides the
      // button without checking Revit.
      if(vCalcData.table.designAreas.dt == null || vCalcData.table.designAreas.dt.Rows.Count == 0)
      {
        btnRefresh.Visibility = Visibility.Collapsed;
        return;
      }

      if(vCalcData.table.designAreas.FilledRegionId == 0)
      {
        btnRefresh.Visibility = Visibility.Collapsed;
        return;
      }

      if(HACommands.validElement(vCalcData.table.designAreas.FilledRegionId))
      {
        btnRefresh.Visibility = Visibility.Visible;
      }
      else
      {
        btnRefresh.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// The string parameter gives this method the signature it needs to be attached to
    /// res.localizationEvent.
    /// </summary>
    public void localize(string name = "")
    {
      mainForm.wTitle.Text = "View Design Area";
      btnNext.Text = res.Str("Done");
      btnRefresh.Text = res.Str("Refresh from filled region");

      // The icons start hidden. Messages_messagesChanged reveals them when a message carries a gid
      // or URL.
      imgShowMe.Visibility = Visibility.Collapsed;
      imgShowMe.Source = res.imageSource("showMe");

      imgShowURL.Visibility = Visibility.Collapsed;
      imgShowURL.Source = res.imageSource("play_video");
    }

    private void BtnNext_Click(object sender, EventArgs e)
    {
      // The null-conditional call makes Done do nothing when no wizard window is set.
      DalsaVia.appInfo.wizardWindow?.Close();
    }
  }
}
