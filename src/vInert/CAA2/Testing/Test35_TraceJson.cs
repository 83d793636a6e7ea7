/*
 * Calls tracePipe with a JSON path: the third command-line argument when exactly three exist,
 * otherwise a default work file.
 */
using System;

using RevitCmdNameSpace;

namespace CAA2.Testing
{
	public static class Test35_TraceJson {
		public static void run(string title) {
			var args = Environment.GetCommandLineArgs();
			string sJsonPath = (args.Length == 3 ) ? args[2] : @"C:\ProgramData\ExampleVendor\CleanAgentAssistant\work\a.trace.json";
			RevitCmdNameSpace.xRevitDM.tracePipe(sJsonPath);
		}
	}
}
