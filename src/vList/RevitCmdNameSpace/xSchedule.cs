/*
 * create takes four schedule choices and does nothing with them.
 */
namespace RevitCmdNameSpace {
  static class xSchedule {
    public static void create(bool checkedProject, bool checkedHydraulics, bool checkedBOM, bool checkedSpool) {
      
    }
  }
}
