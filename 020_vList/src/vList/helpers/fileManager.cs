using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using configNameSpace;
using LANVOZO;
using JALTATOR;
using vListData;
using DalsaVia;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using static configNameSpace.config_vList;

using MessageBox = BelsaVia.MsgBox;
using Application = System.Windows.Forms.Application;

namespace vList.helpers
{
	public static class fileManager
	{
		public static event projectChangedDelegate? projectChangedEvent;
		public delegate void projectChangedDelegate(string action, bool bInitial);

		public static string newProjectPath = "";
		public static string prjFileName = null;  // This is the local vListWork path
		internal static string prjFileNameNetwork = null;  // This is the network path (null if local file)

		public static bool isNetworkFile = false;

		internal static bool isNotOpened => prjFileName == null || prjFileName == "";
		internal static bool projectIsOpen => !isNotOpened;

		public static bool bInitial = true;

		public static bool bFileLoading { get; private set; }

		/// <summary>
		/// Gets the local cache directory compatible with QuoteManager
		/// </summary>
		/// <returns></returns>
		private static string GetLocalAppDataPath()
		{
			string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string vListWorkPath = Path.Combine(appDataPath, "Viking", "vList", "work");
			if (!Directory.Exists(vListWorkPath))
			{
				Directory.CreateDirectory(vListWorkPath);
			}
			return vListWorkPath + @"\";
		}

		/// <summary>
		/// Gets the local file path in AppData for a network file
		/// </summary>
		private static string GetLocalFileName(string networkPath)
		{
			FileInfo fi = new FileInfo(networkPath);
			return GetLocalAppDataPath() + fi.Name;
		}

		/// <summary>
		/// Copies file from network to local AppData
		/// </summary>
		private static void CopyToLocal(string sourcePath, string destPath)
		{
			try
			{
				File.Copy(sourcePath, destPath, true);
				log.info(BelsaVia.log.eApp.vListRevit, $"Copied file from {sourcePath} to {destPath}");
			}
			catch (Exception ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, $"Failed to copy file from {sourcePath} to {destPath}: {ex.Message}", true);
				throw;
			}
		}

		/// <summary>
		/// Copies file from local AppData back to network
		/// </summary>
		private static void CopyToNetwork(string sourcePath, string destPath)
		{
			try
			{
				File.Copy(sourcePath, destPath, true);
				log.info(BelsaVia.log.eApp.vListRevit, $"Copied file from {sourcePath} to {destPath}");
			}
			catch (Exception ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, $"Failed to copy file from {sourcePath} to {destPath}: {ex.Message}", true);
				throw;
			}
		}

		public static int newProject()
		{
			string currentNewProjectPath = newProjectPath;
			newProjectPath = "";
			// Probes new_0 to new_20 in the work folder and stops at the first slot that is absent
			// or can be opened. A slot locked by another session throws on open and moves on to
			// the next index. If all 21 slots throw, newProjectPath stays at new_20 and the code
			// carries on with that path.
			for (int iX = 0; iX <= 20; iX++)
			{
				try
				{
					newProjectPath = $"{config_vList.vikingStocklistingWork()}new_{iX}.vlist";
					if (File.Exists(newProjectPath))
					{
						FileStream fileStream = new FileStream(newProjectPath, FileMode.Open);
						fileStream.Close();
					}
					break;
				}
				catch
				{
					// iX never exceeds 20 inside the loop, so this break never runs; running out
					// of slots is handled by the loop bound.
					if (iX > 20) break;
				}
			}
			// Reached when the probe lands on the slot already open: every new_ file is opened
			// with FileMode.Open, so the slot held open by this session normally throws and is
			// skipped, which puts the confirmation before the current unsaved new project is
			// discarded.
			if (prjFileName == newProjectPath && MsgBox.Show(ZenbeRel.res.Str("You should save the current project before starting a new one.\r\n Are you sure you want to start a new project?"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No) return 1;

			ZenbeRel.res.waitCursor();

			bInitial = true;
			// close() runs before the template is copied, because it may copy a network file back
			// and clears prjFileName. The template is then copied over the chosen slot; File.Copy
			// without overwrite would throw if the old slot file were still there, which is why it
			// is deleted first.
			string probedPath = newProjectPath;
			newProjectPath = currentNewProjectPath;
			if (close() != 0)
			{
				ZenbeRel.res.normalCursor(false);
				return 1;
			}
			newProjectPath = probedPath;

			File.Delete(newProjectPath);
			prjFileName = newProjectPath;
			prjFileNameNetwork = null;
			isNetworkFile = false;

			File.Copy(config_vList.vikingStockListingData + "empty.vdb", newProjectPath);
			// initProject opens table on prjFileName, so prjFileName must be set to the new slot
			// before this call.
			if (initProject(true) != 0) return 1;
			Project project = table.project;
			DateTimeOffset dtNow = DateTimeOffset.Now;
			// created_at_utc is stored in UTC to the minute with a literal Z suffix, for example
			// 2024-03-05T14:07Z, in the same format that writeAll uses for saved_at_utc.
			dtNow = dtNow.ToUniversalTime();
			project.created_at_utc = dtNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");
			table.project.RevitProjectPath = Guid.NewGuid().ToString();
			table.project.ProjectFilePath = prjFileName;
			table.project.IncludeCapsPlugs = config_vList.stockList_IncludeCapsPlugs;
			table.project.ProjectSource = "vList";

			// Record new project location in LastUsed registry
			LastFilesUsed.set(title + @"\" + "LastUsed", prjFileNameNetwork ?? prjFileName);

			RevitCmdNameSpace.vListCommands.setNewProjectInformation();

			// Track new project
			new Tracking(trackingId, appInfo.isDesktop ? "D" : "R", "New", "", appInfo.rt.getProjectPath());

			projectChangedEvent?.Invoke("new", bInitial);
			bInitial = false;

			ZenbeRel.res.normalCursor(false);

			return 0;
		}

		public static int openProject(bool closeCurrent = true, string projectName = null)
		{
			try
			{
				if (closeCurrent && close(false, false) != 0) return 1;

				string vPath = null;
				if (projectName != null)
				{
					vPath = projectName;
					MainWindow.prjOpenFileName = null;
				}
				else if (MainWindow.prjOpenFileName != null)
				{
					vPath = MainWindow.prjOpenFileName;
					MainWindow.prjOpenFileName = null;
				}
				else
				{
					using (OpenFileDialog openFileDialog = new OpenFileDialog())
					{
						openFileDialog.InitialDirectory = projectPath;
						if (appInfo.isRevit)
							openFileDialog.Filter = title + @" files|*.vlist|All files (*.*)|*.*";
						else if (!isVListQuoteManagerInstalled)
							openFileDialog.Filter = title + @" files|*.vlist;*.lanvozo|vList Files (*.vlist)|*.vlist|Hydra Files (*.lanvozo)|*.lanvozo|All files (*.*)|*.*";
						else
							openFileDialog.Filter = title + @" files|*.vlist;*.tyl;*.lanvozo;*.pdf|vList Files (*.vlist)|*.vlist|Tyl Files (*.tyl)|*.tyl|Hydra Files (*.lanvozo)|*.lanvozo|PDF Files (*.pdf)|*.pdf|All files (*.*)|*.*";
						openFileDialog.FilterIndex = 1;
						openFileDialog.RestoreDirectory = true;

						if (openFileDialog.ShowDialog() == DialogResult.OK)
						{
							vPath = openFileDialog.FileName;
						}
						else
						{
							return 1;
						}
					}
				}

				// Check if this is a network path
				isNetworkFile = CheckFilePath.PathIsNetworkPath(vPath);

				// A network file is never opened in place. It is copied into the local work
				// folder, and prjFileName points at that copy. prjFileNameNetwork keeps the source
				// so that save and close can copy the copy back. Two network files with the same
				// file name map to the same local copy.
				if (isNetworkFile)
				{
					// Store network path
					prjFileNameNetwork = vPath;

					// Copy to local AppData for working
					prjFileName = GetLocalFileName(vPath);
					CopyToLocal(prjFileNameNetwork, prjFileName);

					log.info(BelsaVia.log.eApp.vListRevit, $"Opened network file. Network: {prjFileNameNetwork}, Local: {prjFileName}");

					// Track network file open
					LastFilesUsed.set(title + @"\" + "LastUsed", prjFileNameNetwork);
				}
				else
				{
					// Local file
					prjFileName = vPath;
					prjFileNameNetwork = null;

					// Record local file location in LastUsed registry (but not if already in local cache)
					if (!prjFileName.Contains(GetLocalAppDataPath()))
					{
						LastFilesUsed.set(title + @"\" + "LastUsed", prjFileName);
					}
				}

				// projectPath follows the path the user picked, including the network folder, not
				// the local copy.
				projectPath = new FileInfo(vPath).DirectoryName;

				ZenbeRel.res.waitCursor();

				FileInfo f = new FileInfo(prjFileName);
				// An .lanvozo file is handed to the importer and returns straight away. It skips the
				// database checks, initProject and the open event below.
				if (f.Extension.ToLower() == ".lanvozo" && !appInfo.isRevit)
				{
					int importResult = ImportExport.import(prjFileName, "import");
					ZenbeRel.res.normalCursor(false);
					return importResult == 0 ? 0 : 1;
				}

				if (isVListQuoteManagerInstalled)
				{
					if (f.Extension.ToLower() == ".tyl" && !appInfo.isRevit)
					{
						int importResult = ImportExport.import(prjFileName, "tyl");
						ZenbeRel.res.normalCursor(false);
						return importResult == 0 ? 0 : 1;
					}
					
					// Import PDF file
					if (f.Extension.ToLower() == ".pdf")
					{
						if (vReportsNamespace.PdfUtils.import(prjFileName) != 0)
						{
							ZenbeRel.res.normalCursor(false);
							return 1;
						}
					}
				}

				// Validate database before initializing project
				if (!vListData.SqlUtils.DatabaseIsValid(prjFileName))
				{
					prjFileName = "";
					ZenbeRel.res.normalCursor(false);
					return 1;
				}

				if (initProject() != 0)
				{
					prjFileName = "";
					ZenbeRel.res.normalCursor(false);
					return 1;
				}

				table.project.ProjectFilePath = prjFileName;

				// Track project open
				new Tracking(trackingId, appInfo.isDesktop ? "D" : "R", "Start", "", appInfo.rt.getProjectPath());

				projectChangedEvent?.Invoke("open", bInitial);
				// bInitial is true only for the first event raised after a close or new, and is
				// reset here so that later events report false.
				bInitial = false;
				// Check if in CSR Mode and send loose parts to CYNOTOR
				if (isVListQuoteManagerInstalled && config_vList.isCSRMode && !table.looseParts.isEmpty)
				{
					ZenbeRel.res.normalCursor(false);
					SendLooseToCYNOTOR(prjFileName);
				}
			}
			catch (System.Exception ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, $"Failed to open project:{ex.Message}", false);
				log.fatal(BelsaVia.log.eApp.vListRevit, $"Failed to open project.\r\n{ex.Message}\r\nStarting a new project", true);
				ZenbeRel.res.normalCursor(false);
				return 1;
			}

			ZenbeRel.res.normalCursor(false);
			return 0;
		}

		/// <summary>
		/// Returns 0 on success and 1 after showing an error. Only InvalidOperationException is
		/// caught; any other exception propagates to the caller, with bFileLoading cleared.
		/// </summary>
		public static int initProject(bool newProject = false)
		{
			log.info(BelsaVia.log.eApp.vListRevit, "initProject start");

			bFileLoading = true;
			Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			try
			{
				table.open(prjFileName);
				ConvertMetricImperial.MassSystem = (long)table.config.massSystem;

				table.project.read();
				if (table.project.QuotedBy == "") table.project.QuotedBy = QuotedBy;

				if (newProject) table.geometry.create();
				log.info(BelsaVia.log.eApp.vListRevit, "initProject finish");
				table.config.init();
			}
			catch (System.InvalidOperationException ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, $"initProject error:{ex.Message}", false);
				MsgBox.Show($"Initialization error:{ex.Message}", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
			finally
			{
				bFileLoading = false;
			}
			stopWatch.Stop();
			var ts = stopWatch.Elapsed;
			// The reported time covers only the seconds component plus hundredths. For example, 1
			// min 2.345 s is logged as "02.34 seconds".
			string strTimeTrack = $"DB open took {ts.Seconds:00}.{ts.Milliseconds / 10:00} seconds ";
			log.info(BelsaVia.log.eApp.vListRevit, strTimeTrack);
			return 0;
		}

		private static void writeAll()
		{
			if (table.project != null)
			{
				// Pending soft deletes are committed before the save time is stamped. Nothing
				// happens if no project is loaded.
				Update.commitSoftDeletes();
				Project project = table.project;
				DateTimeOffset dtNow = DateTimeOffset.Now;
				dtNow = dtNow.ToUniversalTime();
				project.saved_at_utc = dtNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");
			}
		}

		public static void saveProject()
		{
			writeAll();
			
			// If this is a network file, copy back to network location
			if (isNetworkFile && prjFileNameNetwork != null)
			{
				try
				{
					CopyToNetwork(prjFileName, prjFileNameNetwork);
					log.info(BelsaVia.log.eApp.vListRevit, $"Saved to network location: {prjFileNameNetwork}");
				}
				catch (System.Exception ex)
				{
					log.info(BelsaVia.log.eApp.vListRevit, $"Failed to save to network location: {ex.Message}");
					MsgBox.Show($"Warning: File was saved locally but could not be copied to network location:\r\n{prjFileNameNetwork}\r\n{ex.Message}", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		public static int close(bool closingDown = true, bool ignoreNewProject = false)
		{
			// bInitial is reset even when nothing is open or testing skips the rest.
			bInitial = true;

			if (JALTATOR.Testing.Tests.isTesting) return 0;

			if (isNotOpened) return 0;

			// Save first
			writeAll();

			// Only the unsaved new_ slot asks for a different name. Cancel returns 1 and keeps the
			// project open, which callers treat as an aborted close.
			if (prjFileName == newProjectPath && !ignoreNewProject)
			{
				DialogResult leaveSaveAs = MsgBox.Show("Do you want to save your new vList project to a different name ?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
				if (leaveSaveAs == DialogResult.Cancel) return 1;
				if (leaveSaveAs == DialogResult.Yes) saveAsProject(closingDown);
			}
			return closeActual();
		}

		private static int closeActual()
		{
			// Show CSR Central dialog if project has content
			if (config_vList.isCSRCentralMode && !isCentralDialogShowing && Lines.readLines() > 0)
			{
				if (string.IsNullOrWhiteSpace(table.project?.ProjectName) || string.IsNullOrWhiteSpace(table.project?.ProjectNumber))
				{
					MsgBox.Show("Project Name and Project Number are required before closing in CSR Central Mode.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return 1;
				}
				ShowCentralDialog();
			}

			// If network file, copy back to network before closing
			if (isNetworkFile && prjFileNameNetwork != null)
			{
				// A failed copy back on close is logged, but the close still goes ahead and the
				// tracking fields are cleared.
				try
				{
					CopyToNetwork(prjFileName, prjFileNameNetwork);
				}
				catch (Exception ex)
				{
					log.fatal(BelsaVia.log.eApp.vListRevit, $"Failed to save to network location on close: {ex.Message}", true);
				}
			}

			// Clear tracking variables
			prjFileName = "";
			prjFileNameNetwork = null;
			isNetworkFile = false;

			table.close();
			return 0;                                   
		}

		public static void saveAsProject(bool closingDown, string saveAsPath = "")
		{
			try
			{
				writeAll();

				string vPath = "";
				bool networkPath = false;
				
				// Determine what path to use for save as
				if (saveAsPath == "")
				{
					using (SaveFileDialog saveFileDialog = new SaveFileDialog())
					{
						// Use network path if this is a network file
						string currentPath = (isNetworkFile && prjFileNameNetwork != null) ? prjFileNameNetwork : prjFileName;
						FileInfo fCurrent = new FileInfo(currentPath);
						
						saveFileDialog.InitialDirectory = fCurrent.DirectoryName;
						saveFileDialog.FileName = fCurrent.Name;
						saveFileDialog.Filter = title + @"(*.vlist)|*.vlist|Hydra Files (*.lanvozo)|*.lanvozo|All files (*.*)|*.*";

						if (saveFileDialog.ShowDialog() == DialogResult.OK)
						{
							// Compares against both the local copy and the network path, because
							// either can name the current project.
							if (string.Equals(prjFileName, saveFileDialog.FileName, StringComparison.OrdinalIgnoreCase) || (isNetworkFile && string.Equals(prjFileNameNetwork, saveFileDialog.FileName, StringComparison.OrdinalIgnoreCase)))
							{
								MsgBox.Show("You are trying to \"save as \" to the current project. Please select a different file name.", MessageBoxButtons.OK, MessageBoxIcon.Information);
								return;
							}
							vPath = saveFileDialog.FileName;
						}
						else
						{
							return;
						}
					}
				}
				else
				{
					vPath = saveAsPath;
				}

				projectPath = new FileInfo(vPath).DirectoryName;

				// Track save 
				if (table.project != null)
				{
					new Tracking(trackingId, appInfo.isDesktop ? "D" : "R", "SaveAs", "", appInfo.rt.getProjectPath());
				}

				FileInfo f = new FileInfo(vPath);
				networkPath = CheckFilePath.PathIsNetworkPath(vPath);

				// Exporting to .lanvozo returns before the reopen below, so the current project stays
				// as it is.
				if (f.Extension.ToLower() == ".lanvozo")
				{
					ImportExport.export(prjFileName, vPath);
					return;
				}

				// Handle network save as
				if (networkPath)
				{
					// First save to local AppData with the new name
					string localSaveAsPath = GetLocalFileName(vPath);

					if (!string.Equals(localSaveAsPath, prjFileName, StringComparison.OrdinalIgnoreCase))
					{
						// Delete any existing file to avoid locking issues
						File.Delete(localSaveAsPath);

						// Save current project to this new local location
						File.Copy(prjFileName, localSaveAsPath);
					}

					// Copy to network location
					CopyToNetwork(localSaveAsPath, vPath);

					// Update open file name
					MainWindow.prjOpenFileName = vPath;
				}
				else
				{
					File.Delete(vPath);
					File.Copy(prjFileName, vPath);
					MainWindow.prjOpenFileName = vPath;
				}
			}
			catch (System.Exception ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, "save as project failed with error:" + ex.Message, true);
				// On failure the current file is queued for reopening, so the reopen below loads
				// the project the user already had.
				MainWindow.prjOpenFileName = (isNetworkFile && prjFileNameNetwork != null) ? prjFileNameNetwork : prjFileName;
			}

			// This allows you to close the project if you select save as from the menu
			if (!closingDown) openProject(false, null);
		}

		internal static void closeProject()
		{
			if (close(false)!=0) return;
			projectChangedEvent?.Invoke("close", bInitial);
		}

		public static int importMultiplePdfs(string[] pdfPaths = null)
		{
			// If no paths provided, show a file dialog to let the user select multiple files
			if (pdfPaths == null)
			{
				using (OpenFileDialog openFileDialog = new OpenFileDialog())
				{
					openFileDialog.Title = "Select AutoSprink PDF files to combine";
					openFileDialog.Filter = "PDF Files (*.pdf)|*.pdf";
					openFileDialog.Multiselect = true;
					openFileDialog.InitialDirectory = projectPath;
					openFileDialog.RestoreDirectory = true;

					if (openFileDialog.ShowDialog() == DialogResult.OK && openFileDialog.FileNames.Length > 0)
					{
						pdfPaths = openFileDialog.FileNames;
					}
					else
					{
						return 1;
					}
				}
			}

			// If only one file, use normal import flow
			if (pdfPaths.Length == 1)
			{
				return openProject(true, pdfPaths[0]);
			}

			// Multiple files - merge them
			string mergedPdfPath;
			try
			{
				mergedPdfPath = vReportsNamespace.PdfMerger.Merge(pdfPaths);
			}
			catch (System.Exception ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, $"PdfMerger.Merge failed: {ex.Message}", true);
				MsgBox.Show($"Failed to merge PDFs:\n{ex.Message}", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}

			// A null result from the merge means nothing is imported and 1 is returned, the same
			// as a failed merge.
			if (mergedPdfPath == null) return 1;

			// Import the merged PDF
			return openProject(true, mergedPdfPath);
		}
		
		private static bool isCentralDialogShowing = false;
		
		/// <summary>
		/// Shows the Central Dialog to upload project data to CYNOTOR
		/// </summary>
		private static void ShowCentralDialog()
		{
			if (isCentralDialogShowing)
				return;

			// The flag is cleared in finally, so an exception from the dialog does not leave it
			// set and block later calls.
			isCentralDialogShowing = true;
			try
			{
				var dlg = new vList.Dialogs.Central();
				if (dlg.ShowDialog() == true)
				{
					log.info(BelsaVia.log.eApp.vListRevit, "CSR Central Mode dialog completed successfully");
					return;
				}
				log.info(BelsaVia.log.eApp.vListRevit, "CSR Central Mode dialog cancelled");
				return;
			}
			catch (System.Exception ex)
			{
				log.fatal(BelsaVia.log.eApp.vListRevit, $"Failed to show CSR Central Mode dialog: {ex.Message}", true);
				return;
			}
			finally
			{
				isCentralDialogShowing = false;
			}
		}
		
		/// <summary>
		/// Sends loose material file to CYNOTOR for processing
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void SendLooseToCYNOTOR(string prjFileName)
		{
			vList.QuoteManager.App.sendLooseToCYNOTOR(prjFileName);
		}
	}
}
