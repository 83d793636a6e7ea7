// Stand-in for HelixToolkit.Wpf.SharpDX: the XAML namespace that the windows name for the viewport
// and its scene elements.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf/SharpDX", "HelixToolkit.Wpf.SharpDX")]
