using System.Windows;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Dialogs
  {
  /// <summary>
  /// Interaction logic for quickText.xaml
  /// </summary>
  public partial class quickText : Window
    {
    /// <summary>
    /// Only the window is initialised here. lblMsg is left empty.
    /// </summary>
    public quickText()
      {
      InitializeComponent();
      }


    }
  }
