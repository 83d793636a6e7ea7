/*
 * Wizard page that collects a name and per-sprinkler defaults for a new design area. It then
 * passes itself to one of three HACommands calls, which build the area by selecting sprinklers,
 * drawing, or picking a filled region. The values live in static properties, so they outlast any
 * one page instance. Every button runs validate first. Drawing and region picking also close the
 * wizard afterwards, while selecting sprinklers leaves it open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

using BelsaVia;
using ZenbeRel;
using ControlLib;
using RevitCmdNameSpace;


namespace vCalc {
   public partial class Page05_Area: System.Windows.Controls.Page       {
       /// <summary>
       /// These are static, so a value entered here is still set when a new Page05_Area is built
       /// later; validate reads only defaultName.
       /// </summary>
       public static  string   defaultName      { get; set; }
      public static  double   defaultDensity   { get; set; }
      public static  double   defaultArea      { get; set; }
      public static  double   defaultMinPressure { get; set; }
      public static  double   defaultMinFlow   { get; set; }
      
      vWizard mainForm = (vWizard) vWizard.mainWindow;

      public Page05_Area() {
         InitializeComponent();
         eventsOn();
         bindControls();
      }

      private void eventsOn() {
         btnPick.Click        += new EventHandler(BtnPick_Click);
         btnDraw.Click        += new EventHandler(BtnDraw_Click);
         btnPickRegion.Click  += new EventHandler(BtnPickRegion_Click);
         this.Loaded          += new RoutedEventHandler(Page05_Area_Loaded);


      }

      /// <summary>
      /// Sizing is done on Loaded, which is wired here in code, while localize runs from
      /// Window_Loaded.
      /// </summary>
      private void Page05_Area_Loaded(object sender, RoutedEventArgs e) {
         mainForm.Width = 300; mainForm.Height = 325;
      }

      private void bindControls() {
         // The page is its own DataContext, so XAML bindings resolve against this page's members.
         this.DataContext = this;
      }

      private void Window_Loaded(object sender, RoutedEventArgs e) {
         localize();
      }

      private void localize() {
         mainForm.wTitle.Text    = res.Str("Create design area");
         lbl1.Text               = res.Str("Enter the name for the design area");
         lbl2.Text               = res.Str("Set default values for each sprinkler in your design area");
         lblName.Text            = res.Str("Design Area Name");
         lblDensity.Text         = res.Str("Density");
         // Unit labels skip res.Str; they come straight from ConvertMetricImperial, wrapped in
         // brackets, e.g. "[" + strPsi + "]".
         lblDensityUnits.Text    = "[" + ConvertMetricImperial.strGpmFt2 + "]";
         lblArea.Text            = res.Str("Area per Head");
         lblAreaUnits.Text       = "[" + ConvertMetricImperial.strFeet2 + "]";
         lblMinPressure.Text     = res.Str("Min. Pressure");
         lblMinPressureUnits.Text= "[" + ConvertMetricImperial.strPsi + "]";
         lblMinFlow.Text         = res.Str("Min. Flow");
         lblMinFlowUnits.Text    = "[" + ConvertMetricImperial.strGpm + "]";

         btnPick.Text            = res.Str("Select Sprinklers");
         btnDraw.Text            = res.Str("Draw Area");
         btnPickRegion.Text      = res.Str("Pick Filled Region");
      }

      /// <summary>
      /// Shows one message box and returns false at the first failed check: a null or empty name,
      /// then a name that designAreas.validate rejects, which is reported as not unique. An empty
      /// name stops at the first check and never reaches the table.
      /// </summary>
      private bool validate() {
         if (defaultName == null || defaultName.Length == 0) {
            MsgBox.Show(res.Str("Please enter a name for your design area"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return false;
         }

         if (!vCalcData.table.designAreas.validate(defaultName)) {
            MsgBox.Show(res.Str("Please enter a unique name for your design area"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return false;
         }

         return true;
      }


      private void BtnPick_Click(object sender, EventArgs e) {
         if (!validate()) return;

         HACommands.pickDesignAreaSprinklers(this);
      }

      private void BtnDraw_Click(object sender, EventArgs e) {
         if (!validate()) return;

         HACommands.drawDesignAreaSprinklers(this);

         // The null check avoids calling Close on a missing window; setting null afterwards
         // repeats what vWizard's Closed handler already does.
         if (DalsaVia.appInfo.wizardWindow != null) {
            DalsaVia.appInfo.wizardWindow.Close();
            DalsaVia.appInfo.wizardWindow = null;
         }
      }

      private void BtnPickRegion_Click(object sender, EventArgs e) {
         if (!validate()) return;

         HACommands.pickDesignAreaRegion(this);

         if (DalsaVia.appInfo.wizardWindow != null) {
            DalsaVia.appInfo.wizardWindow.Close();
            DalsaVia.appInfo.wizardWindow = null;
         }
      }
   }
}
