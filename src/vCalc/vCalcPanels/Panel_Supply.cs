using OxyPlot;
using OxyPlot.Series;
using System.Windows;
using System.Windows.Controls;
using vListData;

namespace vCalcPanels
{
  /// <summary>
  /// Interaction logic for Panel Supply.xaml
  /// </summary>
  public partial class Panel_Supply : Page
  {
    /// <summary>
    /// The page only builds its layout; this class fills none of the values or the plot.
    /// </summary>
    public Panel_Supply()
    {
      InitializeComponent();
    }
  }
}
