/*
 * Sweeps agent configurations and writes their computed room values to a JSON file. run closes any
 * project, subscribes to project changes and starts a new project. The resulting change event,
 * unless its action is "close", reads the volume. Then, for each agent key containing neither
 * "CO2" nor "CF", it selects that configuration, resets the concentration from the current
 * nozzle's class B discharge, recalculates quantities, reads the room table and sets row 2. Each
 * pass appends an indented snapshot, and the text is written to a file named after the current
 * test id before the main window closes.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

using BelsaVia;

namespace CAA2.Testing {
	public static class Test01VolumeAgent {
		public static void run(string title) {

			CleanAgentAssistant.helpers.fileManager.close(false);
			CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			CleanAgentAssistant.helpers.fileManager.newProject();
		}

		private static void FileManager_projectChangedEvent(string action, bool bInitial) {
			if (action == "close") {
				return;
			}

			RevitCmdNameSpace.xRevitDM.getVolume(0);

			// Snapshots are concatenated with no separator or enclosing array, so the file holds
			// consecutive JSON objects rather than one document.
			string setupJsons = "";
			xDesignManagerData.table.qty.Konzentration = SystemConfiguration.Nozzle.currentNozzleInfo.Discharge180.ClassBdischarge;
			xDesignManagerData.table.qty.updateRoomTempConcentrationAgentQty();
			xDesignManagerData.table.room.read();
			xDesignManagerData.table.room.setRow(2);

			foreach (var configKey in xDesignManagerData.Configuration.dAgentInfo.Keys) {
				if (configKey.Contains("CO2") || configKey.Contains("CF")) {
					continue;
				}
				xDesignManagerData.table.systemConfig.set(configKey);
				xDesignManagerData.table.qty.Konzentration = SystemConfiguration.Nozzle.currentNozzleInfo.Discharge180.ClassBdischarge;
				xDesignManagerData.table.qty.updateRoomTempConcentrationAgentQty();
				xDesignManagerData.table.room.read();
				xDesignManagerData.table.room.setRow(2);
				// setupJson stores nothing; its getters read the shared tables during
				// serialization, so each snapshot reflects the configuration just applied.
				var outputJson = new setupJson();
				setupJsons += JsonConvert.SerializeObject(outputJson, Formatting.Indented);
			}

			var file = configNameSpace.configCAA.vikingDesignManagerWork() + "\\" + Tests.currentTest.TestId.ToString() + ".json";
			// Deleting first makes the append below produce a file holding only this run's output.
			if (System.IO.File.Exists(file)) {
				System.IO.File.Delete(file);
			}
			System.IO.File.AppendAllText(file, setupJsons);
			DalsaVia.appInfo.CAAMainWindow.Close();
		}


		public static void post(string key) {
		}

		public static void pre(string key) {
		}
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
