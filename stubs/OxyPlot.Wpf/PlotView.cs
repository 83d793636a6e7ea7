// Stand-in for OxyPlot.Wpf.PlotView: the WPF control that shows an OxyPlot.Core plot model. No
// renderer stands behind it: it holds the model that the windows set on it and draws nothing.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
