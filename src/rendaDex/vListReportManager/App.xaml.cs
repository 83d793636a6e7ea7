using System.Windows;

namespace vListReportManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App() : base()
        {
            // The culture is set in the constructor so that it is in force before the startup
            // window loads its resources.
            ZenbeRel.res.setCulture(configNameSpace.configCAA.language, false);
         }
    }
}
