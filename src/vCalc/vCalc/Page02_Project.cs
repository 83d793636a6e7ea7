/*
 * A wizard page whose controls bind to the project information record; clicking Next moves the
 * wizard to the source-selection page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using BelsaVia;
using ZenbeRel;

namespace vCalc
{
  public partial class Page02_Project: Page
  {
    /// <summary>
    /// The wizard window is read from the static vWizard.mainWindow when this page is created, so
    /// every page resizes and retitles the same window.
    /// </summary>
    private vWizard mainForm = (vWizard)vWizard.mainWindow;
    
    public Page02_Project()
    {
      InitializeComponent();

      // XAML bindings on this page read and write the project information record directly.
      DataContext = vCalcData.table.projectInformation;
      btnNext.Click += btnNext_Click;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      // Each page sets its own size on the shared wizard window when it loads.
      mainForm.Width = 300;
      mainForm.Height = 450;
    }

    private void localize()
    {
      mainForm.wTitle.Text = "Project information";
    }

    private void btnNext_Click(object sender, EventArgs e)
    {
      DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p03_GetSource, null);
    }
  }
}
