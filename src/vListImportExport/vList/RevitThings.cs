/*
 * Supplies desktop-mode host info: isDesktop is true, the uiapp and uidoc holders are plain
 * objects, and the GUID and project path methods return fixed strings.
 */
namespace vList
{
    #region RevitThings-for desktop app
    public class RevitThings
    {
        #region RevitThings
        public static object uiapp { get; set; }
        public static object uidoc { get; set; }
        public bool isDesktop => true;
        public bool addInManager { get; set; }
        public MainWindow designManagerWindow { get; set; }

        public string getRevitGuid()
        {
            return "desktop";
        }
        public string getProjectPath()
        {
            return "vlistImportExport";
        }
        #endregion
    }
    #endregion
}
