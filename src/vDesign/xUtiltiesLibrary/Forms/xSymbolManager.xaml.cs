/*
 * Lists sprinkler legend items from the shared LegendItem.Sprinklers dictionary and lets the user
 * give each row an annotation symbol through an xPickSymbol window. It also runs RevitUT actions:
 * apply symbols, build a schedule legend, insert or remove angled annotations. Before each action,
 * rebuildElementIds resets LegendItem and rescans the document, so the items match the current
 * model. Item data is saved after every symbol change and again on closing. The window closes
 * itself when its document closes or a view of another document is activated, and it unhooks those
 * Revit events while closing. The progress method drives the bar that the long actions show in
 * place of the buttons.
 */
using SymbolManager;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using static ZenbeRel.res;
using Autodesk.Revit.DB;
using FenmeRia;
using CoordinateSystem = SymbolManager.CoordinateSystem;
using LegendItem = SymbolManager.LegendItem;
using ElementId = Autodesk.Revit.DB.ElementId;
using DataGridRow = System.Windows.Controls.DataGridRow;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using RevitNameSpaceUT;
using RevitCmdNameSpace;
using RevitUtilsNameSpace;
using utilsNameSpace;


namespace xUtiltiesLibrary.Forms
{
    public partial class xSymbolManager
    {
        #region // instance data
        /// <summary>
        /// One picker is reused while it stays open; a new one is made when it is null or has been
        /// closed.
        /// </summary>
        public xPickSymbol xPickWindow;
        /// <summary>
        /// Key of the row being edited; a row click sets it and changeAnnotation reads it.
        /// </summary>
        private string _pendingEditKey = null;
        public static System.Windows.Media.ImageSource ShowMeIcon { get; private set; }
        public string picked { get; private set; }
        /// <summary>
        /// These two fields let repeated show-me clicks on one row step through its elements.
        /// </summary>
        private string _lastShowMeKey = null;
        private int _lastShowMeIndex = 0;
        /// <summary>
        /// The Revit objects that were subscribed to are kept so Closing unsubscribes from those
        /// same objects.
        /// </summary>
        private Autodesk.Revit.UI.UIApplication _eventApp = null;
        private Autodesk.Revit.DB.Document _eventDoc = null;
        #endregion

        #region // initialization
        public xSymbolManager(RevitCmdNameSpace.RevitInfo rt)
        {
            RevitUT.init(this, rt);
            new Tracking("xSymbolManager", RevitUT.revitInfo.isDesktop ? "D" : "R", "Start", "", RevitUT.revitInfo.getProjectPath());
            Icon = res.imageSourceIcon("viking1");

            ShowMeIcon = res.imageSource("showMe");
            LegendItem.loadSymbolMap();
            // bApply is false because the grid does not exist before InitializeComponent. If
            // LegendItem.read fails, the constructor returns without building controls or hooking
            // events.
            if (refresh(bApply:false) != 0)
            {
                this.Close();
                return;
            }

            InitializeComponent();

            // The grid is bound to a list copy, so later dictionary changes show only after
            // rebinding.
            dg.ItemsSource = LegendItem.Sprinklers.Values.ToList();

            eventsOn();
            localize();

            picked = null;
            panelButtons.Visibility = Visibility.Visible;
            progressCalc.Visibility = Visibility.Hidden;
            FrameUtils.setVideoFrame(frameHelpVideo, config.title, 400);
        }
        private void eventsOn()
        {
            res.localizationEvent += new res.localizationEventDelegate(localize);
            dg.MouseUp += Dg_MouseUp; btnApply.Click += BtnApply_Click1;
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
        #endregion

        #region // event routines

        private void Uiapp_ViewActivating(object sender, Autodesk.Revit.UI.Events.ViewActivatingEventArgs e)
        {
            // Views that belong to the same document keep the window open.
            if (!e.CurrentActiveView.Document.Equals(e.NewActiveView.Document))
            {
                Close();
            }
        }
        private void BtnLegend_Click(object sender, System.EventArgs e)
        {
            // The buttons are hidden behind the progress bar until progress(-1) restores them.
            panelButtons.Visibility = Visibility.Hidden;
            progressCalc.Visibility = Visibility.Visible;
            progressCalc.Value = 0;
            rebuildElementIds();
            RevitUT.symbolManagerCreateScheduleLegend();
            btnLegend.Selected = false;
        }

        private void BtnRefresh_Click(object sender, System.EventArgs e)
        {
            refresh(bApply: true);
            btnRefresh.Selected = false;
        }
        /// <summary>
        /// Returns 1 when LegendItem.read fails and 0 otherwise; the grid is rebound only when
        /// bApply is true.
        /// </summary>
        private int refresh(bool bApply = true)
        {
            if (LegendItem.read() != 0)
            {
                return 1;
            }
            rebuildElementIds();
            if (bApply)
            {
                dg.ItemsSource = LegendItem.Sprinklers.Values.ToList();
            }
            return 0;
        }
        private void rebuildElementIds()
        {
            LegendItem.reset();
            // Only the construction runs here; the getSprinklers instance is not used afterwards.
            getSprinklers get = new getSprinklers(RevitUT.revitInfo.doc);

        }
        private void BtnRemove_Click(object sender, System.EventArgs e)
        {
            rebuildElementIds();
            // Passes false, where Remove All passes true.
            RevitUT.symbolManagerRemoveAngledSprinklerAnnotation(false);
            btnRemove.Selected = false;
        }

        private void BtnRemoveAll_Click(object sender, System.EventArgs e)
        {
            rebuildElementIds();
            RevitUT.symbolManagerRemoveAngledSprinklerAnnotation(true);
            btnRemoveAll.Selected = false;
        }

        private void BtnInsert_Click(object sender, System.EventArgs e)
        {
            rebuildElementIds();
            RevitUT.symbolManagerInsertAngledSprinklerAnnotation();
            btnInsert.Selected = false;
        }
        private void XSymbolLegend_Closing(object sender, CancelEventArgs e)
        {
            LegendItem.save();
            // Removing with a new delegate still detaches the handler, because delegates compare
            // by target and method.
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            if (_eventApp != null) _eventApp.ViewActivating -= Uiapp_ViewActivating;
            if (_eventDoc != null) _eventDoc.DocumentClosing -= Doc_DocumentClosing;
        }
        private void Doc_DocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            Close();
        }

        private void Dg_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _pendingEditKey = (dg.SelectedItem as LegendItem)?.key;
            log.warn(log.eApp.revitPlugin, "Dg_SelectionChanged: _pendingEditKey=" + (_pendingEditKey ?? "NULL"));
        }
        private void Dg_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.DependencyObject p = e.OriginalSource as System.Windows.DependencyObject;
            // Walks up the visual tree from the clicked element to its row; a click outside any
            // row yields a null key, and no picker opens.
            while (p != null && !(p is DataGridRow))
                p = VisualTreeHelper.GetParent(p);
            DataGridRow r = p as DataGridRow;
            _pendingEditKey = (r?.Item as LegendItem)?.key;
            if (_pendingEditKey == null) return;
            if (xPickWindow == null || xPickWindow.isClosed)
                xPickWindow = new xPickSymbol(this);
            xPickWindow.Show();
        }

        /// <summary>
        /// Receives the picked symbol name. The paths are the library folder string followed by the
        /// name and an extension, so for "S1" the item gets that folder plus "S1.png" and "S1.rfa";
        /// the folder value must therefore end with a separator.
        /// </summary>
        public void changeAnnotation(string sPickedAnnotation)
        {
            if (_pendingEditKey == null || sPickedAnnotation == null)
            {
                log.warn(log.eApp.revitPlugin, "SymbolManagerchangeAnnotation: EARLY EXIT — null key or symbol");
                return;
            }
            if (!LegendItem.Sprinklers.ContainsKey(_pendingEditKey))
            {
                log.warn(log.eApp.revitPlugin, "SymbolManager changeAnnotation: EARLY EXIT — key not found. Keys=" +
                    string.Join("|", LegendItem.Sprinklers.Keys));
                return;
            }

            string imagePath = utilsNameSpace.config.annotationLibraryFolder + sPickedAnnotation + ".png";
            string rfaPath = utilsNameSpace.config.annotationLibraryFolder + sPickedAnnotation + ".rfa";

            LegendItem.Sprinklers[_pendingEditKey].ImageFilePath = imagePath;
            LegendItem.Sprinklers[_pendingEditKey].RfaFilePath = rfaPath;
            // Clearing ItemsSource first forces the grid to drop its old rows before the new list
            // is bound.
            dg.ItemsSource = null;
            dg.ItemsSource = LegendItem.Sprinklers.Values.ToList();
            LegendItem.save();
        }





        private void BtnApply_Click1(object sender, System.EventArgs e)
        {
            panelButtons.Visibility = Visibility.Hidden;
            progressCalc.Visibility = Visibility.Visible;
            progressCalc.Value = 0;
            rebuildElementIds();
            RevitUT.symbolManagerApplyToRevit();
            btnApply.Selected = false;
        }
        /// <summary>
        /// A step of -1 ends the run by restoring the buttons; any other value moves the bar and
        /// its label.
        /// </summary>
        public void progress(int step)
        {
            if (step == -1)
            {
                panelButtons.Visibility = Visibility.Visible;
                progressCalc.Visibility = Visibility.Hidden;
                return;
            }
            progressCalc.Value = step;
            lbl1.Text = step.ToString();
        }
        private void BtnShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps it from bubbling to Dg_MouseUp, which would
            // otherwise open the picker.
            e.Handled = true;
            LegendItem item = (sender as FrameworkElement)?.DataContext as LegendItem;
            if (item == null) return;
            if (item.ElementIds == null || item.ElementIds.Count == 0) return;

            // Repeated clicks on one row cycle through its elements, so three ids give 0, 1, 2, 0.
            // A different row starts again at 0, and the modulo keeps the index in range if a
            // rebuild shortened the list.
            if (item.key == _lastShowMeKey)
                _lastShowMeIndex = (_lastShowMeIndex + 1) % item.ElementIds.Count;
            else
            {
                _lastShowMeKey = item.key;
                _lastShowMeIndex = 0;
            }
            RevitUT.showMe(item.ElementIds[_lastShowMeIndex], 0);
        }
        #endregion
    }
}
