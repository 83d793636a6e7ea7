/*
 * A WPF window that collects job details and sends the open vList to a chosen fab branch through a
 * central endpoint. One CentralStats object is created in the constructor and seeded from the
 * loaded project data. The Loaded handler fills the Source, Job Priority, Delay Code and Fab
 * Location combo boxes, and each selection handler writes its choice back into that same object.
 * Email details come either from a drop onto the window, which the drop handler parses into stats,
 * or from typing them after clicking the drop zone; label and edit-box pairs switch according to
 * that mode. OK and Send to Review check the choices, then SendToBranch exports a LANVOZO file,
 * closes the project, posts the files and, after a 200 response, reports the stats.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using vListReports;
using BelsaVia;
using ZenbeRel;
using Newtonsoft.Json;
using VikingControls;
using vList.helpers;
using configNameSpace;
using Forms = System.Windows.Forms;

namespace vList.Dialogs
{
	public partial class Central : Window
	{
		/// <summary>
		/// Single record shared by every handler. Selection changes, email edits and the drop
		/// handler all write into it, and SendToBranch reads it and finally hands it to
		/// sendCentral.
		/// </summary>
		private readonly CentralStats stats;
		/// <summary>
		/// Set to true when the drop zone is clicked so email details can be typed by hand, and
		/// reset to false by a drop. UpdateEmailStatsUI and the lost-focus handlers read it to
		/// decide whether the edit boxes stay visible.
		/// </summary>
		private bool isManualEntryMode = false;
		private readonly CentralOutlookDropHandler outlookDropHandler;

		/// <summary>
		/// The stats object exists before eventsOn attaches the drop handlers, so OnDrop always has
		/// an object to fill.
		/// </summary>
		public Central()
		{
			InitializeComponent();
			Icon = res.imageSourceIcon("viking1");
			stats = new CentralStats();
			outlookDropHandler = new CentralOutlookDropHandler();
			InitializeStatsFromProject();
			eventsOn();
		}

		/// <summary>
		/// Returns the Windows login name and may also switch configCommon.CSRStatsURL as a side
		/// effect. Three listed names always get the dev URL, and one name is asked whether this is
		/// a test run. Every other user leaves the URL unchanged. InitializeStatsFromProject and
		/// SendToBranch both call this, so that one user can be asked the question more than once.
		/// </summary>
		public string getUserName()
		{
			string sUser = Environment.UserName;
			// The comparisons ignore case, so a login name that differs only in letter case still
			// matches.
			if (sUser.Equals("devuser1", StringComparison.OrdinalIgnoreCase) || sUser.Equals("devuser2", StringComparison.OrdinalIgnoreCase)
				|| sUser.Equals("devuser3", StringComparison.OrdinalIgnoreCase))
				configCommon.CSRStatsURL = configCommon.CSRStatsURL_DEV;
			else if (sUser.Equals("testuser1", StringComparison.OrdinalIgnoreCase))
			{
				if (MsgBox.Show("Is this a test run?", Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Question) == Forms.DialogResult.Yes)
				{
					configCommon.CSRStatsURL = configCommon.CSRStatsURL_DEV;
				}
				else
				{
					configCommon.CSRStatsURL = configCommon.CSRStatsURL_PROD;
				}
			}
			return sUser;
		}

		/// <summary>
		/// Copies project identity, creation time, line counts, user and branch into stats. This
		/// happens only when both the project and its row exist; otherwise stats keep their
		/// defaults. An exception is logged as a warning, and any fields set before the failure
		/// stay set.
		/// </summary>
		private void InitializeStatsFromProject()
		{
			try
			{
				if (vListData.table.project != null && vListData.table.project.row != null)
				{
					// Project info
					stats.ProjectGid = vListData.table.project.RevitProjectPath;
					stats.ProjectName = vListData.table.project.ProjectName;
					stats.ProjectNumber = vListData.table.project.ProjectNumber;
					if (!string.IsNullOrEmpty(vListData.table.project.created_at_utc))
					{
						DateTime dt;
						// AssumeUniversal reads a timestamp without a zone as UTC, and
						// AdjustToUniversal converts one that has an offset, so a value at +02:00
						// is stored two hours earlier. Unparsable text leaves ProjectCreatedAtUTC
						// unset.
						if (DateTime.TryParse(vListData.table.project.created_at_utc, null,
							System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
							out dt))
						{
							stats.ProjectCreatedAtUTC = dt;
						}
					}

					// Line counts
					vListData.Lines.readLines(out stats.WeldLines, out stats.ThreadLines, out stats.HangerLines, out stats.LooseParts, out stats.ISPDropLines);

					// User info
					stats.UserName = getUserName();

					// Branch info - from current project location
					stats.BranchGid = vListData.table.project.Location;
					// The branch name is looked up from the same Location id that is stored as
					// BranchGid.
					stats.BranchName = vListData.table.locations.getName(vListData.table.project.Location);

					// Defaults
					stats.JobPriority = 2; // Normal
				}
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.weld, "Failed to initialize Central stats from project: " + ex.Message);
			}
		}

		/// <summary>
		/// eventsOff runs first, so the second call to eventsOn from Page_Loaded doesn't attach
		/// each handler twice. Removing a delegate that isn't attached does nothing in C#.
		/// </summary>
		public void eventsOn()
		{
			eventsOff();
			res.localizationEvent += localize;
			Drop += OnDrop;
			DragEnter += OnDragEnter;
			AllowDrop = true;
		}

		private void eventsOff()
		{
			res.localizationEvent -= localize;
			Drop -= OnDrop;
			DragEnter -= OnDragEnter;
		}

		private void localize(string Name = "")
		{
		}

		/// <summary>
		/// Events are reattached here because Unloaded detaches them. Binding runs on every Loaded,
		/// so each load resets priority to Normal and delay to No Delay.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			eventsOn();
			localize();
			bindControls();
		}

		private void Page_Unloaded(object? sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		/// <summary>
		/// Each default is written to stats as well as to its combo box, so stats hold the value
		/// even if no SelectionChanged handler runs.
		/// </summary>
		private void bindControls()
		{
			// Bind Source
			cbxSource.ItemsSource = GetSourceChoices();
			// The Source is preselected only when the project has a non-empty ProjectSource.
			// Otherwise the box stays unselected, and SendListAndClose refuses to send while
			// stats.ProjectSource is blank.
			if (!string.IsNullOrEmpty(vListData.table.project?.ProjectSource))
			{
				cbxSource.SelectedValue = vListData.table.project.ProjectSource;
				stats.ProjectSource = vListData.table.project.ProjectSource;
			}

			// Bind Job Priority
			cbxJobPriority.ItemsSource = GetJobPriorityChoices();
			cbxJobPriority.SelectedValue = 2; // Normal
			stats.JobPriority = 2;

			// Bind Delay Code
			cbxDelayCode.ItemsSource = GetDelayCodeChoices();
			cbxDelayCode.SelectedValue = 0; // No Delay
			stats.DelayCode = 0;

			// Populate project info
			if (vListData.table.project != null)
			{
				txtDbProjectName.Content = vListData.table.project.ProjectName ?? string.Empty;
				txtDbProjectNumber.Content = vListData.table.project.ProjectNumber ?? string.Empty;
				// File name from full path
				var fi = new FileInfo(fileManager.prjFileName);
				txtFileName.Content = fi.Name;
				txtFileName.ToolTip = fileManager.prjFileName;
			}

			// Bind Fab locations
			cbxFabLocation.ItemsSource = BelsaVia.CYNOTORBranch.getVFSBranches();
			// Preselects the branch currently held in BranchVFS. If that value isn't in the list,
			// nothing is selected, selectedFabLocation becomes empty and sending is blocked until
			// a branch is picked.
			cbxFabLocation.SelectedValue = BelsaVia.CYNOTORBranch.BranchVFS;
			selectedFabLocation = (cbxFabLocation.SelectedItem as string) ?? string.Empty;
		}

		/// <summary>
		/// Each Key is the value stored in stats.ProjectSource and each Value is the display text.
		/// "vList" and "Hand" share the key "vList", so picking Hand stores "vList". The last entry
		/// has an empty key, and picking it leaves the Source blank, so sending is refused.
		/// </summary>
		private List<KeyValuePair<string, string>> GetSourceChoices()
		{
			return new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>("vList", "vList"),
				new KeyValuePair<string, string>("vList_Revit", "Revit"),
				new KeyValuePair<string, string>("vList_TYL_import", "TYL import"),
				new KeyValuePair<string, string>("vList_LANVOZO_import", "LANVOZO Import"),
				new KeyValuePair<string, string>("vList_pdfImport_slic", "Slic PDF"),
				new KeyValuePair<string, string>("vList", "Hand"),
				new KeyValuePair<string, string>("Pdf2hlf AutoSPRINK FAB", "Pdf2hlf AutoSPRINK FAB"),
				new KeyValuePair<string, string>("Pdf2hlf AutoSPRINK CAD", "Pdf2hlf AutoSPRINK CAD"),
				new KeyValuePair<string, string>("Hand_AutoSPRINK_FAB", "Hand AutoSPRINK FAB"),
				new KeyValuePair<string, string>("Hand_AutoSPRINK_CAD", "Hand AutoSPRINK CAD"),
				new KeyValuePair<string, string>("Handlisted_Slic", "Handlisted Slic"),
				new KeyValuePair<string, string>("Handlisted_SprinkCAD", "SprinkCAD Lists"),
				new KeyValuePair<string, string>("Handlisted_LANVOZO", "Handlisted LANVOZO Lists"),
				new KeyValuePair<string, string>("SupplyNet", "SupplyNet"),
				new KeyValuePair<string, string>("Other", "Other"),
				new KeyValuePair<string, string>("", "")
			};
		}

		/// <summary>
		/// Keys 1 to 3 are the only priorities that SendListAndClose accepts.
		/// </summary>
		private List<KeyValuePair<int, string>> GetJobPriorityChoices()
		{
			return new List<KeyValuePair<int, string>>
			{
				new KeyValuePair<int, string>(1, "Rush"),
				new KeyValuePair<int, string>(2, "Normal"),
				new KeyValuePair<int, string>(3, "Low")
			};
		}

		/// <summary>
		/// Key 0 is the default set in bindControls. CbxDelayCode_SelectionChanged also looks
		/// descriptions up in this list when only a code is known.
		/// </summary>
		private List<KeyValuePair<int, string>> GetDelayCodeChoices()
		{
			return new List<KeyValuePair<int, string>>
			{
				new KeyValuePair<int, string>(0, "No Delay"),
				new KeyValuePair<int, string>(1, "Waiting on Customer - missing electronic file"),
				new KeyValuePair<int, string>(2, "Waiting on customer - clarification question"),
				new KeyValuePair<int, string>(3, "Cancelled"),
				new KeyValuePair<int, string>(4, "No or incomplete coversheet"),
				new KeyValuePair<int, string>(5, "Waiting on branch - clarification question")
			};
		}

		/// <summary>
		/// Kept outside stats. SendListAndClose checks it, and SendToBranch copies it into
		/// BranchVFS and into the request's vfs field.
		/// </summary>
		private string? selectedFabLocation = string.Empty;

		private void CbxFabLocation_SelectionChanged(object? sender, SelectionChangedEventArgs e)
		{
			selectedFabLocation = (cbxFabLocation.SelectedItem as string) ?? string.Empty;
		}

		/// <summary>
		/// Handles both possible selection shapes: a KeyValuePair item picked from the list, or a
		/// plain string SelectedValue. If neither matches, stats keep the previous source.
		/// </summary>
		private void CbxSource_SelectionChanged(object? sender, SelectionChangedEventArgs e)
		{
			if (cbxSource.SelectedItem is KeyValuePair<string, string> pair)
			{
				stats.ProjectSource = pair.Key;
				return;
			}
			if (cbxSource.SelectedValue is string sourceValue)
			{
				stats.ProjectSource = sourceValue;
			}
		}

		/// <summary>
		/// Same two-shape handling as the Source box; anything else leaves the previous priority in
		/// place.
		/// </summary>
		private void CbxJobPriority_SelectionChanged(object? sender, SelectionChangedEventArgs e)
		{
			if (cbxJobPriority.SelectedItem is KeyValuePair<int, string> pair)
			{
				stats.JobPriority = pair.Key;
				return;
			}
			if (cbxJobPriority.SelectedValue is int v)
			{
				stats.JobPriority = v;
			}
		}

		private void CbxDelayCode_SelectionChanged(object? sender, SelectionChangedEventArgs e)
		{
			if (cbxDelayCode.SelectedItem is KeyValuePair<int, string> pair)
			{
				stats.DelayCode = pair.Key;
				stats.DelayDescription = pair.Value;
				return;
			}
			// FirstOrDefault on an unknown code returns a default pair whose Value is null, so the
			// description falls back to "No Delay". For example, code 9 is stored with the text
			// "No Delay".
			if (cbxDelayCode.SelectedValue is int code)
			{
				stats.DelayCode = code;
				var desc = GetDelayCodeChoices().FirstOrDefault(choice => choice.Key == code);
				stats.DelayDescription = desc.Value ?? "No Delay";
			}
		}

		private void BtnOk_Click(object? sender, EventArgs e)
		{
			btnOk.Selected = false;
			SendListAndClose(false);
		}

		private void BtnSendToReview_Click(object? sender, EventArgs e)
		{
			btnSendToReview.Selected = false;
			SendListAndClose(true);
		}

		/// <summary>
		/// Checks run in order: source, priority, fab branch, then whether the file exists. The
		/// first failure shows a message, focuses the matching combo box where there is one, and
		/// returns with the window still open.
		/// </summary>
		private void SendListAndClose(bool isReview)
		{
			if (string.IsNullOrWhiteSpace(stats.ProjectSource))
			{
				MsgBox.Show("Please select a Source before sending.", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
				cbxSource.Focus();
				return;
			}
			// Accepts only the 1 to 3 range of the priority list, so 0 or 4 is rejected.
			if (stats.JobPriority < 1 || stats.JobPriority > 3)
			{
				MsgBox.Show("Please select a valid Job Priority.", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
				cbxJobPriority.Focus();
				return;
			}
			if (string.IsNullOrWhiteSpace(selectedFabLocation))
			{
				MsgBox.Show("Please select a Fab Branch before sending.", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
				cbxFabLocation.Focus();
				return;
			}

			// The open vList file is what gets sent to the branch.
			var vListFile = fileManager.prjFileName;
			// A missing file has no control to focus; the window simply stays open.
			if (string.IsNullOrEmpty(vListFile) || !File.Exists(vListFile))
			{
				MsgBox.Show("The vList file could not be found.", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
				return;
			}

			try
			{
				// SendToBranch returns false on handled failures after showing its own message
				// box; the dialog then closes with DialogResult false. Only an exception keeps it open.
				if (!SendToBranch(vListFile, isReview))
				{
					DialogResult = false;
					Close();
					return;
				}

				DialogResult = true;
				Close();
			}
			catch (Exception ex)
			{
				// Only logs the error; DialogResult is left unset here.
				log.fatal(log.eApp.weld, "Failed to snd to branch: " + ex.Message, true);
			}
		}

		/// <summary>
		/// Closes with a false result without exporting, sending or closing the project.
		/// </summary>
		private void BtnCancel_Click(object? sender, EventArgs e)
		{
			btnCancel.Selected = false;
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Accepts a drag that carries either the "FileGroupDescriptor" format used for virtual
		/// file drags or an ordinary file list, and shows a copy cursor. Handled stops the event
		/// from routing further.
		/// </summary>
		private void OnDragEnter(object? sender, System.Windows.DragEventArgs e)
		{
			if (e.Data.GetDataPresent("FileGroupDescriptor") || e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effects = DragDropEffects.Copy;
			else
				e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// The drop handler fills stats first, and the dragged-email flag is set afterwards
		/// whatever the handler found. UpdateEmailStatsUI then leaves an edit box open for each
		/// field the drop didn't fill.
		/// </summary>
		private void OnDrop(object? sender, System.Windows.DragEventArgs e)
		{
			outlookDropHandler.HandleDrop(e, stats);
			stats.EmailDraggedFromOutlook = true;

			// Hide drop zone and show email stats
			groupDropZone.Visibility = Visibility.Collapsed;
			groupEmailStats.Visibility = Visibility.Visible;
			isManualEntryMode = false;
			UpdateEmailStatsUI();
		}

		/// <summary>
		/// Manual path: all four edit boxes stay visible. An unset received date defaults to local
		/// DateTime.Now, whereas TxtEmailReceivedEdit_LostFocus stores parsed dates converted with
		/// ToUniversalTime.
		/// </summary>
		private void DropZone_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Hide drop zone and show email stats
			groupDropZone.Visibility = Visibility.Collapsed;
			groupEmailStats.Visibility = Visibility.Visible;
			isManualEntryMode = true;

			// Set received time to now if not already set
			if (!stats.dtEmailReceivedDate.HasValue)
			{
				stats.dtEmailReceivedDate = DateTime.Now;
			}

			UpdateEmailStatsUI();
			// Focus the received date field and select all its text
			txtEmailReceivedEdit.Focus();
			txtEmailReceivedEdit.SelectAll();
		}

		/// <summary>
		/// Two layouts. In manual mode every field gets an edit box prefilled from stats. In
		/// read-only mode each field shows as a label when it has a value and as an edit box when
		/// it is missing.
		/// </summary>
		private void UpdateEmailStatsUI()
		{
			if (isManualEntryMode)
			{
				// In manual entry mode, always show edit boxes
				txtEmailReceived.Visibility = Visibility.Collapsed;
				txtEmailReceivedEdit.Visibility = Visibility.Visible;
				// The text uses the current culture's general format, which the lost-focus handler
				// parses back using the same culture.
				txtEmailReceivedEdit.Text = (stats.dtEmailReceivedDate ?? DateTime.Now).ToString("G");

				txtEmailSubject.Visibility = Visibility.Collapsed;
				txtEmailSubjectEdit.Visibility = Visibility.Visible;
				txtEmailSubjectEdit.Text = stats.EmailSubject ?? string.Empty;

				txtEmailSender.Visibility = Visibility.Collapsed;
				txtEmailSenderEdit.Visibility = Visibility.Visible;
				txtEmailSenderEdit.Text = stats.EmailSenderName ?? string.Empty;

				txtEmailAddress.Visibility = Visibility.Collapsed;
				txtEmailAddressEdit.Visibility = Visibility.Visible;
				txtEmailAddressEdit.Text = stats.EmailSenderAddress ?? string.Empty;
			}
			else
			{
				// In read-only mode, show labels and only show edit boxes if data is missing
				bool hasReceivedDate = stats.dtEmailReceivedDate.HasValue;
				txtEmailReceived.Visibility = hasReceivedDate ? Visibility.Visible : Visibility.Collapsed;
				txtEmailReceivedEdit.Visibility = hasReceivedDate ? Visibility.Collapsed : Visibility.Visible;
				txtEmailReceived.Content = stats.EmailReceivedDateLocal;

				// Whitespace-only text counts as missing, so a subject made of spaces still gets
				// an edit box.
				bool hasSubject = !string.IsNullOrWhiteSpace(stats.EmailSubject);
				txtEmailSubject.Visibility = hasSubject ? Visibility.Visible : Visibility.Collapsed;
				txtEmailSubjectEdit.Visibility = hasSubject ? Visibility.Collapsed : Visibility.Visible;
				txtEmailSubject.Content = stats.EmailSubject ?? string.Empty;

				bool hasSenderName = !string.IsNullOrWhiteSpace(stats.EmailSenderName);
				txtEmailSender.Visibility = hasSenderName ? Visibility.Visible : Visibility.Collapsed;
				txtEmailSenderEdit.Visibility = hasSenderName ? Visibility.Collapsed : Visibility.Visible;
				txtEmailSender.Content = stats.EmailSenderName ?? string.Empty;

				bool hasAddress = !string.IsNullOrWhiteSpace(stats.EmailSenderAddress);
				txtEmailAddress.Visibility = hasAddress ? Visibility.Visible : Visibility.Collapsed;
				txtEmailAddressEdit.Visibility = hasAddress ? Visibility.Collapsed : Visibility.Visible;
				txtEmailAddress.Content = stats.EmailSenderAddress ?? string.Empty;
			}
		}

		/// <summary>
		/// Clicking a label swaps in its edit box; the matching LostFocus handler swaps it back
		/// once the field holds a value. Subject, sender and address follow the same pattern.
		/// </summary>
		private void TxtEmailReceived_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			txtEmailReceived.Visibility = Visibility.Collapsed;
			txtEmailReceivedEdit.Visibility = Visibility.Visible;
			txtEmailReceivedEdit.Focus();
			txtEmailReceivedEdit.SelectAll();
		}

		private void TxtEmailSubject_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			txtEmailSubject.Visibility = Visibility.Collapsed;
			txtEmailSubjectEdit.Visibility = Visibility.Visible;
			txtEmailSubjectEdit.Focus();
			txtEmailSubjectEdit.SelectAll();
		}

		private void TxtEmailSender_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			txtEmailSender.Visibility = Visibility.Collapsed;
			txtEmailSenderEdit.Visibility = Visibility.Visible;
			txtEmailSenderEdit.Focus();
			txtEmailSenderEdit.SelectAll();
		}

		private void TxtEmailAddress_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			txtEmailAddress.Visibility = Visibility.Collapsed;
			txtEmailAddressEdit.Visibility = Visibility.Visible;
			txtEmailAddressEdit.Focus();
			txtEmailAddressEdit.SelectAll();
		}

		/// <summary>
		/// Text that fails to parse leaves the previous date unchanged. Parsed text has no zone, so
		/// ToUniversalTime treats it as local: at UTC+2, an entry of 10:00 is stored as 08:00. In
		/// read-only mode the label returns only while a date is held.
		/// </summary>
		private void TxtEmailReceivedEdit_LostFocus(object? sender, RoutedEventArgs e)
		{
			if (DateTime.TryParse(txtEmailReceivedEdit.Text, out DateTime parsedDate))
			{
				stats.dtEmailReceivedDate = parsedDate.ToUniversalTime();
			}

			if (!isManualEntryMode)
			{
				if (stats.dtEmailReceivedDate.HasValue)
				{
					txtEmailReceivedEdit.Visibility = Visibility.Collapsed;
					txtEmailReceived.Visibility = Visibility.Visible;
					txtEmailReceived.Content = stats.EmailReceivedDateLocal;
				}
			}
		}

		/// <summary>
		/// The text is stored even when blank, which clears the subject. In read-only mode the
		/// label returns only for non-blank text.
		/// </summary>
		private void TxtEmailSubjectEdit_LostFocus(object? sender, RoutedEventArgs e)
		{
			stats.EmailSubject = txtEmailSubjectEdit.Text;

			if (!isManualEntryMode)
			{
				if (!string.IsNullOrWhiteSpace(stats.EmailSubject))
				{
					txtEmailSubjectEdit.Visibility = Visibility.Collapsed;
					txtEmailSubject.Visibility = Visibility.Visible;
					txtEmailSubject.Content = stats.EmailSubject;
				}
			}
		}

		/// <summary>
		/// Same rule as the subject: always stored, and the label returns only for non-blank text
		/// in read-only mode.
		/// </summary>
		private void TxtEmailSenderEdit_LostFocus(object? sender, RoutedEventArgs e)
		{
			stats.EmailSenderName = txtEmailSenderEdit.Text;

			if (!isManualEntryMode)
			{
				if (!string.IsNullOrWhiteSpace(stats.EmailSenderName))
				{
					txtEmailSenderEdit.Visibility = Visibility.Collapsed;
					txtEmailSender.Visibility = Visibility.Visible;
					txtEmailSender.Content = stats.EmailSenderName;
				}
			}
		}

		/// <summary>
		/// Same rule again, for the sender address.
		/// </summary>
		private void TxtEmailAddressEdit_LostFocus(object? sender, RoutedEventArgs e)
		{
			stats.EmailSenderAddress = txtEmailAddressEdit.Text;

			if (!isManualEntryMode)
			{
				if (!string.IsNullOrWhiteSpace(stats.EmailSenderAddress))
				{
					txtEmailAddressEdit.Visibility = Visibility.Collapsed;
					txtEmailAddress.Visibility = Visibility.Visible;
					txtEmailAddress.Content = stats.EmailSenderAddress;
				}
			}
		}

		/// <summary>
		/// Exports the open vList to an LANVOZO and posts it, along with a copy of the vList and a
		/// central.json request body, to the central send endpoint.
		/// </summary>
		private bool SendToBranch(string vListFile, bool isReview)
		{
			// The LANVOZO is written beside the vList with the same base name, e.g. C:\jobs\A12.vList
			// gives C:\jobs\A12.lanvozo; the export check below looks for exactly this path.
			var lanvozoFile = Path.ChangeExtension(vListFile, ".lanvozo");

			// Export to LANVOZO while the project is still open; the project is closed afterwards either way.
			if (LANVOZO.ImportExport.export(vListFile) != 0 || !File.Exists(lanvozoFile))
			{
				MsgBox.Show("LANVOZO export failed - nothing was sent to the branch.", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
				fileManager.closeProject();
				return false;
			}

			// Close the project before sending so the file handle is released.
			fileManager.closeProject();

			// Copy the vList to a temp path and send the copy.
			string vListCopy;
			try
			{
				// The copy goes to the temp folder under the same file name. The project is
				// already closed here, so a failure returns false with the project closed and
				// nothing posted.
				vListCopy = Path.Combine(Path.GetTempPath(), Path.GetFileName(vListFile));
				if (File.Exists(vListCopy))
				{
					File.Delete(vListCopy);
				}
				File.Copy(vListFile, vListCopy, true);
			}
			catch (Exception ex)
			{
				MsgBox.Show("Unable to prepare the list for sending: " + ex.Message, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
				return false;
			}
			
			// Route the send to the selected Fab branch before posting.
			BelsaVia.CYNOTORBranch.BranchVFS = selectedFabLocation!;

			BelsaVia.CYNOTORBranch.BranchVFS = selectedFabLocation!;

			// A true send drops any leftover "REVIEW " marker from the subject; the subject is then
			// prefixed with "REVIEW " for a review or "LIST COMPLETE " for a true send.
			if (!isReview && !string.IsNullOrEmpty(stats.EmailSubject)
				&& stats.EmailSubject.StartsWith("REVIEW ", StringComparison.OrdinalIgnoreCase))
			{
				// Worked case for a true send: "Review Pump room" matches without regard to case,
				// is cut to "Pump room", and becomes "LIST COMPLETE Pump room". The cut subject is
				// also written back to stats. An empty subject gives just the prefix.
				stats.EmailSubject = stats.EmailSubject.Substring("REVIEW ".Length);
			}
			string typePrefix = isReview ? "REVIEW " : "LIST COMPLETE ";
			string finalSubject = typePrefix + (stats.EmailSubject ?? string.Empty).Trim();

			// Newtonsoft writes the anonymous type's property names as they are spelled here. The
			// user field calls getUserName again, which can run the URL choice again.
			var request = new
			{
				vfs = selectedFabLocation,
				subject = finalSubject,
				notes = txtBranchNotes.Text ?? string.Empty,
				project_name = vListData.table.project?.ProjectName ?? string.Empty,
				project_number = vListData.table.project?.ProjectNumber ?? string.Empty,
				user = getUserName(),
				isReview = isReview
			};

			// Uses a fixed file name in the temp folder, so it is overwritten on every send.
			// Unlike the vList copy, it is not deleted after the post.
			string requestJson = Path.Combine(Path.GetTempPath(), "central.json");
			File.WriteAllText(requestJson, JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented));

			// The keys name the file parts the endpoint receives. The LANVOZO file is sent from
			// beside the original vList, not from a copy.
			Dictionary<string, string> files = new Dictionary<string, string>
			{
				["request"] = requestJson,
				["vlist"] = vListCopy,
				["lanvozo"] = lanvozoFile
			};
			string result;
			HttpStatusCode statusCode;
			try
			{
				// If postFiles throws, the finally block still deletes the copy, and the exception
				// reaches the catch in SendListAndClose, which keeps the window open.
				result = BelsaVia.Network.Network.postFiles(configCommon.DigitalSolutionsCentralSendMail, out statusCode, files);
			}
			finally
			{
				// The temp .vList copy has no further use once the POST returns.
				if (File.Exists(vListCopy)) File.Delete(vListCopy);
			}

			// Any status other than 200 is a failure, including other 2xx codes. The method
			// returns false, and the caller closes the dialog with a false result.
			if (statusCode != HttpStatusCode.OK)
			{
				// List each validation message; fall back to the generic message otherwise.
				string message = "Unable to send the list to " + selectedFabLocation + ".";

				// Every per-field message is added on its own line. For example, errors {"vfs":
				// ["required"]} adds "  - required" under the generic text. A body with no errors
				// but a message adds that message instead, and a body that can't be parsed is only
				// logged.
				try
				{
					var validationResponse = JsonConvert.DeserializeObject<ValidationErrorResponse>(result);
					if (validationResponse?.errors != null)
					{
						foreach (var field in validationResponse.errors)
						{
							foreach (string msg in field.Value)
							{
								message += Environment.NewLine + "  - " + msg;
							}
						}
					}
					else if (!string.IsNullOrEmpty(validationResponse?.message))
					{
						message += Environment.NewLine + validationResponse.message;
					}
				}
				catch (Exception ex)
				{
					log.warn(log.eApp.weld, "Failed to deserialize send-to-branch response: " + ex.Message);
				}
				MsgBox.Show(message, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
				return false;
			}

			// Only a 200 response gets this far, so failed sends never reach sendCentral.
			log.info(log.eApp.weld, "List sent to branch " + selectedFabLocation + " (" + finalSubject + ")");

			// Stats report (review vs. send is logged as its own event type).
			stats.CentralReview = isReview;
			stats.StatsType = isReview ? "CentralReview" : "Central";
			stats.sendCentral(vListFile);

			return true;
		}
	}
}
