using System.Windows;

namespace xWebView
{
    public partial class App : Application
    {
    }
}
