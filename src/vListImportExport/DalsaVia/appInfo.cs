using System.Windows;

using vList;

namespace DalsaVia {
  public static class appInfo {
    public static RevitCmdNameSpace.RevitInfo rt = new();
    // indicate which Application is the current one 
    // always either isDesktop or isRevit but not both
    public static bool isDesktop = true;
    public static bool isRevit = !isDesktop;
    public static Window? componentManagerWindow { get; set; } = null;

    public static MainWindow? CAAMainWindow = null; //  main application window

    /// used to insucre only once instance of the window
    public static Window? mapManagerWindow { get; set; } = null;

    static public Window? programConfigurationWindow = null;
    public static vListWizard.vWizard? wizardWindow = null;
  }
}
