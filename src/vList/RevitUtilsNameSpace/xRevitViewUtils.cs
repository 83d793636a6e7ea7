/*
 * Saving and restoring the view do nothing; highlightElement ignores its arguments and returns
 * null.
 */
namespace RevitUtilsNameSpace {
  public static class xRevitViewUtils {
    public static void saveCurrentView() {
    }

    public static void restoreCurrentView() {
    }

    public static object highlightElement(long id, object ogs = null) {
      return null;
    }
  }
}
