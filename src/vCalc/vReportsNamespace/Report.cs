/*
 * Builds the submittal report. It first checks that a design area is defined and that calculation
 * results exist and are valid. It then renders each design area's plot to a 600 by 400 PNG and
 * stores it as Base64, and launches vCalcReports.exe with the project path. The main window is
 * disabled while that program runs and is re-enabled from a background task when it exits, or at
 * once if the launch fails.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using OxyPlot.Wpf;
using vCalc;
using vCalcData;
using vCalcUtils;
using BelsaVia;
using BelsaVia.Network;
using configNameSpace;

namespace vReportsNamespace {
	public class Report {
		public static void run() {
			// are at least one of the design areas defined?
			if (!DesignAreas.isValidDesignArea) {
				MsgBox.Show(ZenbeRel.res.Str("Please define a design area."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}

			string projectPath = vCalc.helpers.fileManager.prjFileName;

			vCalcData.table.pipes.readResults();
			// A read count of 0 or less means no stored results, so the report stops before any
			// plotting.
			if (vCalcData.table.simplePipes.read() <= 0) {
				MsgBox.Show(ZenbeRel.res.Str("This project does not have the required results. Rerun the calculation (toggle Enable calculations off and on in the Project tab) or fix any errors."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}
			if (!vCalcData.table.pipes.validResults())
			{
				MsgBox.Show(ZenbeRel.res.Str("This project has no results or invalid results. Rerun the calculation (toggle Enable calculations off and on in the Project tab) or fix any errors."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}


			// plotModel is shared, so each pass reads its area, rebuilds the model and exports it
			// before moving to the next row.
			foreach (DataRow dataRow in vCalcData.table.designAreas.dt.Rows) {
				long this_designAreaId = (long)dataRow["id"];
				// refresh the design area with the current selection info
				vCalcData.table.designAreas.read(this_designAreaId, true);
				// Create the plot model
				vCalcUtils.plot.createPlotModel();

				// Export the plot to an image
				var pngExporter = new PngExporter
				{
					Width = 600,  // Set the desired width
					Height = 400  // Set the desired height
				};

				using (var stream = new System.IO.MemoryStream()) {
					pngExporter.Export(vCalcUtils.plot.plotModel, stream);
					var imageBytes = stream.ToArray();
					var imageBase64 = Convert.ToBase64String(imageBytes);
					// The PNG is stored as Base64 text, keyed by the design-area id.
					vCalcData.table.designAreasInfo.SavePlotImageToDatabase(this_designAreaId, imageBase64);
				}
			}

			string exePath = Path.Combine(configCommon.vikingExePath, "vCalcReports.exe");
			if (!File.Exists(exePath)) {
				MsgBox.Show(ZenbeRel.res.Str("Could not find vCalcReports.exe at: ") + exePath, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}

			// Tracking is sent only once the executable has been found.
			new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "createSubmittal", vCalcData.table.messages.validationMessage, DalsaVia.appInfo.rt.getProjectPath());

			MainWindow mw = DalsaVia.appInfo.mainWindow;
			try {
				if (mw != null) mw.IsEnabled = false;
				ZenbeRel.res.waitCursor();
				// Set up ProcessStartInfo
				var startInfo = new ProcessStartInfo()
				{
					FileName = exePath,
					Arguments = "\"" + projectPath + "\" ",
					UseShellExecute = true,
					WorkingDirectory = Path.GetDirectoryName(exePath)
				};

				// Start the process
				var process = Process.Start(startInfo);
				// With UseShellExecute, Process.Start can return null when no new process starts;
				// in that case the window is re-enabled at once.
				if (process != null) {
					// Run an async Task that waits for vCalcReports to finish, to re-enable the main GUI
					Task.Run(() => {
						// The wait runs off the UI thread; IsEnabled is restored through the
						// window's Dispatcher because it belongs to the UI thread.
						process.WaitForExit();
						process.Dispose();
						mw?.Dispatcher.Invoke(() => {
							mw.IsEnabled = true;
						});
					});
					ZenbeRel.res.normalCursor(false);
				} else {
					if (mw != null) mw.IsEnabled = true;
					ZenbeRel.res.normalCursor(false);
				}
			} catch (Exception e) {
				// A launch failure re-enables the window and is logged as fatal with the exception
				// message.
				if (mw != null) mw.IsEnabled = true;
				ZenbeRel.res.normalCursor(false);
				log.fatal(log.eApp.vReports, "Failed to launch vCalcReports: " + e.Message, true);
			}

			// Every path that gets past the executable check ends with the normal cursor.
			ZenbeRel.res.normalCursor(false);
		}
	}
}
