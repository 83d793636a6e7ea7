/*
 * Wizard page offering two ways to get the design supply: select an existing element, or insert a
 * new one. On load it titles and resizes the shared wizard window and fills its labels and buttons
 * with text from res.Str. Each button closes the wizard window before running the matching
 * HACommands call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using RevitCmdNameSpace;

namespace vCalc {
   public partial class Page03_GetSource: System.Windows.Controls.Page {
      vWizard mainForm = (vWizard) vWizard.mainWindow;

      public Page03_GetSource() {
         InitializeComponent();
         btnSelect.     Click += new EventHandler(BtnSelect_Click);
         btnInsert.     Click += new EventHandler(BtnInsert_Click);
      }

      private void Window_Loaded(object sender, RoutedEventArgs e) {
         localize();
         mainForm.Width = 300; mainForm.Height = 300;
      }
      private void localize() {
         mainForm.wTitle.Text = "Select Design Supply";
         lbl1      .Text      = res.Str("To select an element in Revit as the supply, click 'Select Supply'.");
         lbl2      .Text      = res.Str("To insert a supply element into Revit, click 'Insert Supply'.");

         btnInsert.Text       = res.Str("Insert Supply");
         btnSelect.Text       = res.Str("Select Supply");
      }

      private void BtnInsert_Click(object sender, EventArgs e) {
         // Close runs first, so vWizard's Closed handler has already cleared appInfo.wizardWindow
         // and restored the normal cursor before the command starts.
         DalsaVia.appInfo.wizardWindow.Close();
         HACommands. insertSupply();
      }

      private void BtnSelect_Click(object sender, EventArgs e) {
         DalsaVia.appInfo.wizardWindow.Close();
         HACommands. selectSupply();
      }


   }
}
