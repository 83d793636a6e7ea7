/*
 * View save and restore do nothing, and highlightElement returns null for any id or override.
 */
namespace RevitUtilsNameSpace
{
    public static class xRevitViewUtils
    {
        public static void saveCurrentView()
        {

        }
        public static void restoreCurrentView()
        {

        }
        public static object highlightElement(long id, object ogs = null)
        {
            return null;
        }
    }
}
