/*
 * Closes the current project and opens the third command-line argument when exactly three are
 * given, otherwise a default work file. It then clears the current test.
 */
using System;

namespace CAA2.Testing {
	public static class Test20_Open {
		public static void run(string title) {

			CleanAgentAssistant.helpers.fileManager.close(false);
			var args = Environment.GetCommandLineArgs();
			CleanAgentAssistant.MainWindow.prjOpenFileName = args.Length == 3 ? args[2] : @"C:\ProgramData\ExampleVendor\CleanAgentAssistant\work\a.mxdm";
			CleanAgentAssistant.helpers.fileManager.openProject(true);
			Tests.stopTesting();

		}
	}
}
