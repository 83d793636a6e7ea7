/*
 * Registers the available tests and starts one by key. run takes the key from its argument or,
 * when none is given, from the first command-line argument after the program path. "?" shows help.
 * An unknown key returns 1 so the caller can show the main window. A known key becomes currentTest
 * before its run delegate is called with that key. Wizard pages report themselves through
 * fireEvent, which raises wizardShownEvent for whichever test handlers are subscribed, and testing
 * ends when stopTesting clears currentTest.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

using BelsaVia;

using xWizard;

namespace CAA2.Testing {
	public static class Tests {
		/// <summary>
		/// False both after stopTesting, when currentTest is null, and for the initial Test00
		/// entry, whose id is NoTest.
		/// </summary>
		public static bool isTesting { get { return currentTest != null && currentTest.TestId != eTestId.NoTest; } }

		public delegate void wizardShownEventDelegate(object wizardPage, string msg, xWizard.xWizardFrame.eWizardPage pg);
		public static event wizardShownEventDelegate wizardShownEvent;
		/// <summary>
		/// The null-conditional call makes this a no-op when no test handler is subscribed.
		/// </summary>
		public static void fireEvent(object wizardPage, string msg, xWizardFrame.eWizardPage pg) {
			wizardShownEvent?.Invoke(wizardPage, msg, pg);
		}
		/// <summary>
		/// Set only when run reads the key from the command line; tests check it to choose between
		/// closing the application and just stopping.
		/// </summary>
		public static bool isCommandLine {get; internal set; } = false;
		public enum eTestId {
			NoTest = -1,
			Agent_LowPressure = 1,
			Agent_HighPressure = 2,
			Wizard1230Calc = 3,
			Test50 = 4,
			Test10 = 5
		}
		public class TestsAction {
			/// <summary>
			/// The pre and post delegates are optional and default to null; run calls only
			/// runAction, and TestFilePath is never set here.
			/// </summary>
			public TestsAction(eTestId testId, string testName, Action<string> runAction, Action<string> preAction = null, Action<string> postAction = null) {
				TestId = testId;
				TestName = testName;
				this.preAction = preAction;
				this.postAction = postAction;
				this.runAction = runAction;
			}

			public eTestId TestId { get; set; }
			public string TestName { get; set; } = "";
			public string TestFilePath { get; set; } = "";
			public Action<string> runAction { get; set; } = null;

			public Action<string> preAction { get; set; } = null;

			public Action<string> postAction { get; set; } = null;
		}
		public static bool bClose { get; internal set; } = true;

		/// <summary>
		/// Keys are matched exactly by run. Several entries share the Wizard1230Calc id, so TestId
		/// groups tests rather than identifying one. TestWizardCalc relies on Agent_HighPressure to
		/// pick the pressure.
		/// </summary>
		public static Dictionary<string, TestsAction> testsAction = new Dictionary<string, Tests.TestsAction> {
			{ "Test00", new TestsAction(eTestId.NoTest, "no test",(key)=> { NoTest.run(key); },(key)=> { NoTest.pre(key);},(key)=> { NoTest.post(key);
			})},
			{ "Test02", new TestsAction(eTestId.Wizard1230Calc, "02 calc", (key) => { Test02_Wizard1230Calc.run(key); }, (key) => { Test02_Wizard1230Calc.pre(key); }, (key) => { Test02_Wizard1230Calc.post(key); }) },
			{"TestOpen", new TestsAction(eTestId.Wizard1230Calc, "TestOpen",(key)=> { Test20_Open.run(key); } )},
			  {"Test10",new TestsAction(eTestId.Test10, "10 TestRoomChanges",(key)=> { TestRoomChanges.run(key); } )},
			 { "TestGetVolume",new TestsAction(eTestId.Wizard1230Calc, "30 get volume",(key)=> { Test30_GetVolume.run(key); } )},
			 { "TestTwoZoneVolume",new TestsAction(eTestId.Wizard1230Calc, "31 two zone volume",(key)=> { Test31_TwoZoneVolume.run(key); } )},
			 { "TestGetPipe",new TestsAction(eTestId.Wizard1230Calc, "32 get pipe",(key)=> { Test32_TracePipe.run(key); } )},
			 {"TestTraceJson",new TestsAction(eTestId.Wizard1230Calc, "35 get pipe 3 nozzle json file",(key)=> { Test35_TraceJson.run(key); } )},
			 {"Test50", new TestsAction(eTestId.Test50, "50 MZ File NI PR",(key)=> { Test50MZ_File_NI_PR.run(key, "rbNitrogenPR"); } )},
			 {"Test80", new TestsAction(eTestId.Agent_LowPressure, "80 1230 L",(key)=> { new TestWizardCalc(key,"rb1230"); } )},
			 { "Test81", new TestsAction(eTestId.Agent_LowPressure, "81 AR L CF ATI",(key)=> { new TestWizardCalc(key, "rbArgonCF"); } )},
			 {"Test82", new TestsAction(eTestId.Agent_LowPressure, "82 NI L CF DCM ",(key)=> { new TestWizardCalc(key, "rbNitrogenCF"); } )},
			 { "Test83", new TestsAction(eTestId.Agent_LowPressure, "83 AR L PR ATI",(key)=> {new TestWizardCalc(key, "rbArgonPR"); } )},
			 { "Test84", new TestsAction(eTestId.Agent_LowPressure, "84 NI L PR DCM ",(key)=> { new TestWizardCalc(key, "rbNitrogenPR"); } )},

			{"Test90", new TestsAction(eTestId.Agent_HighPressure, "90 1230 H",(key)=> { new TestWizardCalc(key,"rb1230"); } )},
			 { "Test91", new TestsAction(eTestId.Agent_HighPressure, "91 AR H CF ATI",(key)=> { new TestWizardCalc(key, "rbArgonCF"); } )},
			 {"Test92", new TestsAction(eTestId.Agent_HighPressure, "92 NI H CF DCM ",(key)=> { new TestWizardCalc(key, "rbNitrogenCF"); } )},
			 { "Test93", new TestsAction(eTestId.Agent_HighPressure, "93 AR H PR ATI",(key)=> {new TestWizardCalc(key, "rbArgonPR"); } )},
			 { "Test94", new TestsAction(eTestId.Agent_HighPressure, "94 NI H PR DCM ",(key)=> { new TestWizardCalc(key, "rbNitrogenPR"); } )}
		};

		/// <summary>
		/// Starts at the NoTest entry, so isTesting is false until run selects a test.
		/// </summary>
		public static TestsAction currentTest = testsAction["Test00"];
		static string TestName = "";
		public static int run(string testKey = "") {
			if (testKey == "") { 
				// With an empty key, at least one argument must follow the program path, or
				// indexing [1] throws.
				TestName = Environment.GetCommandLineArgs()[1];
				isCommandLine = true;
			}
			else { 
				TestName = testKey;
		}
			if (TestName == "?") {
				showHelp();
				return 0;
			}
			// The dictionary uses the default case-sensitive comparer, so "test80" does not match
			// "Test80".
			if (testsAction.ContainsKey(TestName) == false) {
				// return 1 to indicate displaying mainwindow
				return 1;
			}

			// currentTest is set before running because test code reads currentTest.TestId, e.g.
			// TestWizardCalc checks for Agent_HighPressure.
			currentTest = testsAction[TestName];
			currentTest.runAction(TestName);
			return 0;
		}

		private static void showHelp() {
			MsgBox.Show("Valid tests are:" + Environment.NewLine +
				"TestAll - runs all tests" + Environment.NewLine +
		Environment.NewLine +
		"Test93 - Argon CF through calc" + Environment.NewLine +
				"Test94 - Nitrogen CF through calc" + Environment.NewLine,
				System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

		}

		/// <summary>
		/// Closes the wizard window if one exists. Interactive runs then stop testing, while
		/// command-line runs close the main window.
		/// </summary>
		internal static void Close() {
			if ( DalsaVia.appInfo.CAAWizardWindow != null) {
				DalsaVia.appInfo.CAAWizardWindow.Close();
			}
			if (isCommandLine == false) {
				stopTesting();
			}
			else {
				DalsaVia.appInfo.CAAMainWindow.Close();
			}	
		}

		/// <summary>
		/// Sets null rather than restoring Test00; isTesting reads false either way.
		/// </summary>
		public static void stopTesting() {
			currentTest = null;
		}
	}
}
