// Stand-in for HelixToolkit.Wpf: the XAML namespace that the windows name for the viewport.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
