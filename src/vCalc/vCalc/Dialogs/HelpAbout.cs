/*
 * An about window that shows the running assembly's version and a Reset button. After a Yes
 * answer, Reset deletes the stored "pos" key through Regkey so the dialogs go back to their
 * default start position and size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Dialogs
{
  /// <summary>
  /// Interaction logic for helpAbout.xaml
  /// </summary>
  public partial class helpAbout : Window
  {
    public helpAbout()
    {            
      InitializeComponent();

      label2.Text = "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

      Icon = res.imageSourceIcon("vCalc_icon");

      btnReset.Text = res.Str( "Reset" );
      btnReset.Click += BtnReset_Click;
    }

    private void BtnReset_Click( object sender, EventArgs e )
    {
      if(MsgBox.Show( res.Str("Do you want to reset the start up screen position and size for the Viking dialogs?") + Environment.NewLine + Environment.NewLine + res.Str( "Click Yes to reset to default size and location."), System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes )
        {
        // Only a Yes answer reaches this delete; No leaves the stored key as it is.
        Regkey.deleteKeyLU( "pos" );
        }
      }
    }
  }
