/*
 * Empty run and pre hooks; post ends testing by clearing the current test.
 */
namespace CAA2.Testing {
	public static class NoTest {
		public static void run(string title) {


		}
		public static void post(string key) {
			Tests.stopTesting();
		}

		public static void pre(string key) {
		}
	}
}
