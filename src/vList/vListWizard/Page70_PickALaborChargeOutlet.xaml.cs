/*
 * Wizard page for adding a plain labor charge with schedule, finish and diameter labels. It sizes
 * the shared wizard window to 250 by 180 and reads size data for the popup. Its result comes back
 * through the static isCanceled flag.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using BelsaVia;
using configNameSpace;

namespace vListWizard {
  /// <summary>
  /// Interaction logic for Page70_PickALaborCharge.xaml
  /// </summary>
  public partial class Page70_PickALaborCharge : Page {
    /// <summary>
    /// Starts true and turns false only in BtnNext_Click, just before the wizard window closes.
    /// </summary>
    public static bool isCanceled;
    public Page70_PickALaborCharge(object sender) {
      DalsaVia.appInfo.wizardWindow.Width = 250;
      DalsaVia.appInfo.wizardWindow.Height = 180;
      InitializeComponent();
      isCanceled = true;
      vListData.table.sizes.readForPopupPickALaborCharge();
    }

    private void BtnNext_Click(object sender, EventArgs e) {
      isCanceled = false;
      DalsaVia.appInfo.wizardWindow.close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      this.localize();
      this.bindControls();
      this.eventsOn();
    }

    private void Window_UnLoaded(object sender, RoutedEventArgs e) {
      this.eventsOff();
    }

    private void eventsOn() {
      this.eventsOff();
      btnNext.Click += new EventHandler(BtnNext_Click);
    }

    private void eventsOff() {
      btnNext.Click -= new EventHandler(BtnNext_Click);
    }

    private void bindControls() {
      // No data is bound. The controls rely on the size data read in the constructor.
      DataContext = null;
    }

    private void localize() {
      btnNext.Text = res.Str("OK");
      // Only the OK text goes through res.Str; the title and labels are fixed English.
      DalsaVia.appInfo.wizardWindow.wTitle.Text = "Add Labor Charge";
      lblSch.Text = "Schedule";
      lblFin.Text = "Finish";
      lblPart.Text = "Diameter";
    }
  }
}
