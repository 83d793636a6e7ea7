/*
 * Hosts the location and part number manager window with three tabs, each a Frame that loads its
 * own page from a relative XAML path. A change of tab raises the static activeChoiceChangedEvent
 * with the new tab item's Name, but only when that name differs from the last tab seen. A global
 * localization event re-applies the window's strings and asks each loaded page to do the same. On
 * close the window detaches from that event, calls CleanUp on table.partNumbers and clears
 * appInfo.locationManagerWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using vListLocationManager.tabs;
using vListData;
using ZenbeRel;
using vListReports;

namespace vListLocationManager
{
  public partial class LocationManager : Window
  {
    /// <summary>
    /// This is a static event, so every subscriber stays referenced by the type until it detaches.
    /// </summary>
    public static event activeChoiceChangedEventDelegate activeChoiceChangedEvent;
    public delegate void activeChoiceChangedEventDelegate(string tabName);


    /// <summary>
    /// Starts empty, so the first selection of any named tab raises the event.
    /// </summary>
    string currentTab = "";

    public LocationManager()
    {
      InitializeComponent();

      this.Icon = res.imageSourceIcon("viking1");

      localize();

      // These are relative URIs, so each path must match a page file name exactly, including the
      // double space in the locations path.
      frameLocations.Source = new Uri(@"tabs/Page  Locations.xaml", UriKind.Relative);
      framePipes.Source = new Uri(@"tabs/Page Pipe.xaml", UriKind.Relative);
      frameParts.Source = new Uri(@"tabs/Page Parts.xaml", UriKind.Relative);
      this.Closed += MapManager_Closed;
      // This is a static event, so it is removed again in MapManager_Closed; otherwise the closed
      // window would stay referenced.
      ZenbeRel.res.localizationEvent += LocalizeEvent;

      mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;  
      
    }




    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The handler detaches itself while it runs, so a selection change raised by a listener
      // cannot re-enter it; it is attached again at the end.
      mainTabControl.SelectionChanged -= MainTabControl_SelectionChanged;

      TabItem tabItem = mainTabControl.SelectedItem as TabItem;
      if (tabItem != null)
      {
        // For example, reselecting tabParts while currentTab is already "tabParts" raises nothing.
        if(tabItem.Name != currentTab)
         activeChoiceChangedEvent?.Invoke(tabItem.Name);
      }


      currentTab = tabItem.Name;
      mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
    }

    private void MapManager_Closed(object sender, EventArgs e)
    {
      ZenbeRel.res.localizationEvent -= LocalizeEvent;
      vListData.table.partNumbers.CleanUp();
      appInfo.locationManagerWindow = null;
    }

    private void LocalizeEvent(string name)
    {
      localize();
    }

    #region Localization
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Runs from the constructor and on every localizationEvent. A frame's Content is null or
    /// another type until its page has loaded, so the as-cast with ?. skips it, and each page
    /// localizes itself when it loads.
    /// </summary>
    public void localize()
    {

      Title = ZenbeRel.res.Str("Location and Part Number Manager");

      tabLocations.Header = ZenbeRel.res.Str("Locations");
      tabPipes.Header = ZenbeRel.res.Str("Pipe"); 
      tabParts.Header = ZenbeRel.res.Str("Parts");

      (frameLocations.Content as tabs.Page_Locations)?.localize();
      (framePipes.Content as tabs.Page_Pipe)?.localize();
      (frameParts.Content as tabs.Page_Parts)?.localize();

    }
    #endregion

  }



}
