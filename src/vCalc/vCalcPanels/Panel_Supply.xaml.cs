using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


using vListData;
using vCalcData;
using BelsaVia;
using vCalc;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;


namespace vCalcPanels
{
    public partial class Panel_Supply:Page
    {
    }
}
