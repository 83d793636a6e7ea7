/*
 * Wizard page asking the user to select a pipe in their layout; on load it titles the shared
 * window and sizes it to 300 by 300.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vCalc {
   public partial class Page04_Trace: System.Windows.Controls.Page  {
      vWizard mainForm = (vWizard) vWizard.mainWindow;
      public Page04_Trace() {
         InitializeComponent();
         btnNext.Click += new EventHandler(BtnNext_Click);
      }
      private void Window_Loaded(object sender, RoutedEventArgs e) {
         localize();
         mainForm.Width = 300; mainForm.Height = 300;
      }

      private void localize() {
         mainForm.wTitle.Text = "Trace pipe network";
         lbl1.Text = res.Str("Once you have your pipe laid out, click 'next' and select any pipe in your layout.");
      }
      private void BtnNext_Click(object sender, EventArgs e) {
         // This goes straight to p06_ViewDesignArea, not p05. With no argument given, goToPage
         // passes null to the Page06_ViewDesignArea constructor.
         DalsaVia.appInfo.wizardWindow. goToPage( vWizard.PageId.p06_ViewDesignArea );
      }
   }
}
