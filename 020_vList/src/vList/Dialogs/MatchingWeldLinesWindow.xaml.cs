/*
 * Lets the user pick a group of weld, thread or hanger lines that share a fingerprint and merge
 * them into one named typical line. The constructor loads the groups through LoadMatches and
 * stores in HasMatches whether any were found, which callers can read before showing the window.
 * Apply asks for a name through PromptForName and asks the user to confirm. It then calls the
 * CombineLineGroup method for the group's line type, runs that type's validation and reloads the
 * list. The window closes once no groups remain. MatchGroup and MatchLine are the list items, and
 * MatchGroup builds its own display text, querying hanger parts from the database when it is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using BelsaVia;
using ZenbeRel;
using vListData;
using vListUtils;

namespace vList.Dialogs
{
    public partial class MatchingWeldLinesWindow : Window
    {
        /// <summary>
        /// True when the first load found at least one group; it is set once in the constructor and
        /// later refreshes do not update it.
        /// </summary>
        public bool HasMatches { get; private set; }

        public MatchingWeldLinesWindow()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");
            
            btnClose.Click += BtnClose_Click;
            btnRefresh.Click += BtnRefresh_Click;
            btnApply.Click += BtnApply_Click;
            
            // Subscribe to localization changes
            res.localizationEvent += localize;
            // Pairs with the subscription above: the Closed handler detaches localize so the event
            // no longer calls it on a closed window.
            Closed += MatchingWeldLinesWindow_Closed;
            
            // Load initial localization
            localize();
            
            // LoadMatches returns 1 or 0 rather than a real count, so this is true exactly when at
            // least one group was listed; on 0 it has already shown its own message.
            HasMatches = LoadMatches() > 0;
        }

        private void MatchingWeldLinesWindow_Closed(object? sender, EventArgs e)
        {
            // Unsubscribe when window closes
            res.localizationEvent -= localize;
        }

        /// <summary>
        /// The name argument is not used; it lets the method match the localization event's handler
        /// signature while still being callable with no argument.
        /// </summary>
        private void localize(string name = "")
        {
            Title = res.Str("Create Typical weld lines, thread lines or hangers");
            lblInstructions.Text = res.Str("Select a group of matching weld lines, thread lines or hangers to combine");
            btnRefresh.Content = res.Str("Refresh");
            btnApply.Content = res.Str("Apply");
            btnClose.Content = res.Str("Close");
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            int matches = LoadMatches();
            // A refresh that finds nothing, or fails, closes the window because there is nothing
            // left to apply.
            if (matches <= 0)
            {
                this.Close();
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (lstMatches.SelectedItem == null)
            {
                MsgBox.Show(res.Str("Please select a matching group to apply."));
                return;
            }

            try
            {
                // List items are the MatchGroup objects built by LoadMatches; a group without
                // lines is ignored without any message.
                var selectedGroup = lstMatches.SelectedItem as MatchGroup;
                if (selectedGroup == null || selectedGroup.Lines.Count == 0)
                {
                    return;
                }

                // Prompt for typical name
                string currentName = string.Empty;
                // currentName is empty, so the prompt collapses its current-name row. The label
                // and title are set after construction because the prompt's own localize has
                // already written its schedule-name texts and would otherwise show them.
                var promptDialog = new PromptForName(ref currentName);
                promptDialog.lblNew.Text = res.Str("Typical line name");
                promptDialog.Title = res.Str("New Typical Line");
                promptDialog.ShowDialog();

                // NewName stays empty when the user cancels or closes the prompt another way,
                // which leads to the cancellation message below.
                string typicalName = promptDialog.NewName?.Trim();
                if (string.IsNullOrWhiteSpace(typicalName))
                {
                    MsgBox.Show(res.Str("No typical name entered. Operation cancelled."));
                    return;
                }

                // Get line GIDs from the selected group
                var lineGids = selectedGroup.Lines.Select(l => l.LineGid).ToList();
                var lineNames = string.Join(", ", selectedGroup.Lines.Select(l => l.LineName));
                // Maps the fixed LineType value to a localized lower-case word for the messages;
                // any value other than Weld or Thread falls through to hanger.
                string lineTypeKey = selectedGroup.LineType == "Weld" ? res.Str("weld") : 
                                     selectedGroup.LineType == "Thread" ? res.Str("thread") : res.Str("hanger");

                // Confirm with user
                var confirmMessage = string.Format(res.Str("Combine {0} {1} lines?"), selectedGroup.Lines.Count, lineTypeKey) + "\n\n" +
                    lineNames + "\n\n" +
                    string.Format(res.Str("into one typical line named: '{0}'"), typicalName);
                    
                // A Yes/No answer is needed here, so the WPF MessageBox is used, owned by this
                // window.
                var result = MessageBox.Show(this, confirmMessage, res.Str("Apply Typical"), 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                    
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // Call the appropriate combine method
                bool success = false;
                string errors = string.Empty;

                // Each line type has its own combine and validation routine, and validation runs
                // after combining whether it succeeded or not. A LineType matching none of the
                // three leaves success false and errors empty.
                if (selectedGroup.LineType == "Weld")
                {
                    success = TypicalWeld.CombineLineGroup(lineGids, typicalName, out errors);
                    Validate.validateWeldLines();
                }
                else if (selectedGroup.LineType == "Thread")
                {
                    success = TypicalThread.CombineLineGroup(lineGids, typicalName, out errors);
                    Validate.validateThreadLines();
                }
                else if (selectedGroup.LineType == "Hanger")
                {
                    success = TypicalHanger.CombineLineGroup(lineGids, typicalName, out errors);
                    Validate.validateHangerLines();
                }

                if (success)
                {
                    MsgBox.Show(string.Format(res.Str("Applied typical '{0}' to {1} matching {2} lines."), 
                        typicalName, selectedGroup.Lines.Count, lineTypeKey));
                    
                    // Refresh the list to show remaining matches
                    int matches = LoadMatches();
                    if (matches <= 0)
                    {
                        this.Close();
                    }
                }
                else
                {
                    MsgBox.Show(res.Str("Failed to combine lines:") + " " + errors);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the prompt, the combine or the reload ends here, and the
                // window stays open.
                MsgBox.Show(res.Str("Error applying typical:") + " " + ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Queries all three line types, groups each table's rows by its fingerprint column and
        /// binds the groups to lstMatches, largest first and then by type name. It returns 1 when
        /// at least one group was bound and 0 when none were found or an error occurred, showing a
        /// message in both of those cases. Example: weld fingerprints A, A, B and hanger
        /// fingerprints C, C, C give C(3), A(2), B(1). Each table is grouped on its own, so the
        /// same fingerprint in two types makes two groups.
        /// </summary>
        private int LoadMatches()
        {
            try
            {
                var weldMatches = TypicalWeld.GetMatchingLines();
                var threadMatches = TypicalThread.GetMatchingLines();
                var hangerMatches = TypicalHanger.GetMatchingLines();

                var allGroups = new List<MatchGroup>();

                // Add weld groups
                if (weldMatches != null && weldMatches.Rows.Count > 0)
                {
                    // No minimum group size is applied here, so every fingerprint returned becomes
                    // a group, and MatchCount equals its row count.
                    var weldGroups = weldMatches.AsEnumerable()
                        .GroupBy(r => r.Field<string>("fingerprint"))
                        .ToList();

                    foreach (var g in weldGroups)
                    {
                        var group = new MatchGroup
                        {
                            MatchCount = g.Count(),
                            LineType = "Weld",
                            Lines = new List<MatchLine>()
                        };

                        foreach (var row in g)
                        {
                            var lineGid = row.Field<string>("line_gid");
                            var lineName = row.Field<string>("line_name");
                            var length = Convert.ToDouble(row["length"]);
                            
                            group.Lines.Add(new MatchLine
                            {
                                LineGid = lineGid,
                                LineName = lineName,
                                Length = length
                            });
                        }
                        allGroups.Add(group);
                    }
                }

                // Add thread groups
                if (threadMatches != null && threadMatches.Rows.Count > 0)
                {
                    var threadGroups = threadMatches.AsEnumerable()
                        .GroupBy(r => r.Field<string>("fingerprint"))
                        .ToList();

                    foreach (var g in threadGroups)
                    {
                        var group = new MatchGroup
                        {
                            MatchCount = g.Count(),
                            LineType = "Thread",
                            Lines = new List<MatchLine>()
                        };

                        foreach (var row in g)
                        {
                            var lineGid = row.Field<string>("line_gid");
                            var lineName = row.Field<string>("line_name");
                            var length = Convert.ToDouble(row["length"]);
                            
                            group.Lines.Add(new MatchLine
                            {
                                LineGid = lineGid,
                                LineName = lineName,
                                Length = length
                            });
                        }
                        allGroups.Add(group);
                    }
                }

                // Add hanger groups
                if (hangerMatches != null && hangerMatches.Rows.Count > 0)
                {
                    var hangerGroups = hangerMatches.AsEnumerable()
                        .GroupBy(r => r.Field<string>("fingerprint"))
                        .ToList();

                    foreach (var g in hangerGroups)
                    {
                        var group = new MatchGroup
                        {
                            MatchCount = g.Count(),
                            LineType = "Hanger",
                            Lines = new List<MatchLine>()
                        };

                        foreach (var row in g)
                        {
                            var lineGid = row.Field<string>("line_gid");
                            var lineName = row.Field<string>("line_name");
                            
                            group.Lines.Add(new MatchLine
                            {
                                LineGid = lineGid,
                                LineName = lineName,
                                Length = 0 // Hangers don't have single line_length
                            });
                        }
                        allGroups.Add(group);
                    }
                }

                if (allGroups.Count == 0)
                {
                    MsgBox.Show(res.Str("No matching weld, thread, or hanger lines found."));
                    // Clearing ItemsSource removes groups left over from a previous load.
                    this.lstMatches.ItemsSource = null;
                    return 0;
                }

                // ThenBy compares the LineType strings alphabetically, so groups of equal size
                // appear in the order Hanger, Thread, Weld.
                this.lstMatches.ItemsSource = allGroups
                    .OrderByDescending(g => g.MatchCount)
                    .ThenBy(g => g.LineType)
                    .ToList();
                    
                return 1;
            }
            catch (Exception ex)
            {
                MsgBox.Show(res.Str("Error loading matches:") + " " + ex.Message);
                return 0;
            }
        }
    }

    /// <summary>
    /// One fingerprint group of a single line type, holding the lines it contains and building the
    /// text shown for it.
    /// </summary>
    public class MatchGroup
    {
        /// <summary>
        /// Built from the group's row count, so it equals Lines.Count when LoadMatches creates the
        /// group.
        /// </summary>
        public int MatchCount { get; set; }
        public string LineType { get; set; }
        public List<MatchLine> Lines { get; set; }

        public string DisplayText
        {
            get
            {
                // Without lines there is no length or part to describe, so only the count and type
                // are shown.
                if (Lines == null || Lines.Count == 0)
                    return string.Format(res.Str("{0} matching {1} lines"), MatchCount, res.Str(LineType));
                
                // Hangers don't have single length values
                if (LineType == "Hanger")
                {
                    // Get part lengths from database
                    var firstLine = Lines.First();
                    // Single quotes are doubled before the GID is placed inside the SQL string
                    // literal. Only the first line's parts are read, so the text describes the
                    // whole group by its first hanger.
                    var lineGid = firstLine.LineGid?.Replace("'", "''");
                    var sql = $@"
                        SELECT hp.length, sc.type_code, c.component_type,
						iif(c.component_type==0,sc.name,c.name) as part_name
                        FROM HangerParts hp
                        LEFT JOIN components c ON c.gid = hp.component_gid
                        LEFT JOIN subcategory sc ON sc.gid = c.subcategory_gid
                        WHERE hp.hanger_line_gid = '{lineGid}' 
                          AND hp.deleted_at IS NULL
                          AND hp.length > 0
                        ORDER BY hp.id";
                    
                    // This query runs every time DisplayText is read.
                    var dt = SqlUtils.read(sql);
                    var parts = new List<string>();
                    
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        double partLength = Convert.ToDouble(row["length"]);
                        string partType = row["part_name"] as string ?? string.Empty;
						
						// Any part name containing ATR is cut down to that text, so parts whose
						// full names differ can merge into one entry in the duplicate check below.
						if (partType.Contains("ATR")) partType = "ATR";

						
                        if (partLength > 0)
                        {
                            string partLengthText = convert.DoubleToFeetString(partLength);
                            string part = $"{partLengthText} {partType}";
                            // Parts with the same formatted length and name are listed once, in
                            // the query's id order.
                            if (!parts.Contains(part))
								parts.Add(part);
                        }
                    }
                    
                    string text = string.Format(res.Str("{0} matching {1} lines"), MatchCount, res.Str(LineType));
                    if (parts.Count > 0)
                    {
                        text += $" ({string.Join(", ", parts)})";
                    }
                    return text;
                }
                
                // Format length from feet to FtIn string for weld and thread lines
                string formattedLength = convert.DoubleToFeetString(Lines.First().Length);
                
                return string.Format(res.Str("{0} matching {1} lines ({2})"), MatchCount, res.Str(LineType), formattedLength);
            }
        }

        public string LinesDetail
        {
            get
            {
                if (Lines == null || Lines.Count == 0)
                    return string.Empty;

                // One indented, bulleted line name per row, joined by newlines.
                return string.Join("\n", Lines.Select(l => "  • " + l.LineName));
            }
        }
    }

    /// <summary>
    /// One line in a group; LoadMatches sets Length to 0 for hangers.
    /// </summary>
    public class MatchLine
    {
        public string LineGid { get; set; }
        public string LineName { get; set; }
        public double Length { get; set; }
    }


}
