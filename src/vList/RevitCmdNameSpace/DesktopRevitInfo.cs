/*
 * Desktop variant of revitInfo: isDesktop is always true, and both the Revit GUID and the project
 * path are "desktop".
 */
using vList;

namespace RevitCmdNameSpace {
  public class revitInfo {
    public bool addInManager { get; set; }
    public MainWindow designManagerWindow { get; set; }
    public bool isDesktop { get; } = true;
    public string getRevitGuid() { return "desktop"; }
    public string getProjectPath() { return "desktop"; }
  }
}
