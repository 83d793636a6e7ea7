/*
 * Drives the wizard partway through one argon PR design. run closes any project, subscribes an
 * empty project-change handler and the wizard-shown event, then starts a new project. Each page
 * the wizard shows is reported to the handler. On agent selection it picks "rbArgonPR", stores the
 * agent's enum value as the configured system and jumps to Config. Config jumps on to design
 * concentration, where Next is pressed. All other pages are left untouched.
 */
namespace CAA2.Testing {
	public static class Test02_Wizard1230Calc {
		public static void run(string title) {
			CleanAgentAssistant.helpers.fileManager.close(false);
			CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			Tests.wizardShownEvent += XWizardFrame_wizardShownEvent;
			CleanAgentAssistant.helpers.fileManager.newProject();

		}

		private static void XWizardFrame_wizardShownEvent(object p, string msg, xWizard.xWizardFrame.eWizardPage pg) {
			switch (pg) {
				case xWizard.xWizardFrame.eWizardPage.Page2_GetVolume:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page05_SelectAgent:
				// The system config must be set first, since the next line reads the agent from
				// currentAgentInfo.
				xDesignManagerData.table.systemConfig.set("rbArgonPR");
				xDesignManagerData.table.config.System = (int)xDesignManagerData.table.systemConfig.currentAgentInfo.Agent;
				xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page10_Config);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page10_Config:
				xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration);
				break;
				// The sender is the page itself; it is cast and its Next handler is called with
				// null arguments, as if the button were clicked.
				case xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration:
				((xWizard.Page15_ConfigDesignConcentration)p).BtnNext_Click(null, null);
				break;
				case xWizard.xWizardFrame.eWizardPage.Page4_Container:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page5_Nozzle:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page6_Trace:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page7_CapToNozzle:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page70_ZoneNozzle:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page8_Calc:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page9_CalcErrors:
				break;
				case xWizard.xWizardFrame.eWizardPage.Page11_Schedule:
				break;
			}
		}

		private static void FileManager_projectChangedEvent(string action, bool bInitial) {
		}

		public static void post(string key) {
		}

		public static void pre(string key) {
		}
		/// <summary>
		/// Same snapshot shape as the volume-agent test; each getter reads the shared tables at the
		/// moment it is called.
		/// </summary>
		private class setupJson {
			public string Agent { get {
					return xDesignManagerData.table.systemConfig.currentAgentInfo.Name;
				}
			}
			public string Concentration { get { return xDesignManagerData.table.qty.Konzentration.ToString("N2"); } }
			public string Volume { get { return xDesignManagerData.table.room.Vol.ToString("N2"); } }
			public string AgentQuantity { get { return xDesignManagerData.table.room.TotalAgentQty.ToString("N4"); } }
		}
	}
}
