/*
 * Desktop host info: untyped static uiapp and uidoc slots, the add-in flags, a fixed "desktop"
 * GUID and a hashed project path.
 */
using vList;

namespace vListProgramConfiguration {
  public class RevitThings {
    public static object uiapp { get; set; }
    public static object uidoc { get; set; }

    public bool addInManager { get; set; }
    public MainWindow designManagerWindow { get; set; }

    public bool isDesktop { get; } = true;

    public string getRevitGuid() { return "desktop"; }
    /// <summary>
    /// The project path is the hash that FenmeRia returns for a null argument.
    /// </summary>
    public string getProjectPath() { return FenmeRia.ProjectPath.getProjectPathHash(null); }
  }
}
