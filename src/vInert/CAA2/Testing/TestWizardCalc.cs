/*
 * Runs one agent design through the wizard to the calculation page without user input. The
 * constructor stores the agent radio-button name and the test key, starts a new project and saves
 * it under the key. If saving fails, it unsubscribes and stops. After that, each wizard-shown
 * event advances one page: it presses Next or Skip, or it sets the agent, pressure, class and
 * nozzle choices. The event subscription keeps the instance alive, since the registry's lambda
 * discards it.
 */
using BelsaVia;

namespace CAA2.Testing {
	public class TestWizardCalc {
		/// <summary>
		/// Passed to systemConfig.set to choose the agent, e.g. "rbNitrogenPR" for Test84.
		/// </summary>
		private readonly string radioButtonName = "";
		/// <summary>
		/// title is the test key, e.g. "Test92"; it names the saved file and selects the nozzle
		/// below.
		/// </summary>
		readonly string title = "";

		public TestWizardCalc(string title, string radioButtonNameOfTest) {
			radioButtonName = radioButtonNameOfTest;
			this.title = title;
			CleanAgentAssistant.helpers.fileManager.close(false);
			Tests.wizardShownEvent += XWizardFrame_wizardShownEvent;
			CleanAgentAssistant.helpers.fileManager.newProject();
			// The key is appended straight to the work folder with no separator added, so Test80
			// saves as the work folder text followed by Test80.mxdm.
			var ret = CleanAgentAssistant.helpers.fileManager.saveAsProject(false, configNameSpace.configCAA.vikingDesignManagerWork() + title + ".mxdm");
			// Any nonzero result counts as a failed save and ends the test before the wizard is
			// used.
			if (ret != 0 ) {
				Tests.wizardShownEvent -= XWizardFrame_wizardShownEvent;
				Tests.stopTesting();
				return;
			}
		}

		private void XWizardFrame_wizardShownEvent(object wizardPage, string msg, xWizard.xWizardFrame.eWizardPage pg) {
			switch (pg) {
				case xWizard.xWizardFrame.eWizardPage.Page2_GetVolume:
				((xWizard.Page2_Room)wizardPage).BtnNext_Click(null, null);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page05_SelectAgent:
				// The system config must be set before currentAgentInfo is read on the next line.
				xDesignManagerData.table.systemConfig.set(radioButtonName);
				xDesignManagerData.table.config.System = (int)xDesignManagerData.table.systemConfig.currentAgentInfo.Agent;
				xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page10_Config);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page10_Config:
				// Only the high-pressure entries, Test90 to Test94, choose the second pressure
				// entry; the others keep the page default.
				if (Tests.currentTest.TestId == Tests.eTestId.Agent_HighPressure) {
					((xWizard.Page10_Config)wizardPage).cmbPressure.SelectedIndex = 1;
				}
				xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
				break;
				// Defaults are class 0 and nozzle 0. Class becomes 1 for MX1230, and nozzle
				// becomes 1 for the four listed keys, so Test92 gets nozzle 1 while Test90 keeps
				// 0.
				case xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration:
				((xWizard.Page15_ConfigDesignConcentration)wizardPage).cmbClass.SelectedIndex = 0;
				((xWizard.Page15_ConfigDesignConcentration)wizardPage).cmbNozzle.SelectedIndex = 0;
				if (xDesignManagerData.table.systemConfig.isMX1230) {
					((xWizard.Page15_ConfigDesignConcentration)wizardPage).cmbClass.SelectedIndex = 1;
				}
				if ( title == "Test92" || title == "Test94" || title == "Fail91" || title == "Fail93") {
					((xWizard.Page15_ConfigDesignConcentration)wizardPage).cmbNozzle.SelectedIndex = 1;
				}
				// After the design choices the wizard returns to the volume page, whose event
				// presses Next; the window is then made visible and activated.
				xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page2_GetVolume, false, 0);
				DalsaVia.appInfo.CAAWizardWindow.Visibility = System.Windows.Visibility.Visible;
				DalsaVia.appInfo.CAAWizardWindow.Activate();
				DalsaVia.appInfo.CAAWizardWindow.Show();
				break;
				// The sender is cast to the container page and its Skip handler is invoked, as if
				// clicked.
				case xWizard.xWizardFrame.eWizardPage.Page4_Container:
				((xWizard.Page4_Container)wizardPage).BtnSkip_Click(null, null);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page5_Nozzle:
				xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page6_Trace);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page6_Trace:
				((xWizard.Page6_Pipe_Pick)wizardPage).BtnNext_Click(null, null);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page7_CapToNozzle:
				((xWizard.Page7_Cap_To_Nozzle)wizardPage).BtnNext_Click(null, null);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page8_Calc:
				// A successful calculation always produces the report. A build machine then closes
				// the main window; otherwise the handler detaches and testing stops.
				if (msg == "Success") {
					if (configNameSpace.configCommon.isBuildMachine ) {
						((xWizard.Page8_Calculations)wizardPage).BtnReport_Click(null, null);
						DalsaVia.appInfo.CAAMainWindow.Close();
					}
					else {
						((xWizard.Page8_Calculations)wizardPage).BtnReport_Click(null, null);

						Tests.wizardShownEvent -= XWizardFrame_wizardShownEvent;
						Tests.stopTesting();
					}
				}
				// An empty message detaches the handler. Interactive runs then stop testing, while
				// command-line runs press Next to continue.
				if ( msg == "") {
					Tests.wizardShownEvent -= XWizardFrame_wizardShownEvent;
					if (Tests.isCommandLine == false) {
						Tests.stopTesting();
					}
					else {
						((xWizard.Page8_Calculations)wizardPage).BtnNext_Click(null,null);
					}
				}
				break;
				case xWizard.xWizardFrame.eWizardPage.Page70_ZoneNozzle:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page9_CalcErrors:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page11_Schedule:
				break;
			}
		}
	}
}
