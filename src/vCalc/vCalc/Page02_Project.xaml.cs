/*
 * Wizard page for project details: it binds its controls to vCalcData.table.projectInformation,
 * sets the shared wizard window's title and 300 by 450 size on load, and Next moves the wizard to
 * the get-source page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;

namespace vCalc {
   public partial class Page02_Project: System.Windows.Controls.Page  {
      private vWizard mainForm = (vWizard) vWizard.mainWindow;

      public Page02_Project() {
         InitializeComponent();
         this.DataContext = vCalcData.table.projectInformation;
         btnNext.Click += new EventHandler(btnNext_Click);
      }
      private void Window_Loaded(object sender, RoutedEventArgs e) {
         localize();
         mainForm.Width = 300; mainForm.Height = 450;
      }

      private void localize() {
         mainForm.wTitle.Text = "Project information";
      }

      private void btnNext_Click(object sender, EventArgs e) {
         // goToPage builds a fresh Page03_GetSource each time and passes it no extra argument.
         DalsaVia.appInfo.wizardWindow.goToPage( vWizard.PageId.p03_GetSource );
      }


   }
}
