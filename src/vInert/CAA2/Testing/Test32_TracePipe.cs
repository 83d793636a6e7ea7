/*
 * Calls tracePipe with no arguments; nothing else is set up first.
 */
using RevitCmdNameSpace;

namespace CAA2.Testing
{
	public static class Test32_TracePipe {
		public static void run(string title) {
			RevitCmdNameSpace.xRevitDM.tracePipe();
		}
	}
}
