/*
 * Closes the current project and opens a project file, taken from the third command-line argument
 * or a default path. The first project change then runs the handler. It builds project files for
 * every zone when the project is multi-zone, then ends testing.
 */
using System;

namespace CAA2.Testing {
	public static class Test50MZ_File_NI_PR {
		public static void run(string title, string radioButtonNameOfTest) {
			CleanAgentAssistant.helpers.fileManager.close(false);
			CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			var args = Environment.GetCommandLineArgs();
			CleanAgentAssistant.MainWindow.prjOpenFileName = args.Length == 3 ? args[2] : @"C:\ProgramData\ExampleVendor\CleanAgentAssistant\work\mz ni pr.mxdm";
			CleanAgentAssistant.helpers.fileManager.openProject(true);
		}
		static void FileManager_projectChangedEvent(string action, bool bInitial) {
			// Unsubscribing first makes the handler run only once per run call.
			CleanAgentAssistant.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			if ( xDesignManagerData.table.selneRix.isMultiZone) {
				xDesignManagerData.table.selneRix.buildMxdmForAllZones();
			}
			Tests.stopTesting();

		}

	}
}
