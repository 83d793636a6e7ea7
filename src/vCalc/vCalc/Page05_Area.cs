/*
 * A wizard page that collects a name and per-sprinkler defaults for a new design area. The page
 * binds to its own static properties. It then offers three ways to create the area: select
 * sprinklers, draw an area, or pick a filled region. Each button first runs validate, which needs
 * a non-empty name that the design-area table accepts. Drawing and picking a region also close the
 * wizard afterwards. Selecting sprinklers leaves it open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RevitCmdNameSpace;
using BelsaVia;
using ZenbeRel;

namespace vCalc
{
  public partial class Page05_Area: Page
  {
    private vWizard mainForm = (vWizard)vWizard.mainWindow;
    /// <summary>
    /// These defaults are static. They outlive any one page instance, so a new Page05_Area shows
    /// the values last entered.
    /// </summary>
    public static string defaultName { get; set; }
    public static double defaultDensity { get; set; }
    public static double defaultArea { get; set; }
    public static double defaultMinPressure { get; set; }
    public static double defaultMinFlow { get; set; }

    public Page05_Area()
    {
      InitializeComponent();

      eventsOn();

      bindControls();
    }

    private void eventsOn()
    {
      btnPick.Click += BtnPick_Click;
      btnDraw.Click += BtnDraw_Click;
      btnPickRegion.Click += BtnPickRegion_Click;
      // Loaded only resizes the window. The captions are set by Window_Loaded.
      Loaded += Page05_Area_Loaded;
    }

    private void Page05_Area_Loaded(object sender, RoutedEventArgs e)
    {
      mainForm.Width = 300;
      mainForm.Height = 325;
    }

    private void bindControls()
    {
      // Because the page is its own DataContext, the XAML binds to the static default properties
      // above.
      DataContext = this;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
    }

    private void localize()
    {
      mainForm.wTitle.Text = res.Str("Create design area");
      lbl1.Text = res.Str("Enter the name for the design area");
      lbl2.Text = res.Str("Set default values for each sprinkler in your design area");
      lblName.Text = res.Str("Design Area Name");
      lblDensity.Text = res.Str("Density");
      // Unit labels come from ConvertMetricImperial and are wrapped in brackets, for example "[" +
      // strGpmFt2 + "]". They are not passed through res.Str.
      lblDensityUnits.Text = "[" + ConvertMetricImperial.strGpmFt2 + "]";
      lblArea.Text = res.Str("Area per Head");
      lblAreaUnits.Text = "[" + ConvertMetricImperial.strFeet2 + "]";
      lblMinPressure.Text = res.Str("Min. Pressure");
      lblMinPressureUnits.Text = "[" + ConvertMetricImperial.strPsi + "]";
      lblMinFlow.Text = res.Str("Min. Flow");
      lblMinFlowUnits.Text = "[" + ConvertMetricImperial.strGpm + "]";
      btnPick.Text = res.Str("Select Sprinklers");
      btnDraw.Text = res.Str("Draw Area");
      btnPickRegion.Text = res.Str("Pick Filled Region");
    }

    /// <summary>
    /// Returns false after showing one message for the first failed check, so the user sees only
    /// one problem at a time.
    /// </summary>
    private bool validate()
    {
      // A null or empty name is rejected. A name of only spaces passes this check and goes on to
      // the table check.
      if(defaultName == null || defaultName.Length == 0)
      {
        MsgBox.Show(res.Str("Please enter a name for your design area"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        return false;
      }

      // Uniqueness is decided by designAreas.validate. A false result is reported as a duplicate
      // name.
      if(!vCalcData.table.designAreas.validate(defaultName))
      {
        MsgBox.Show(res.Str("Please enter a unique name for your design area"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        return false;
      }

      return true;
    }

    private void BtnPick_Click(object sender, EventArgs e)
    {
      if(!validate())
      {
        return;
      }

      // Unlike the other two buttons, this one leaves the wizard window open after the command.
      HACommands.pickDesignAreaSprinklers(this);
    }

    private void BtnDraw_Click(object sender, EventArgs e)
    {
      if(!validate())
      {
        return;
      }

      HACommands.drawDesignAreaSprinklers(this);

      // The null check covers a wizard that is already cleared. Setting the reference to null
      // afterwards lets later checks elsewhere see that no wizard is open.
      if(DalsaVia.appInfo.wizardWindow != null)
      {
        DalsaVia.appInfo.wizardWindow.Close();
        DalsaVia.appInfo.wizardWindow = null;
      }
    }

    private void BtnPickRegion_Click(object sender, EventArgs e)
    {
      if(!validate())
      {
        return;
      }

      HACommands.pickDesignAreaRegion(this);

      if(DalsaVia.appInfo.wizardWindow != null)
      {
        DalsaVia.appInfo.wizardWindow.Close();
        DalsaVia.appInfo.wizardWindow = null;
      }
    }
  }
}
