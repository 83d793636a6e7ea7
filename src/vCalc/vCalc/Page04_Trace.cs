/*
 * A wizard page that tells the user to select a pipe in their layout, then jumps straight to the
 * design-area view page when Next is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BelsaVia;
using ZenbeRel;

namespace vCalc
{
  public partial class Page04_Trace: Page
  {
    private vWizard mainForm = (vWizard)vWizard.mainWindow;

    public Page04_Trace()
    {
      InitializeComponent();
      btnNext.Click += BtnNext_Click;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      mainForm.Width = 300;
      mainForm.Height = 300;
    }

    private void localize()
    {
      mainForm.wTitle.Text = "Trace pipe network";
      lbl1.Text = res.Str("Once you have your pipe laid out, click 'next' and select any pipe in your layout.");
    }

    private void BtnNext_Click(object sender, EventArgs e)
    {
      // This skips the Page05_Area page and passes null as the page argument.
      DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p06_ViewDesignArea, null);
    }
  }
}
