/*
 * Sets the resource culture from the configured language when the application object is
 * constructed, before its windows are created.
 */
using System;
using System.Windows;

namespace vCalcReports
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            ZenbeRel.res.setCulture(configNameSpace.configHA.language);
            String[] args = Environment.GetCommandLineArgs();

            if (args.Length > 1)
            {
                String prjToOpen = args[1];
            }
        }
    }
}
