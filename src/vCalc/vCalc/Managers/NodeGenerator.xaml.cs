/*
 * Renumbers hydraulic nodes along the calculated flow paths, using the prefixes and starting
 * numbers bound through ngo. Create reads node names and reruns the calculation without peak. It
 * then reads the simple pipes and builds paths, and runRename walks every path's pipes in flow
 * direction, naming nodes in the order they are first reached. setup resets the shared lookup,
 * handled set and rename map before the walk. getAvailable moves any unhandled node that already
 * owns a wanted name onto an unused-prefix name. The collected names are then written back and
 * propagated.
 */
using Autodesk.Revit.UI;  //needs explicit referring to make sure this isn't ambiguous at build time
using ControlLib;
using RevitCmdNameSpace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZenbeRel;
using vCalcData;
using static vCalc.Calculations.hydraulicCalculation;
using TextBox = System.Windows.Controls.TextBox;

namespace vCalc.Managers
{
    public partial class NodeGenerator : Window
    {
        /// <summary>
        /// Serves as DataContext, so bindings and the numeric ValueChanged handlers write the
        /// user's choices here for setup to read.
        /// </summary>
        private ProxyNodeGeneratorOptions ngo = new ProxyNodeGeneratorOptions();

        /// <summary>
        /// Counters hold the next candidate number for sprinkler nodes and for other nodes. They
        /// are seeded in setup and advanced by getName.
        /// </summary>
        private long sprinklerNode = 0;
        private long nodeNode = 0;
        HashSet<long> allSprinklers = new HashSet<long>();
        /// <summary>
        /// Name-to-id and id-to-name lookups, kept current as names are assigned so later collision
        /// checks see the new names.
        /// </summary>
        NodeNames.AllNodeData allNodes = new NodeNames.AllNodeData();
        /// <summary>
        /// Ids already processed, which ensures each node is named at most once per run.
        /// </summary>
        HashSet<long> handled = new HashSet<long>();
        /// <summary>
        /// Planned renames from id to new name, including nodes moved aside to unused names.
        /// </summary>
        Dictionary<long, string> newNames = new Dictionary<long, string>();

        public NodeGenerator()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("zenvizo1");
            btnCancel.Click += BtnCancel_Click;
            btnCreate.Click += BtnCreate_Click;
            this.localize();

            DataContext = ngo;
        }

        /// <summary>
        /// Runs the whole rename synchronously, with status and progress updates sent through
        /// Dispatcher.Invoke at Background priority between steps.
        /// </summary>
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            //fix not losing focus of a text box if it is the one that needs to be updated
            if (FocusManager.GetFocusedElement(this) is TextBox focusedTextBox)
            {
                // Pushing the value by hand makes ngo hold the typed number before setup reads it.
                BindingExpression binding = focusedTextBox.GetBindingExpression(TextBox.TextProperty);
                binding?.UpdateSource();
            }

            res.waitCursor();
            progressPanel.Visibility = Visibility.Visible;
            progress.Maximum = 5;
            Dispatcher.Invoke(new Action(() =>
            {
                status.Text = res.Str("Reading Nodes");
            }), System.Windows.Threading.DispatcherPriority.Background);
            table.nodeNames.read();
            Dispatcher.Invoke(new Action(() =>
            {
                progress.Value += 1;
            }), System.Windows.Threading.DispatcherPriority.Background);

            Dispatcher.Invoke(new Action(() =>
            {
                status.Text = res.Str("Re-running Calculations");
            }), System.Windows.Threading.DispatcherPriority.Background);
            // The rerun and re-read give the simple pipe rows whose flow sign runRename uses to
            // orient each pipe.
            vCalc.Calculations.hydraulicCalculation.run(vCalc.Calculations.eCalcType.NoPeak);
            table.simplePipes.read();
            Dispatcher.Invoke(new Action(() =>
            {
                progress.Value += 1;
            }), System.Windows.Threading.DispatcherPriority.Background);

            Dispatcher.Invoke(new Action(() =>
            {
                status.Text = res.Str("Generating Paths");
            }), System.Windows.Threading.DispatcherPriority.Background);
            // Runs before runRename, which iterates table.simplePipes.paths.
            vCalcData.table.simplePipes.createPrintout(long.MinValue);
            Dispatcher.Invoke(new Action(() =>
            {
                progress.Value += 1;
            }), System.Windows.Threading.DispatcherPriority.Background);


            Dispatcher.Invoke(new Action(() =>
            {
                status.Text = res.Str("Generating new Names");
            }), System.Windows.Threading.DispatcherPriority.Background);
            runRename();
            Dispatcher.Invoke(new Action(() =>
            {
                progress.Value += 1;
            }), System.Windows.Threading.DispatcherPriority.Background);

            // The progress bar is reset to one step per planned rename.
            Dispatcher.Invoke(new Action(() =>
            {
                progress.Value = 0;
                progress.Maximum = newNames.Count;
            }), System.Windows.Threading.DispatcherPriority.Background);

            Dispatcher.Invoke(new Action(() =>
            {
                status.Text = res.Str("Updating Names");
            }), System.Windows.Threading.DispatcherPriority.Background);
            if (newNames.Count > 0)
            {
                foreach (KeyValuePair<long, string> pair in newNames)
                {
                    vCalcData.table.nodeNames.updateNodeName(pair.Key, pair.Value);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        progress.Value += 1;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            // Names are re-read after the updates so the following refresh calls work from the
            // stored names. HACommands receives the same id-to-name map.
            table.nodeNames.read();
            table.nodeNames.CallBulkRename();
            HACommands.changeRenamedNodes(newNames);
            table.pipes.updateAllNodeNames();

            Dispatcher.Invoke(new Action(() =>
            {
                status.Text = res.Str("Done");
            }), System.Windows.Threading.DispatcherPriority.Background);
            res.normalCursor(false);
            this.Close();
        }

        private void updateNames()
        {

        }

        /// <summary>
        /// Rebuilds all per-run rename state from the current tables and options. runRename calls
        /// it first so name collisions are judged against current data.
        /// </summary>
        private void setup()
        {
            allSprinklers = table.sprinklers.GetAllSprinklerNodeIds();
            allNodes = vCalcData.table.nodeNames.GetAllNodeData();
            handled = new HashSet<long>();
            newNames = new Dictionary<long, string>();

            sprinklerNode = ngo.StartingSprinklerNodeNumber;
            nodeNode = ngo.StartingNodeNumber;
        }

        private class NewNodeData
        {
            public long nextNumber = 0;
            public string newName = "";
        }
        /// <summary>
        /// Next number to try for displaced nodes. setup does not reset it.
        /// </summary>
        private long unusedNode = 1;
        /// <summary>
        /// Searches upward from number for prefix+number. A name nobody owns is returned at once. A
        /// name owned by a handled node is skipped. In unused mode, any existing name is skipped.
        /// Otherwise the name belongs to a not-yet-handled node, which is moved to an unused-prefix
        /// name so the caller can take this one. nextNumber receives the number just used, because
        /// post-increment yields the old value. The next call therefore retries that name, finds it
        /// owned by a handled node, and moves on.
        /// </summary>
        private NewNodeData getAvailable(string prefix, long number, bool unused = false)
        {
            NewNodeData result = new NewNodeData();
            result.nextNumber = 0;
            string testName = "";
            while (true)
            {
                testName = prefix + number.ToString();
                if (!allNodes.NameToId.ContainsKey(testName))
                {
                    result.newName = testName;
                    result.nextNumber = number++;
                    return result;
                }
                else if (allNodes.NameToId.ContainsKey(testName) && handled.Contains(allNodes.NameToId[testName]))
                {
                    number++;
                    continue;
                }
                else if (unused && allNodes.NameToId.ContainsKey(testName))
                {
                    number++;
                    continue;
                }
                break;
            }
            if (unused && !allNodes.NameToId.ContainsKey(testName))
            {
                result.newName = testName;
                result.nextNumber = number++;
                return result;
            }

            // Example: while naming node A, prefix N at 5 finds N5 owned by unhandled node B. B
            // gets the unused prefix plus unusedNode, and A receives N5.
            NewNodeData unUsedResult = getAvailable(NodeGeneratorOptions.UnusedNodePrefix, unusedNode, true);
            newNames[allNodes.NameToId[testName]] = unUsedResult.newName;
            allNodes.NameToId[unUsedResult.newName] = allNodes.NameToId[testName];
            allNodes.IdToName[allNodes.NameToId[testName]] = unUsedResult.newName;
            unusedNode = unUsedResult.nextNumber;

            result.newName = testName;
            result.nextNumber = number++;
            return result;
        }

        /// <summary>
        /// Sprinklers and other nodes draw from separate prefixes and counters.
        /// </summary>
        private string getName(long id)
        {
            NewNodeData result = new NewNodeData();
            if (allSprinklers.Contains(id))
            {
                result = getAvailable(ngo.SprinklerPrefix, sprinklerNode);
                sprinklerNode = result.nextNumber;
            }
            else
            {
                result = getAvailable(ngo.NodePrefix, nodeNode);
                nodeNode = result.nextNumber;
            }
            return result.newName;
        }

        /// <summary>
        /// The supply node keeps its name, and sprinklers keep theirs when the static
        /// RenameSprinklers option is off. Every path through this method marks the id handled.
        /// </summary>
        private void handleNode(long id)
        {
            if (handled.Contains(id))
            {
                return;
            }
            if (table.supply.NodeId == id)
            {
                handled.Add(id);
                return;
            }
            if (allSprinklers.Contains(id) && !(NodeGeneratorOptions.RenameSprinklers))
            {
                handled.Add(id);
                return;
            }
            string newName = getName(id);
            // Recording the name in both lookups lets later getAvailable calls see it as taken by
            // a handled node and skip it.
            allNodes.NameToId[newName] = id;
            allNodes.IdToName[id] = newName;
            newNames[id] = newName;
            handled.Add(id);
        }

        /// <summary>
        /// Names nodes in flow order along each path. A pipe with negative flow is turned around so
        /// its downstream end comes second. For example, start 10, end 20 and flow -3 handle node
        /// 20 before node 10. A node reached in several paths keeps the name it got first.
        /// </summary>
        private void runRename()
        {
            setup();
            foreach (KeyValuePair<long, List<DataRow>> pair in table.simplePipes.paths)
            {

                foreach (DataRow row in pair.Value)
                {
                    long startId;
                    long endId;
                    // Zero flow counts as forward.
                    if ((double)row["flow"] >= 0)
                    { //forward pipe
                        startId = (long)row["start"];
                        endId = (long)row["end"];
                    }
                    else
                    {
                        endId = (long)row["start"];
                        startId = (long)row["end"];
                    }
                    handleNode(startId);
                    handleNode(endId);
                }
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Called from the constructor after InitializeComponent, because it writes into the named
        /// controls.
        /// </summary>
        public void localize(string name = "")
        {
            this.Title = res.Str("Node Regenerator");
            lblRenameSprinklerNodes.Text = res.Str("Rename Sprinkler Nodes");
            lblSprinklerPrefix.Text = res.Str("Sprinkler Prefix");
            lblSprinklerStartingNode.Text = res.Str("Sprinkler Starting Node");
            lblNodePrefix.Text = res.Str("Node Prefix");
            lblNodeStartingNode.Text = res.Str("Node Starting Node");
            lblUnusedNodePrefix.Text = res.Str("Unused Node Prefix (For renaming any existing node collisions)");
            lblUseAllDesignAreas.Text = res.Str("Use All Design Areas During Rename");
            status.Text = res.Str("Pending");
            btnCancel.Text = res.Str("Cancel");
            btnCreate.Text = res.Str("Create");
        }

        /// <summary>
        /// Copies the new value into the options, where setup picks it up as the starting counter.
        /// </summary>
        private void numSprinklerStartingNode_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            ngo.StartingSprinklerNodeNumber = (int)e.NewValue;
        }

        private void numNodeStartingNode_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            ngo.StartingNodeNumber = (int)e.NewValue;
        }
    }
}
