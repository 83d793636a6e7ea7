/*
 * Shows groups of weld, thread and hanger lines whose rows share a fingerprint, and lets the user
 * merge one chosen group into a new typical line. LoadMatches reads the matching rows for all
 * three line kinds, builds MatchGroup objects holding MatchLine entries, and binds them in sorted
 * order to the list. It runs in the constructor, on Refresh and after every successful Apply.
 * Apply asks for a name through PromptForName and confirms it, then passes the group's line gids
 * to the combine call for that line kind, revalidates that kind and reloads. Whenever a reload
 * finds nothing, the window closes itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Data;

namespace vList.Dialogs
{
    /// <summary>
    /// Dialog to display matching weld lines and allow combining them into typical lines
    /// </summary>
    public partial class MatchingWeldLinesWindow : System.Windows.Window
    {
        /// <summary>
        /// True when the load in the constructor found at least one group; later reloads do not
        /// update it, so it describes only the state at construction.
        /// </summary>
        public bool HasMatches { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public MatchingWeldLinesWindow()
        {
            InitializeComponent();

            // Set custom icon
            Icon = ZenbeRel.res.imageSourceIcon("viking1");

            // Wire up event handlers
            btnClose.Click += BtnClose_Click;
            btnRefresh.Click += BtnRefresh_Click;
            btnApply.Click += BtnApply_Click;
            // Subscribed here and removed in the Closed handler, so localize reruns on a language
            // change only while the window is open.
            ZenbeRel.res.localizationEvent += localize;
            Closed += MatchingWeldLinesWindow_Closed;

            // Localize the window
            localize();

            // Load matching lines
            HasMatches = LoadMatches() > 0;
        }

        private void MatchingWeldLinesWindow_Closed(object sender, EventArgs e)
        {
            ZenbeRel.res.localizationEvent -= localize;
        }

        /// <summary>
        /// The string parameter is not used here; it lets the method be attached to the
        /// localization event, which passes a string, and still be called with no argument.
        /// </summary>
        private void localize(string name = "")
        {
            Title = ZenbeRel.res.Str("Create Typical weld lines, thread lines or hangers");
            lblInstructions.Text = ZenbeRel.res.Str("Select a group of matching weld lines, thread lines or hangers to combine");
            btnRefresh.Content = ZenbeRel.res.Str("Refresh");
            btnApply.Content = ZenbeRel.res.Str("Apply");
            btnClose.Content = ZenbeRel.res.Str("Close");
        }

        private void BtnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // If no groups remain, LoadMatches has already shown its message, so the window just
            // closes; a load error also returns 0 and closes it.
            if (LoadMatches() <= 0)
            {
                Close();
            }
        }

        private void BtnApply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With nothing selected there is no group to combine, so the user is told and nothing
            // changes.
            if (lstMatches.SelectedItem == null)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Please select a matching group to apply."),
                          System.Windows.Forms.MessageBoxButtons.OK,
                          System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            try
            {
                var selectedGroup = lstMatches.SelectedItem as MatchGroup;
                // A selected item that is not a MatchGroup, or a group with no lines, is ignored
                // without any message.
                if (selectedGroup == null || selectedGroup.Lines.Count == 0)
                {
                    return;
                }

                // Prompt for new typical name
                string newName = string.Empty;
                // The name passed in is empty, so the prompt hides its current-name row and
                // focuses the new-name box; the label and title are overwritten after construction
                // because the prompt's own localize sets schedule-name text.
                PromptForName promptDlg = new PromptForName(ref newName);
                promptDlg.lblNew.Text = ZenbeRel.res.Str("Typical line name");
                promptDlg.Title = ZenbeRel.res.Str("New Typical Line");
                promptDlg.ShowDialog();

                // NewName stays empty when the prompt is cancelled or closed without OK or Enter,
                // and the whitespace check below treats that as a cancel.
                newName = promptDlg.NewName?.Trim();

                if (string.IsNullOrWhiteSpace(newName))
                {
                    BelsaVia.MsgBox.Show(ZenbeRel.res.Str("No typical name entered. Operation cancelled."),
                              System.Windows.Forms.MessageBoxButtons.OK,
                              System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }

                // Get line GIDs from selected group
                var lineGids = selectedGroup.Lines.Select(l => l.LineGid).ToList();
                var lineNames = string.Join(", ", selectedGroup.Lines.Select(l => l.LineName));
                // Any LineType other than Weld or Thread gets the hanger wording.
                string lineTypeDisplay = selectedGroup.LineType == "Weld" ? ZenbeRel.res.Str("weld") :
                                         (selectedGroup.LineType == "Thread" ? ZenbeRel.res.Str("thread") : ZenbeRel.res.Str("hanger"));

                // Confirm with user
                string confirmMessage = string.Format(ZenbeRel.res.Str("Combine {0} {1} lines?"),
                                                    selectedGroup.Lines.Count, lineTypeDisplay) +
                                       "\n\n" + lineNames + "\n\n" +
                                       string.Format(ZenbeRel.res.Str("into one typical line named: '{0}'"), newName);
                // The confirmation lists every line name in the group; in the untranslated text,
                // three weld lines A, B and C give 'Combine 3 weld lines?', then 'A, B, C', then
                // the new typical name.
                var result = System.Windows.MessageBox.Show(this, confirmMessage,
                                            ZenbeRel.res.Str("Apply Typical"),
                                            System.Windows.MessageBoxButton.YesNo,
                                            System.Windows.MessageBoxImage.Question);

                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                // Apply the combination
                bool successfully = false;
                string errorMessage = string.Empty;

                // Each line kind has its own combine and validate pair, and validation runs after
                // the combine whether or not it succeeded; a LineType outside the three known
                // values leaves successfully false with an empty error message.
                if (selectedGroup.LineType == "Weld")
                {
                    successfully = vListData.TypicalWeld.CombineLineGroup(lineGids, newName, out errorMessage);
                    vListData.Validate.validateWeldLines();
                }
                else if (selectedGroup.LineType == "Thread")
                {
                    successfully = vListData.TypicalThread.CombineLineGroup(lineGids, newName, out errorMessage);
                    vListData.Validate.validateThreadLines();
                } else if (selectedGroup.LineType == "Hanger")
                {
                    successfully = vListData.TypicalHanger.CombineLineGroup(lineGids, newName, out errorMessage);
                    vListData.Validate.validateHangerLines();
                }

                if (successfully)
                {
                    BelsaVia.MsgBox.Show(string.Format(ZenbeRel.res.Str("Applied typical '{0}' to {1} matching {2} lines."),
                                            newName, selectedGroup.Lines.Count, lineTypeDisplay),
                              System.Windows.Forms.MessageBoxButtons.OK,
                              System.Windows.Forms.MessageBoxIcon.Asterisk);

                    // Refresh the list to show remaining matches
                    if (LoadMatches() <= 0)
                    {
                        Close(); // No more matches to show
                    }
                }
                else
                {
                    // errorMessage is whatever the combine call returned through its out
                    // parameter.
                    BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Failed to combine lines:") + " " + errorMessage,
                              System.Windows.Forms.MessageBoxButtons.OK,
                              System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the combine or validation calls are reported here rather
                // than escaping the click handler.
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Error applying typical:") + " " + ex.Message,
                          System.Windows.Forms.MessageBoxButtons.OK,
                          System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Load and display matching weld, thread and hanger lines grouped by fingerprint
        /// </summary>
        /// <returns>Returns 1 if matches are present, otherwise 0</returns>
        private int LoadMatches()
        {
            // All three queries run before any grouping, so an exception in any of them skips the
            // whole load; the catch below reports it and returns 0, and the list keeps its current
            // items.
            try
            {
                var weldMatches = vListData.TypicalWeld.GetMatchingLines();
                var threadMatches = vListData.TypicalThread.GetMatchingLines();
                var hangerMatches = vListData.TypicalHanger.GetMatchingLines();
                var allMatchGroups = new List<MatchGroup>();

                // Process weld lines
                if (weldMatches != null && weldMatches.Rows.Count > 0)
                {
                    // Rows are grouped by their fingerprint string, so each distinct value becomes
                    // one MatchGroup; rows with a null fingerprint also form one group together.
                    var weldGroups = weldMatches.AsEnumerable()
                                                .GroupBy(r => r.Field<string>("fingerprint"));

                    foreach (var group in weldGroups)
                    {
                        // MatchCount is the number of rows in the group, e.g. four rows sharing a
                        // fingerprint give MatchCount 4 and four MatchLine entries.
                        var matchGroup = new MatchGroup
                        {
                            MatchCount = group.Count(),
                            LineType = "Weld",
                            Lines = new List<MatchLine>()
                        };

                        foreach (var row in group)
                        {
                            // The length column must convert to double; a DBNull value throws, and
                            // the whole load ends in the catch block.
                            var line = new MatchLine
                            {
                                LineGid = row.Field<string>("line_gid"),
                                LineName = row.Field<string>("line_name"),
                                Length = Convert.ToDouble(row["length"])
                            };

                            matchGroup.Lines.Add(line);
                        }

                        allMatchGroups.Add(matchGroup);
                    }
                }

                // Process thread lines
                if (threadMatches != null && threadMatches.Rows.Count > 0)
                {
                    // Same grouping as for welds, tagged Thread.
                    var threadGroups = threadMatches.AsEnumerable()
                                                    .GroupBy(r => r.Field<string>("fingerprint"));

                    foreach (var group in threadGroups)
                    {
                        var matchGroup = new MatchGroup
                        {
                            MatchCount = group.Count(),
                            LineType = "Thread",
                            Lines = new List<MatchLine>()
                        };

                        foreach (var row in group)
                        {
                            var line = new MatchLine
                            {
                                LineGid = row.Field<string>("line_gid"),
                                LineName = row.Field<string>("line_name"),
                                Length = Convert.ToDouble(row["length"])
                            };

                            matchGroup.Lines.Add(line);
                        }

                        allMatchGroups.Add(matchGroup);
                    }
                }

                // Process hanger lines
                if (hangerMatches != null && hangerMatches.Rows.Count > 0)
                {
                    var hangerGroups = hangerMatches.AsEnumerable()
                                                    .GroupBy(r => r.Field<string>("fingerprint"));

                    foreach (var group in hangerGroups)
                    {
                        var matchGroup = new MatchGroup
                        {
                            MatchCount = group.Count(),
                            LineType = "Hanger",
                            Lines = new List<MatchLine>()
                        };

                        foreach (var row in group)
                        {
                            // Hanger rows carry no length, so 0 is stored; DisplayText instead
                            // lists part lengths read from the database.
                            var line = new MatchLine
                            {
                                LineGid = row.Field<string>("line_gid"),
                                LineName = row.Field<string>("line_name"),
                                Length = 0
                            };

                            matchGroup.Lines.Add(line);
                        }

                        allMatchGroups.Add(matchGroup);
                    }
                }

                if (allMatchGroups.Count == 0)
                {
                    BelsaVia.MsgBox.Show(ZenbeRel.res.Str("No matching weld, thread, or hanger lines found."),
                              System.Windows.Forms.MessageBoxButtons.OK,
                              System.Windows.Forms.MessageBoxIcon.Asterisk);
                    // Clearing ItemsSource removes groups left from an earlier load, such as the
                    // one just combined.
                    lstMatches.ItemsSource = null;
                    return 0;
                }

                // Larger groups come first and ties sort by LineType text, e.g. weld 3, thread 3
                // and hanger 2 give Thread, Weld, Hanger.
                lstMatches.ItemsSource = allMatchGroups.OrderByDescending(g => g.MatchCount)
                                                        .ThenBy(g => g.LineType)
                                                        .ToList();
                // The return is 1, not the group count; callers only compare it with zero.
                return 1;
            }
            catch (Exception ex)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Error loading matches:") + " " + ex.Message,
                          System.Windows.Forms.MessageBoxButtons.OK,
                          System.Windows.Forms.MessageBoxIcon.Asterisk);
                return 0;
            }
        }
    }

    /// <summary>
    /// Represents a group of matching lines
    /// </summary>
    public class MatchGroup
    {
        /// <summary>
        /// Set from the group's row count; DisplayText shows this value rather than Lines.Count.
        /// </summary>
        public int MatchCount { get; set; }
        /// <summary>
        /// Holds one of the literal strings Weld, Thread or Hanger, which are compared directly
        /// elsewhere and also passed through localization for display.
        /// </summary>
        public string LineType { get; set; }
        public List<MatchLine> Lines { get; set; }

        /// <summary>
        /// Recomputed on every read; for hangers each read runs a database query.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (Lines == null || Lines.Count == 0)
                    return string.Format(ZenbeRel.res.Str("{0} matching {1} lines"), MatchCount, ZenbeRel.res.Str(LineType));

                if (LineType == "Hanger")
                {
                    // Only the first hanger in the group is queried for parts; single quotes in
                    // its gid are doubled so it fits inside the SQL string literal.
                    var firstHangerGid = Lines.First().LineGid?.Replace("'", "''");
                    var hangerPartsQuery = $@"
                        SELECT hp.length, sc.type_code, c.component_type,
						iif(c.component_type==0,sc.name,c.name) as part_name
                        FROM HangerParts hp
                        LEFT JOIN components c ON c.gid = hp.component_gid
                        LEFT JOIN subcategory sc ON sc.gid = c.subcategory_gid
                        WHERE hp.hanger_line_gid = '{firstHangerGid}' 
                          AND hp.deleted_at IS NULL
                          AND hp.length > 0
                        ORDER BY hp.id";

                    // Rows arrive in HangerParts id order, which sets the order of the listed
                    // parts.
                    var partsTable = vListData.SqlUtils.read(hangerPartsQuery);
                    var partsList = new List<string>();

                    foreach (DataRow row in partsTable.Rows)
                    {
                        double length = Convert.ToDouble(row["length"]);
                        string partName = row["part_name"] as string ?? string.Empty;
                        // Any part name that contains ATR is shortened to exactly that text.
                        if (partName.Contains("ATR"))
                        {
                            partName = "ATR";
                        }
                        if (length > 0)
                        {
                            string fmt = vListUtils.convert.DoubleToFeetString(length, false);
                            string entry = fmt + " " + partName;
                            // Each length-and-name entry appears once, e.g. two parts with the
                            // same length and name add a single entry.
                            if (!partsList.Contains(entry))
                                partsList.Add(entry);
                        }
                    }

                    string display = string.Format(ZenbeRel.res.Str("{0} matching {1} lines"), MatchCount, ZenbeRel.res.Str(LineType));
                    // When no parts qualify, the text is just the count and type, with no
                    // parentheses.
                    if (partsList.Count > 0)
                    {
                        display += " (" + string.Join(", ", partsList) + ")";
                    }

                    return display;
                }
                else
                {
                    // Weld and thread groups show the first line's length, formatted by
                    // DoubleToFeetString.
                    var firstLine = Lines.First();
                    string lengthDisplayString = vListUtils.convert.DoubleToFeetString(firstLine.Length, false);
                    return string.Format(ZenbeRel.res.Str("{0} matching {1} lines ({2})"), MatchCount, ZenbeRel.res.Str(LineType), lengthDisplayString);
                }
            }
        }

        public string LinesDetail
        {
            get
            {
                if (Lines == null || Lines.Count == 0)
                    return string.Empty;

                // Produces one indented, bulleted line per line name, joined with newlines.
                return string.Join("\n", Lines.Select(l => "  • " + l.LineName));
            }
        }
    }

    /// <summary>
    /// Represents an individual line
    /// </summary>
    public class MatchLine
    {
        public string LineGid { get; set; }
        public string LineName { get; set; }
        public double Length { get; set; }
    }
}
