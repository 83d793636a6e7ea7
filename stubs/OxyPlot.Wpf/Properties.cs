// Stand-in for OxyPlot.Wpf: the XAML namespace that the windows name for the plot control.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
