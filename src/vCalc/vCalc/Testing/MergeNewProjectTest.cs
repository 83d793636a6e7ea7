/*
 * Both hooks, pre and post, are empty and do nothing.
 */
namespace vCalc.Testing {
    public static class MergeNewProjectTest {
        public static void post() {
        }

        public static void pre() {
        }
    }
}
