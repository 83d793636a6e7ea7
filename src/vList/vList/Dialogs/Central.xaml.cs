/*
 * Collects job details for the open list (source, priority, delay code, fab branch, notes and the
 * originating email) and sends the list to a chosen branch. One CentralStats object is filled from
 * the project when the window is built. Each combo box and edit box handler then updates it, so it
 * always holds the user's latest choices. Email details come either from an item dropped on the
 * window, which goes to the drop handler, or from typing after a click on the drop zone. OK or
 * Send to Review validates the choices, exports an exchange file and uploads it with the list and
 * a JSON request; on success it records the stats and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using vList.helpers;
using Newtonsoft.Json;
using BelsaVia.Network;
using ZenbeRel;
using configNameSpace;
using System.Net;

namespace vList.Dialogs
{
    public partial class Central : Window
    {
        /// <summary>
        /// Holds every value the dialog collects. It is filled in the constructor, updated by the
        /// selection and lost-focus handlers, and passed to sendCentral only after a successful
        /// upload.
        /// </summary>
        private readonly CentralStats stats;
        /// <summary>
        /// True once the user clicks the drop zone to type email details. In that mode all four
        /// edit boxes stay open instead of turning back into labels when they lose focus. A later
        /// drop sets it back to false.
        /// </summary>
        private bool isManualEntryMode = false;
        private readonly CentralOutlookDropHandler outlookDropHandler;
        /// <summary>
        /// Branch name read from the fab location combo. While it is empty, SendListAndClose
        /// refuses to send.
        /// </summary>
        private string selectedFabLocation = string.Empty;

        /// <summary>
        /// Stats are read from the project before any handler is attached. Controls are bound
        /// later, in Page_Loaded.
        /// </summary>
        public Central()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("zenvizo1");
            stats = new CentralStats();
            outlookDropHandler = new CentralOutlookDropHandler();
            InitializeStatsFromProject();
            eventsOn();
        }

        /// <summary>
        /// Returns the Windows user name. As a side effect it may point the stats upload URL at the
        /// development or production endpoint; for any other account the URL is left as configured.
        /// </summary>
        public string getUserName()
        {
            string uName = Environment.UserName;
            // The accounts listed here always get the development stats URL, with no question
            // asked.
            if (string.Equals(uName, "devuser1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uName, "devuser2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uName, "devuser3", StringComparison.OrdinalIgnoreCase))
            {
                configCommon.CSRStatsURL = configCommon.CSRStatsURL_DEV;
            }
            else if (string.Equals(uName, "testuser1", StringComparison.OrdinalIgnoreCase))
            {
                // This account is asked each time the method runs. It runs at startup and again
                // while the send request is built, so the question can appear twice.
                if (MsgBox.Show("Is this a test run?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    configCommon.CSRStatsURL = configCommon.CSRStatsURL_DEV;
                else
                    configCommon.CSRStatsURL = configCommon.CSRStatsURL_PROD;
            }
            return uName;
        }

        /// <summary>
        /// Copies project identity, line counts, user and branch into stats. It does nothing when
        /// no project row is loaded. Any exception is only logged as a warning, so the dialog still
        /// opens.
        /// </summary>
        private void InitializeStatsFromProject()
        {
            try
            {
                if (vListData.table.project != null && vListData.table.project.row != null)
                {
                    stats.ProjectGid = vListData.table.project.RevitProjectPath;
                    stats.ProjectName = vListData.table.project.ProjectName;
                    stats.ProjectNumber = vListData.table.project.ProjectNumber;
                    // The creation time is read as UTC: a value with no zone is assumed to be UTC,
                    // and the result stays in UTC. An empty or unparsable value leaves
                    // ProjectCreatedAtUTC unchanged.
                    if (!String.IsNullOrEmpty(vListData.table.project.created_at_utc)
                        && DateTime.TryParse(vListData.table.project.created_at_utc, null,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out DateTime createdUtc))
                    {
                        stats.ProjectCreatedAtUTC = createdUtc;
                    }
                    // A single call fills all five line counters of stats through out parameters.
                    vListData.Lines.readLines(out stats.WeldLines, out stats.ThreadLines, out stats.HangerLines, out stats.LooseParts, out stats.ISPDropLines);
                    stats.UserName = getUserName();
                    stats.BranchGid = vListData.table.project.Location;
                    stats.BranchName = vListData.table.locations.getName(vListData.table.project.Location);
                    // Normal priority is the default; bindControls sets the same value on the
                    // combo.
                    stats.JobPriority = 2;
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vlist_Revit, "Failed to initialize Central stats from project: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaching first stops a handler from being attached twice, because this runs from the
        /// constructor and again in Page_Loaded.
        /// </summary>
        public void eventsOn()
        {
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            this.Drop += OnDrop;
            this.DragEnter += OnDragEnter;
            this.AllowDrop = true;
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            this.Drop -= OnDrop;
            this.DragEnter -= OnDragEnter;
        }

        private void localize(string Name = "")
        {
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize(string.Empty);
            bindControls();
        }

        /// <summary>
        /// Detaches every handler that eventsOn attached.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Fills the combos and labels and writes the same defaults into stats. This keeps stats in
        /// line with the screen even if the user changes nothing.
        /// </summary>
        private void bindControls()
        {
            cbxSource.ItemsSource = GetSourceChoices();
            // Only a non-empty stored source is preselected. Otherwise the combo stays blank, and
            // sending is refused until a source is chosen.
            if (!string.IsNullOrEmpty(vListData.table.project?.ProjectSource))
            {
                cbxSource.SelectedValue = vListData.table.project.ProjectSource;
                stats.ProjectSource = vListData.table.project.ProjectSource;
            }
            cbxJobPriority.ItemsSource = GetJobPriorityChoices();
            cbxJobPriority.SelectedValue = 2;
            stats.JobPriority = 2;
            cbxDelayCode.ItemsSource = GetDelayCodeChoices();
            cbxDelayCode.SelectedValue = 0;
            stats.DelayCode = 0;
            if (vListData.table.project != null)
            {
                txtDbProjectName.Content = vListData.table.project.ProjectName ?? string.Empty;
                txtDbProjectNumber.Content = vListData.table.project.ProjectNumber ?? string.Empty;
                // The label shows only the file name; the full path goes into the tooltip.
                FileInfo project_file_info = new FileInfo(fileManager.prjFileName);
                txtFileName.Content = project_file_info.Name;
                txtFileName.ToolTip = fileManager.prjFileName;
            }

            // The branch stored on CYNOTORBranch is preselected. selectedFabLocation is then read
            // back from the selected item, so it stays empty if that value is not in the list.
            cbxFabLocation.ItemsSource = CYNOTORBranch.getVFSBranches();
            cbxFabLocation.SelectedValue = CYNOTORBranch.BranchVFS;
            selectedFabLocation = cbxFabLocation.SelectedItem as string ?? string.Empty;
        }

        /// <summary>
        /// Keys are stored in stats.ProjectSource and values are the displayed text. Two entries
        /// share the key vList, so both store the same source. The final blank entry has an empty
        /// key, which the send check treats as no source.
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
                new KeyValuePair<string, string>("", ""),
            };
        }

        /// <summary>
        /// Keys 1 to 3 are exactly the range SendListAndClose accepts.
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
        /// Code 0 is the default. The display text of the chosen entry also becomes
        /// stats.DelayDescription.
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

        private void CbxFabLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item is read as a string; any other item type leaves the branch empty.
            selectedFabLocation = cbxFabLocation.SelectedItem as string ?? string.Empty;
        }

        private void CbxSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is read first for the pair's key, with SelectedValue as a fallback. If
            // neither matches, stats keep their previous value; the priority and delay handlers
            // below work the same way.
            if (cbxSource.SelectedItem is KeyValuePair<string, string> selected)
                stats.ProjectSource = selected.Key;
            else if (cbxSource.SelectedValue is string value)
                stats.ProjectSource = value;
        }

        private void CbxJobPriority_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxJobPriority.SelectedItem is KeyValuePair<int, string> selected)
                stats.JobPriority = selected.Key;
            else if (cbxJobPriority.SelectedValue is int value)
                stats.JobPriority = value;
        }

        private void CbxDelayCode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // For example, picking entry 3 stores DelayCode 3 and DelayDescription Cancelled.
            if (cbxDelayCode.SelectedItem is KeyValuePair<int, string> selected)
            {
                stats.DelayCode = selected.Key;
                stats.DelayDescription = selected.Value;
            }
            else if (cbxDelayCode.SelectedValue is int code)
            {
                stats.DelayCode = code;
                // A code that is not in the list returns a default pair whose Value is null. Code
                // 9, for example, would store DelayDescription No Delay.
                var choice = GetDelayCodeChoices().FirstOrDefault(c => c.Key == code);
                stats.DelayDescription = choice.Value ?? "No Delay";
            }
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            btnOk.Selected = false;
            // OK sends a finished list; Send to Review sends the same data flagged for review.
            SendListAndClose(false);
        }

        private void BtnSendToReview_Click(object sender, EventArgs e)
        {
            btnSendToReview.Selected = false;
            SendListAndClose(true);
        }

        private void SendListAndClose(bool isReview)
        {
            // Checks run in a fixed order: source, priority, branch, then the file. The first
            // failure shows a message, focuses the matching control where there is one, and
            // returns without sending.
            if (string.IsNullOrWhiteSpace(stats.ProjectSource))
            {
                MsgBox.Show("Please select a Source before sending.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                cbxSource.Focus();
                return;
            }

            // Only 1, 2 or 3 are accepted, the keys offered by GetJobPriorityChoices.
            if (stats.JobPriority < 1 || stats.JobPriority > 3)
            {
                MsgBox.Show("Please select a valid Job Priority.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                cbxJobPriority.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedFabLocation))
            {
                MsgBox.Show("Please select a Fab Branch before sending.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                cbxFabLocation.Focus();
                return;
            }

            string vListFile = fileManager.prjFileName;
            // The list must exist on disk, because it is exported and copied before the upload.
            if (string.IsNullOrEmpty(vListFile) || !File.Exists(vListFile))
            {
                MsgBox.Show("The vList file could not be found.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            // The dialog closes with a true result only when SendToBranch returns true. A false
            // result or an exception leaves the dialog open so the user can retry; an exception is
            // logged.
            try
            {
                if (SendToBranch(vListFile, isReview))
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist_Revit, "Failed to snd to branch: " + ex.Message, true);
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            btnCancel.Selected = false;
            // Cancel closes with a false result and sends nothing.
            DialogResult = false;
            Close();
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered for data carrying the FileGroupDescriptor format, as virtual files
            // do, and for ordinary file drops. Anything else is refused.
            if (e.Data.GetDataPresent("FileGroupDescriptor") || e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // The drop handler fills stats from the dropped data. Label mode is then restored, so
            // any field the drop left empty appears as an edit box.
            outlookDropHandler.HandleDrop(e, stats);
            // The flag is set no matter which details the handler managed to extract.
            stats.EmailDraggedFromOutlook = true;
            groupDropZone.Visibility = Visibility.Collapsed;
            groupEmailStats.Visibility = Visibility.Visible;
            isManualEntryMode = false;
            UpdateEmailStatsUI();
        }

        private void DropZone_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Switches to manual entry: all four fields become edit boxes and the date box gets
            // focus with its text selected.
            groupDropZone.Visibility = Visibility.Collapsed;
            groupEmailStats.Visibility = Visibility.Visible;
            isManualEntryMode = true;
            if (!stats.dtEmailReceivedDate.HasValue)
                stats.dtEmailReceivedDate = DateTime.Now;
            UpdateEmailStatsUI();
            txtEmailReceivedEdit.Focus();
            txtEmailReceivedEdit.SelectAll();
        }

        private void UpdateEmailStatsUI()
        {
            // Shows each email field as either a label or an edit box. In manual mode every field
            // is editable. Otherwise a field is editable only while its value is empty or
            // whitespace, so missing details can still be typed.
            if (isManualEntryMode)
            {
                txtEmailReceived.Visibility = Visibility.Collapsed;
                txtEmailReceivedEdit.Visibility = Visibility.Visible;
                // The text is written month-first with a 12-hour clock. When focus leaves the box
                // it is read back with DateTime.TryParse, using the invariant culture as here.
                txtEmailReceivedEdit.Text = (stats.dtEmailReceivedDate ?? DateTime.Now).ToString("MM/dd/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);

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
                // For example, a drop that supplied a subject but no sender shows the subject as a
                // label and the sender as an empty edit box.
                bool isDateEmpty = !stats.dtEmailReceivedDate.HasValue;
                txtEmailReceived.Visibility = isDateEmpty ? Visibility.Collapsed : Visibility.Visible;
                txtEmailReceivedEdit.Visibility = isDateEmpty ? Visibility.Visible : Visibility.Collapsed;
                txtEmailReceived.Content = stats.EmailReceivedDateLocal;

                bool isSubjectEmpty = string.IsNullOrWhiteSpace(stats.EmailSubject);
                txtEmailSubject.Visibility = isSubjectEmpty ? Visibility.Collapsed : Visibility.Visible;
                txtEmailSubjectEdit.Visibility = isSubjectEmpty ? Visibility.Visible : Visibility.Collapsed;
                txtEmailSubject.Content = stats.EmailSubject ?? string.Empty;

                bool isSenderEmpty = string.IsNullOrWhiteSpace(stats.EmailSenderName);
                txtEmailSender.Visibility = isSenderEmpty ? Visibility.Collapsed : Visibility.Visible;
                txtEmailSenderEdit.Visibility = isSenderEmpty ? Visibility.Visible : Visibility.Collapsed;
                txtEmailSender.Content = stats.EmailSenderName ?? string.Empty;

                bool isAddressEmpty = string.IsNullOrWhiteSpace(stats.EmailSenderAddress);
                txtEmailAddress.Visibility = isAddressEmpty ? Visibility.Collapsed : Visibility.Visible;
                txtEmailAddressEdit.Visibility = isAddressEmpty ? Visibility.Visible : Visibility.Collapsed;
                txtEmailAddress.Content = stats.EmailSenderAddress ?? string.Empty;
            }
        }

        private void TxtEmailReceived_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking a label swaps it for its edit box with the text selected; the next three
            // handlers do the same for their fields. The matching LostFocus handler swaps back
            // once a value exists.
            txtEmailReceived.Visibility = Visibility.Collapsed;
            txtEmailReceivedEdit.Visibility = Visibility.Visible;
            txtEmailReceivedEdit.Focus();
            txtEmailReceivedEdit.SelectAll();
        }

        private void TxtEmailSubject_MouseDown(object sender, MouseButtonEventArgs e)
        {
            txtEmailSubject.Visibility = Visibility.Collapsed;
            txtEmailSubjectEdit.Visibility = Visibility.Visible;
            txtEmailSubjectEdit.Focus();
            txtEmailSubjectEdit.SelectAll();
        }

        private void TxtEmailSender_MouseDown(object sender, MouseButtonEventArgs e)
        {
            txtEmailSender.Visibility = Visibility.Collapsed;
            txtEmailSenderEdit.Visibility = Visibility.Visible;
            txtEmailSenderEdit.Focus();
            txtEmailSenderEdit.SelectAll();
        }

        private void TxtEmailAddress_MouseDown(object sender, MouseButtonEventArgs e)
        {
            txtEmailAddress.Visibility = Visibility.Collapsed;
            txtEmailAddressEdit.Visibility = Visibility.Visible;
            txtEmailAddressEdit.Focus();
            txtEmailAddressEdit.SelectAll();
        }

        private void TxtEmailReceivedEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that does not parse leaves the stored date unchanged. A parsed value has no
            // zone, so ToUniversalTime treats it as local. On a machine at UTC-5, for example, a
            // typed 9:00 AM is stored as 2:00 PM UTC.
            if (DateTime.TryParse(txtEmailReceivedEdit.Text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                stats.dtEmailReceivedDate = parsedDate.ToUniversalTime();

            // Outside manual mode, the box turns back into a label only when a date is stored. In
            // manual mode it stays editable.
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

        private void TxtEmailSubjectEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            // The text is stored as typed, even when empty, so clearing the box clears the
            // subject. Outside manual mode the label returns only for a non-blank value.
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

        private void TxtEmailSenderEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same pattern as the subject, applied to the sender name.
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

        private void TxtEmailAddressEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same pattern as the subject, applied to the sender address.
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
        /// Exports the exchange file, closes the project, then uploads three files with a JSON
        /// request and records the stats on an OK status. Expected failures show a message and
        /// return false. Exceptions from writing the request or from the upload call reach
        /// SendListAndClose.
        /// </summary>
        private bool SendToBranch(string vListFile, bool isReview)
        {
            // The exchange file is expected beside the list with only the extension changed, so a
            // list at C:\Jobs\1234.vl is looked for as C:\Jobs\1234.lanvozo. A non-zero export result
            // or a missing file stops the send before anything is uploaded.
            string lanvozoFile = Path.ChangeExtension(vListFile, ".lanvozo");
            if (LANVOZO.ImportExport.export(vListFile, "") != 0 || !File.Exists(lanvozoFile))
            {
                MsgBox.Show("LANVOZO export failed - nothing was sent to the branch.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                fileManager.closeProject();
                return false;
            }

            // The project is closed before the list file is copied, and it is also closed on the
            // failed-export path above.
            fileManager.closeProject();
            string vListCopy;
            try
            {
                // The copy keeps its file name but goes to the temp folder. Any file already there
                // is removed first, and the copy is deleted again after the upload whether or not
                // it succeeds.
                vListCopy = Path.Combine(Path.GetTempPath(), Path.GetFileName(vListFile));
                if (File.Exists(vListCopy))
                    File.Delete(vListCopy);
                File.Copy(vListFile, vListCopy, true);
            }
            catch (Exception ex)
            {
                MsgBox.Show("Unable to prepare the list for sending: " + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return false;
            }

            CYNOTORBranch.BranchVFS = selectedFabLocation;
            CYNOTORBranch.BranchVFS = selectedFabLocation;

            // A normal send strips a leading REVIEW prefix, ignoring case, and stores the stripped
            // subject back in stats. For example, REVIEW Job 12 is sent as LIST COMPLETE Job 12,
            // while a review send of Job 12 goes out as REVIEW Job 12.
            if (!isReview && !string.IsNullOrEmpty(stats.EmailSubject)
                && stats.EmailSubject.StartsWith("REVIEW ", StringComparison.OrdinalIgnoreCase))
            {
                stats.EmailSubject = stats.EmailSubject.Substring("REVIEW ".Length);
            }
            string sendSubject = (isReview ? "REVIEW " : "LIST COMPLETE ") + (stats.EmailSubject ?? string.Empty).Trim();

            // getUserName is called again here, so it may change the stats URL again before
            // sendCentral uses it.
            var request = new
            {
                branch = selectedFabLocation,
                subject = sendSubject,
                notes = txtBranchNotes.Text ?? string.Empty,
                projectName = vListData.table.project?.ProjectName ?? string.Empty,
                projectNumber = vListData.table.project?.ProjectNumber ?? string.Empty,
                userName = getUserName(),
                isReview = isReview
            };

            // The request is written under a fixed name in the temp folder, so each send
            // overwrites the previous request file.
            string requestFile = Path.Combine(Path.GetTempPath(), "central.json");
            File.WriteAllText(requestFile, JsonConvert.SerializeObject(request, Formatting.Indented));

            // The keys name each file in the upload.
            var fileMap = new Dictionary<string, string>
            {
                ["request"] = requestFile,
                ["vlist"] = vListCopy,
                ["lanvozo"] = lanvozoFile
            };

            string response;
            HttpStatusCode code;
            try
            {
                response = Network.postFiles(configCommon.DigitalSolutionsCentralSendMail, out code, fileMap);
            }
            finally
            {
                if (File.Exists(vListCopy))
                    File.Delete(vListCopy);
            }
            // Any status other than 200 OK is treated as failure. The body is read as a validation
            // error: each message under errors is added on its own indented line, or the top-level
            // message is used when errors is null. If the body cannot be read, a warning is logged
            // and the generic message is shown alone.
            if (code != HttpStatusCode.OK)
            {
                string errorMessage = "Unable to send the list to " + selectedFabLocation + ".";
                try
                {
                    ValidationErrorResponse error = JsonConvert.DeserializeObject<ValidationErrorResponse>(response);
                    if (error?.errors != null)
                    {
                        foreach (var fieldErrors in error.errors)
                        {
                            foreach (string msg in fieldErrors.Value)
                                errorMessage += Environment.NewLine + "  - " + msg;
                        }
                    }
                    else if (!string.IsNullOrEmpty(error?.message))
                    {
                        errorMessage += Environment.NewLine + error.message;
                    }
                }
                catch (Exception ex)
                {
                    log.warn(log.eApp.vlist_Revit, "Failed to deserialize send-to-branch response: " + ex.Message);
                }
                MsgBox.Show(errorMessage, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            // The review flag and stats type are set, and the stats sent, only after a successful
            // upload. sendCentral gets the original list path, not the temp copy.
            log.info(log.eApp.vlist_Revit, "List sent to branch " + selectedFabLocation + " (" + sendSubject + ")");
            stats.CentralReview = isReview;
            stats.StatsType = isReview ? "CentralReview" : "Central";
            stats.sendCentral(vListFile);
            return true;
        }
    }
}
