/*
 * Wizard page for adding a labor charge to a weld outlet. It sizes the shared wizard window to 250
 * by 180 and reads size data for the popup. It reports its result only through the static
 * isCanceled flag.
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
  /// Interaction logic for Page70_PickALaborChargeOutlet.xaml
  /// </summary>
  public partial class Page70_PickALaborChargeOutlet : Page {
    /// <summary>
    /// Static, so every instance shares it and callers read it after the window closes. Each new
    /// page sets it back to true.
    /// </summary>
    public static bool isCanceled;
    public Page70_PickALaborChargeOutlet(object sender) {
      DalsaVia.appInfo.wizardWindow.Width = 250;
      DalsaVia.appInfo.wizardWindow.Height = 180;
      InitializeComponent();
      // Stays true if the window closes any way other than Next.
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
      // Removing the handler first keeps a repeated Loaded from attaching the click handler twice.
      this.eventsOff();
      btnNext.Click += new EventHandler(BtnNext_Click);
    }

    private void eventsOff() {
      btnNext.Click -= new EventHandler(BtnNext_Click);
    }

    private void bindControls() {
      DataContext = null;
    }

    private void localize() {
      btnNext.Text = res.Str("OK");
      DalsaVia.appInfo.wizardWindow.wTitle.Text = "Add Labor Charge for weld outlet";
      lblOutletSize.Text = "Outlet Size";
      lblFin.Text = "Finish";
      lblPart.Text = "Diameter";
    }
  }
}
