/*
 * Starts the desktop program: it sets the language, builds one throwaway image, puts a desktop
 * RevitInfo into shared app info, starts logging and runs a startup check that ends the process
 * with exit code 1 if it fails. The first command-line argument chooses the window and the owner
 * code (U, V or C) stored in config_vList. The map and location managers open component data
 * before they are built. Any other argument is taken as a project file, which opens after the
 * Viking components merge and before the window shows.
 */
using System;
using System.Windows;
using configNameSpace;
using vList;
using vListMapManager;
using BelsaVia;
using VikingControlLibrary;
using Atalasoft.Imaging;
using RevitCmdNameSpace;
using vMerge;
using FenmeRia;

namespace vListProgramConfiguration {
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application {
    private void Application_Startup(object sender, StartupEventArgs e) {
      ZenbeRel.res.setCulture(config_vList.language, false);
      try {
        // An image is built and disposed at once; the empty catch swallows any exception, so
        // startup goes on.
        AtalaImage temp = new AtalaImage();
        temp.Dispose();
      }
      catch { ;}
      // Set before the log and the startup check, so later code finds the desktop RevitInfo in
      // place.
      DalsaVia.appInfo.rt = new RevitInfo();
      BelsaVia.log.init(config_vList.title);
      if (!BelsaVia.startup.check()) {
        Current.Shutdown(1);
        return;
      }
      if (Environment.GetCommandLineArgs().Length > 1) {
        // Element 0 is the program path, so a single argument MM is logged as "GetCommandLineArgs2
        // MM".
        BelsaVia.log.info(BelsaVia.log.eApp.vList, $@"GetCommandLineArgs{Environment.GetCommandLineArgs().Length.ToString()} {Environment.GetCommandLineArgs()[1]}"); 
      }
      Window window;
      String filePath = "";
      // Only the first argument is read, and the match is exact and case-sensitive.
      if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "CM") {
        config_vList.CurrentOwner = "U";
        window = new vList.ComponentManager.ComponentMgr(null, vListData.DataSetCreator.eDataSetType.Generic, false);
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "CMV") {
        config_vList.CurrentOwner = "V";
        window = new vList.ComponentManager.ComponentMgr(null, vListData.DataSetCreator.eDataSetType.Generic, false);
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "CSR") {
        // Nothing catches this, so the exception leaves the Startup handler and no window opens.
        throw new Exception("command line CSR mode is not supported");
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "MM") {
        config_vList.CurrentOwner = "U";
        // Component data is opened before MapManager is built.
        vListData.table.openComponent();
        window = new vListMapManager.MapManager();
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "MV") {
        config_vList.CurrentOwner = "V";
        vListData.table.openComponent();
        window = new vListMapManager.MapManager();
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "CMC") {
        config_vList.CurrentOwner = "C";
        window = new vList.ComponentManager.ComponentMgr(null, vListData.DataSetCreator.eDataSetType.Generic, false);
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "LM") {
        config_vList.CurrentOwner = "U";
        vListData.table.openComponent();
        window = new vListLocationManager.LocationManager();
      }
      else if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1] == "LMV") {
        config_vList.CurrentOwner = "V";
        vListData.table.openComponent();
        window = new vListLocationManager.LocationManager();
      } else {
        // Reached with no argument or with one that is not a code, such as lowercase "mm". That
        // argument becomes the project path.
        window = new MainWindow();
        if (Environment.GetCommandLineArgs().Length > 1) {
          filePath = Environment.GetCommandLineArgs()[1];
        }
      }
      // A component count of zero from the support data triggers the merge. It runs after the
      // window is built but before any project opens.
      if (vCalcData.supportDataJALTATOR.getSupportData_Components(true) == 0) { 
        MergeMain.mergeVikingComponents();
      }
      // filePath is set only in the main-window branch, so the manager windows never open a
      // project.
      if (filePath != "") {
        vList.helpers.fileManager.openProject(true, filePath );
      }
      window.Show();
    }
  }
}
