/*
 * Lists the legend items held in SymbolManager.LegendItem.Sprinklers in a grid, lets the user give
 * each row an annotation through an xPickSymbol window, and starts RevitUT commands that apply the
 * items, build a schedule legend, or insert or remove annotations. The constructor loads the
 * symbol map and reads the items, and closes the window before building its controls if reading
 * fails. Each command button first calls rebuildElementIds, which clears the element ids and fills
 * them again from the document. While a command runs, progress moves the bar, and a value of -1
 * brings the button panel back. The window closes when the view moves to another document or the
 * document closes, and on closing it saves the items and detaches its handlers.
 */
using Autodesk.Revit.DB;
using ControlLib;
using Newtonsoft.Json;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary.Forms
{
 public partial class xSymbolManager : Window
 {
  public static ImageSource ShowMeIcon { get; private set; }
  public xPickSymbol xPickWindow = null;
  /// <summary>
  /// Key of the row the user last clicked; changeAnnotation writes the picked annotation into this
  /// item, so it must be set before the picker reports a choice.
  /// </summary>
  string _pendingEditKey = null;
  /// <summary>
  /// Together with _lastShowMeIndex, this lets repeated ShowMe clicks on one item step through its
  /// elements.
  /// </summary>
  string _lastShowMeKey = null;
  int _lastShowMeIndex = 0;
  /// <summary>
  /// Stored so the Closing handler detaches from the same application and document objects that
  /// eventsOn subscribed to.
  /// </summary>
  Autodesk.Revit.UI.UIApplication _eventApp = null;
  Document _eventDoc = null;

  public string picked { get; private set; }
  public xSymbolManager(RevitInfo rt)
  {
   RevitUT.init(this, rt);
   new BelsaVia.Network.Tracking("xSymbolManager",
    RevitUT.revitInfo.isDesktop ? "D" : "R", "Start", ""
    , RevitUT.revitInfo.getProjectPath());

   this.Icon = res.imageSourceIcon("viking1");
   ShowMeIcon = res.imageSource("showMe");

   SymbolManager.LegendItem.loadSymbolMap();
   // refresh(false) reads the items and rebuilds their element ids without touching dg, which does
   // not exist until InitializeComponent runs; a non-zero result closes the window.
   if (refresh(false) != 0)
   {
    Close();
   }
   else
   {
    InitializeComponent();

    dg.ItemsSource = SymbolManager.LegendItem.Sprinklers.Values.ToList();

    eventsOn();
    localize();
    picked = null;
    panelButtons.Visibility = System.Windows.Visibility.Visible;
    progressCalc.Visibility = Visibility.Hidden;
    FrameUtils.setVideoFrame(frameHelpVideo,
     utilsNameSpace.config.title, 400);
   }
  }

  void eventsOn()
  {
   res.localizationEvent += localize;
   dg.MouseUp += Dg_MouseUp;
   btnApply.Click += BtnApply_Click1;
   btnRefresh.Click += BtnRefresh_Click;
   btnInsert.Click += BtnInsert_Click;
   btnRemove.Click += BtnRemove_Click;
   btnRemoveAll.Click += BtnRemoveAll_Click;
   btnLegend.Click += BtnLegend_Click;
   _eventApp = RevitUT.revitInfo.uiapp;
   _eventDoc = RevitUT.revitInfo.doc;
   _eventApp.ViewActivating += Uiapp_ViewActivating;
   _eventDoc.DocumentClosing += Doc_DocumentClosing;
   this.Closing += XSymbolLegend_Closing;

  }

  public void localize(string name = "")
  {
  }

  //close if the active view moves to another document
  private void Uiapp_ViewActivating(object sender, Autodesk.Revit.UI.Events.ViewActivatingEventArgs e)
  {
   // Compares the documents, so switching views inside the same document keeps the window open.
   Document curdoc = e.CurrentActiveView.Document;
   Document newdoc = e.NewActiveView.Document;
   if (curdoc.Equals(newdoc)) return;

   Close();
  }

  private void BtnLegend_Click(object sender, EventArgs e)
  {
   panelButtons.Visibility = System.Windows.Visibility.Hidden;
   progressCalc.Visibility = Visibility.Visible;
   progressCalc.Value = 0;

   rebuildElementIds();
   RevitUT.symbolManagerCreateScheduleLegend();
   btnLegend.Selected = false;
  }

  private void BtnRefresh_Click(object sender, EventArgs e)
  {
   refresh();
   btnRefresh.Selected = false;
  }

  /// <summary>
  /// Returns 1 and leaves the grid as it is if LegendItem.read fails, otherwise 0; with bApply
  /// false the grid is not rebound.
  /// </summary>
  private int refresh(bool bApply = true)
  {
   if (SymbolManager.LegendItem.read() != 0) return 1;

   rebuildElementIds();

   if (bApply)
   {
    dg.ItemsSource = SymbolManager.LegendItem.Sprinklers.Values.ToList();
   }
   return 0;
  }

  private void rebuildElementIds()
  {
   // The getSprinklers instance is not used afterwards; its constructor is what fills the items
   // again after reset.
   SymbolManager.LegendItem.reset();
   SymbolManager.getSprinklers sp = new SymbolManager.getSprinklers
    (RevitUT.revitInfo.doc);
  }

  private void BtnRemove_Click(object sender, EventArgs e)
  {
   rebuildElementIds();
   RevitUT.symbolManagerRemoveAngledSprinklerAnnotation(false);
   btnRemove.Selected = false;
  }

  private void BtnRemoveAll_Click(object sender, EventArgs e)
  {
   rebuildElementIds();
   RevitUT.symbolManagerRemoveAngledSprinklerAnnotation(true);
   btnRemoveAll.Selected = false;
  }

  private void BtnInsert_Click(object sender, EventArgs e)
  {
   rebuildElementIds();
   RevitUT.symbolManagerInsertAngledSprinklerAnnotation();
   btnInsert.Selected = false;
  }

  private void XSymbolLegend_Closing(object sender, CancelEventArgs e)
  {
   // Saving here keeps the picked annotations, and removing the handlers stops Revit events from
   // reaching a closed window.
   SymbolManager.LegendItem.save();
   res.localizationEvent -= localize;
   if (_eventApp != null) _eventApp.ViewActivating -= Uiapp_ViewActivating;
   if (_eventDoc != null) _eventDoc.DocumentClosing -= Doc_DocumentClosing;
  }

  private void Doc_DocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
  {
   this.Close();
  }

  private void Dg_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
   _pendingEditKey = (dg.SelectedItem as SymbolManager.LegendItem)?.key;
   log.warn(log.eApp.x, $"Dg_SelectionChanged: _pendingEditKey={_pendingEditKey ?? "NULL"}");
  }

  // Fires on mouse-up over a cell
  private void Dg_MouseUp(object sender, MouseButtonEventArgs e)
  {
   // Walks up the visual tree from the clicked element to its DataGridRow, so a click outside any
   // row leaves the key null.
   var dep = e.OriginalSource as DependencyObject;
   while (dep != null && !(dep is DataGridRow))
    dep = VisualTreeHelper.GetParent(dep);

   var row = dep as DataGridRow;
   _pendingEditKey = (row?.Item as SymbolManager.LegendItem)?.key;

   if (_pendingEditKey == null) return;  // nothing under cursor

   // Reuses the picker while it is open and creates a new one only if none exists or the last one
   // was closed.
   if (xPickWindow == null || xPickWindow.isClosed)
   {
    xPickWindow = new xPickSymbol(this);
   }
   xPickWindow.Show();
  }

  public void changeAnnotation(string sPickedAnnotation)
  {
   if (_pendingEditKey == null || sPickedAnnotation == null)
   {
    log.warn(log.eApp.x, "SymbolManagerchangeAnnotation: EARLY EXIT — null key or symbol");
    return;
   }

   if (!SymbolManager.LegendItem.Sprinklers.ContainsKey(_pendingEditKey))
   {
    log.warn(log.eApp.x, $"SymbolManager changeAnnotation: EARLY EXIT — key not found. Keys={string.Join("|", SymbolManager.LegendItem.Sprinklers.Keys)}");
    return;
   }

   // The folder and name are joined directly: a name X gives folder + "X.png" and folder +
   // "X.rfa", so the folder string must end with a separator.
   string sImage = utilsNameSpace.config.annotationLibraryFolder + sPickedAnnotation + ".png";
   string sRfa = utilsNameSpace.config.annotationLibraryFolder + sPickedAnnotation + ".rfa";

   SymbolManager.LegendItem.Sprinklers[_pendingEditKey].ImageFilePath = sImage;
   SymbolManager.LegendItem.Sprinklers[_pendingEditKey].RfaFilePath = sRfa;

   // Clearing ItemsSource first makes the grid rebuild its rows, so the changed paths are shown.
   dg.ItemsSource = null;
   dg.ItemsSource = SymbolManager.LegendItem.Sprinklers.Values.ToList();
   SymbolManager.LegendItem.save();
  }

  private void BtnApply_Click1(object sender, EventArgs e)
  {
   panelButtons.Visibility = System.Windows.Visibility.Hidden;
   progressCalc.Visibility = Visibility.Visible;
   progressCalc.Value = 0;

   rebuildElementIds();
   RevitUT.symbolManagerApplyToRevit();
   btnApply.Selected = false;
  }
  public void progress(int step)
  {
   // -1 ends a run: the bar is hidden and the buttons come back; any other value is shown on the
   // bar and in lbl1.
   if (step == -1)
   {
    panelButtons.Visibility = System.Windows.Visibility.Visible;
    progressCalc.Visibility = Visibility.Hidden;
   }
   else
   {
    progressCalc.Value = step;
    lbl1.Text = step.ToString();
   }
  }

  private void BtnShowMe_MouseUp(object sender, MouseButtonEventArgs e)
  {
   e.Handled = true;
   var item = (sender as System.Windows.FrameworkElement)?.DataContext as SymbolManager.LegendItem;
   if (item == null) return;
   if (item.ElementIds == null || item.ElementIds.Count == 0) return;

   // Repeated clicks on one item cycle through its ids: with 3 ids the clicks show index 0, 1, 2,
   // 0. Clicking another item starts again at 0.
   if (item.key == _lastShowMeKey)
    _lastShowMeIndex = (_lastShowMeIndex + 1) % item.ElementIds.Count;
   else
   {
    _lastShowMeKey = item.key;
    _lastShowMeIndex = 0;
   }

   RevitUT.showMe(item.ElementIds[_lastShowMeIndex], 2);
  }
 }
}
