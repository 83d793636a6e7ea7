/*
 * A help window that shows the insertComponent image, with its title and OK caption taken from
 * res.Str; the OK handler, attached in the constructor, just closes it.
 */
using System;
using System.Windows;
using ZenbeRel;

namespace vCalc.Dialogs
  {
  /// <summary>
  /// Interaction logic for HelpInsertComponent.xaml
  /// </summary>
  public partial class HelpInsertComponent : Window
    {
    public HelpInsertComponent()
      {
      InitializeComponent();
      imgHelp.Source = res.imageSource( "insertComponent" );
      btnOk.Text = res.Str( "OK" );
      Icon = res.imageSourceIcon( "CM_Icon" );
      Title = res.Str( "Insert Component Help" );
      btnOk.Click += BtnOk_Click;
      }
    private void BtnOk_Click( Object sender, EventArgs e )
      {
      Close();
      }
    }
  }
