/*
 * A small developer dialog whose buttons either trace a chosen JSON file into the open project or
 * close the dialog and open the shared wizard window on a fixed page. The trace button first
 * checks that a project is open. It then asks for a .json file in the work folder, closes the
 * dialog and hands the picked path to tracePipe. The wizard buttons reuse appInfo.wizardWindow and
 * create it only if none exists. Button and localization handlers are attached in eventsOn from
 * Page_Loaded and detached in eventsOff from Page_Unloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using DalsaVia;
using configNameSpace;

namespace vCalc.Dialogs
  {
  /// <summary>
  /// Interaction logic for Developer.xaml
  /// </summary>
  public partial class Developer : Window
    {
    public Developer()
      {
      InitializeComponent();
      Icon = res.imageSourceIcon( "viking1" );
      }

    private void BtnTraceJson_Click( object sender, EventArgs e )
      {
      // Clears the button's selected state first so it does not stay highlighted, whether or not
      // the trace goes ahead.
      btnTraceJson.Selected = false;
      // Without an open project there is nothing to trace into, so the user is told and no file
      // dialog is shown.
      if( !vCalc.helpers.fileManager.projectIsOpen )
        {
        string str = "You must have a project open to trace into.";
        MsgBox.Show( str, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information );
        return;
        }
      // Open file dialog
      Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog()
        {
        FileName = "trace",      // Default file name
        DefaultExt = ".json",    // Default file extension
        InitialDirectory = configHA.vCalcWorkFolder( false ),
        Filter = "Trace Json  (.json)|*.json", // File Extension
        };

      // Result from dialog box
      bool? result = openFileDialog.ShowDialog();
      // Cancelling the dialog gives false, so nothing is closed or traced.
      if( result == false ) { return; }

      //Close to avoid hover
      Close();
      // FileName is the full path of the file the user picked.
      RevitCmdNameSpace.HACommands.tracePipe( openFileDialog.FileName );
      }
    public void eventsOn()
      {
      // Detaching first means a second call to eventsOn leaves each handler attached once, not
      // twice; removing a handler that is not attached does nothing.
      eventsOff();
      res.localizationEvent += localize;
      btnTraceJson.Click += BtnTraceJson_Click;
      btnPRV.Click += BtnPRV_Click;
      btnFixedFlow.Click += BtnFixedFlow_Click;
      btnSchedule.Click += BtnSchedule_Click;
      btnDesignArea.Click += BtnDesignArea_Click;
      btnSource.Click += BtnSource_Click;
      }
    private void eventsOff()
      {
      res.localizationEvent -= localize;
      btnTraceJson.Click -= BtnTraceJson_Click;
      btnPRV.Click -= BtnPRV_Click;
      btnFixedFlow.Click -= BtnFixedFlow_Click;
      btnSchedule.Click -= BtnSchedule_Click;
      btnDesignArea.Click -= BtnDesignArea_Click;
      btnSource.Click -= BtnSource_Click;
      }
    private void BtnPRV_Click( object sender, EventArgs e )
      {
      btnPRV.Selected = false;
      Close();
      // The wizard window lives in appInfo and is shared, so it is created only when none exists
      // and later clicks navigate the same instance.
      if( appInfo.wizardWindow == null ) { appInfo.wizardWindow = new vWizard(); }
      appInfo.wizardWindow.goToPage( vWizard.PageId.p61_Prv );
      appInfo.wizardWindow.Show();
      }
    private void BtnFixedFlow_Click( object sender, EventArgs e )
      {
      btnFixedFlow.Selected = false;
      Close();
      if( appInfo.wizardWindow == null ) { appInfo.wizardWindow = new vWizard(); }
      appInfo.wizardWindow.goToPage( vWizard.PageId.p60_FixedFlow );
      appInfo.wizardWindow.Show();
      }

    private void BtnSchedule_Click( object sender, EventArgs e )
      {
      btnSchedule.Selected = false;
      Close();
      if( appInfo.wizardWindow == null ) { appInfo.wizardWindow = new vWizard(); }

      // The clicked button's own Name is passed to goToPageB as the panel name, so renaming the
      // button in XAML changes which panel is requested.
      string panelName = ( (FrameworkElement)sender ).Name;
      appInfo.wizardWindow.goToPageB( panelName );
      }

    private void BtnDesignArea_Click( object sender, EventArgs e )
      {

      btnDesignArea.Selected = false;
      Close();
      if( appInfo.wizardWindow == null ) { appInfo.wizardWindow = new vWizard(); }
      appInfo.wizardWindow.goToPage( vWizard.PageId.p05_CreateDesignArea );
      appInfo.wizardWindow.Show();
      }

    private void BtnSource_Click( object sender, EventArgs e )
      {

      btnSource.Selected = false;
      Close();
      if( appInfo.wizardWindow == null ) { appInfo.wizardWindow = new vWizard(); }
      appInfo.wizardWindow.goToPage( vWizard.PageId.p10_Source );
      appInfo.wizardWindow.Show();
      }



    // LOCAL FUNCTIONS ---------------------------------
    private void localize( string Name = "" )
      {
      // Captions are fixed English text here, so a localization event rewrites the same strings.
      btnTraceJson.Text = "Trace ";
      btnPRV.Text = "PRV";
      btnFixedFlow.Text = "Fixed Flow";
      btnSchedule.Text = "Schedule";
      btnDesignArea.Text = "Design Area";
      btnSource.Text = "Source";
      }
    /// <summary>
    /// Attaches the click and localization handlers, then sets the captions once for the first
    /// display.
    /// </summary>
    private void Page_Loaded( object sender, RoutedEventArgs e )
      {
      eventsOn();
      localize();
      bindControls();
      }
    private void Page_Unloaded( object sender, RoutedEventArgs e )
      {
      eventsOff();
      }
    private void bindControls()
      {
      }
    }

  }
