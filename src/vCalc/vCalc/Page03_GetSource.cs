/*
 * A wizard page offering two ways to get a design supply: select an existing element or insert a
 * new one. Both buttons close the wizard window first and then hand control to the matching
 * HACommands method, so the wizard is gone while that command runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RevitCmdNameSpace;
using BelsaVia;
using ZenbeRel;

namespace vCalc
{
  public partial class Page03_GetSource: Page
  {
    private vWizard mainForm = (vWizard)vWizard.mainWindow;

    public Page03_GetSource()
    {
      InitializeComponent();
      btnSelect.Click += BtnSelect_Click;
      btnInsert.Click += BtnInsert_Click;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      mainForm.Width = 300;
      mainForm.Height = 300;
    }

    private void localize()
    {
      mainForm.wTitle.Text = "Select Design Supply";
      // Each caption is passed through res.Str; the window title is set as a literal.
      lbl1.Text = res.Str("To select an element in Revit as the supply, click 'Select Supply'.");
      lbl2.Text = res.Str("To insert a supply element into Revit, click 'Insert Supply'.");
      btnInsert.Text = res.Str("Insert Supply");
      btnSelect.Text = res.Str("Select Supply");
    }

    private void BtnInsert_Click(object sender, EventArgs e)
    {
      // The wizard closes before the insert command starts. The command is not run from an open
      // wizard page.
      DalsaVia.appInfo.wizardWindow.Close();
      HACommands.insertSupply();
    }

    private void BtnSelect_Click(object sender, EventArgs e)
    {
      DalsaVia.appInfo.wizardWindow.Close();
      HACommands.selectSupply();
    }
  }
}
