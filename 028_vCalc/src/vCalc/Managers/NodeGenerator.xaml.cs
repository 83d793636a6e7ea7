/*
 * Renames hydraulic nodes in path order, using prefixes and starting numbers from a bound options
 * object. The Create handler reads node names, reruns the calculation and rebuilds pipe paths.
 * runRename then walks every path row and gives each node not yet handled the next free prefixed
 * number, with sprinklers and other nodes drawing from separate counters. If a wanted name is held
 * by a node not yet renamed, that node is first moved to a name under the unused prefix so the
 * wanted name can be taken. The collected id-to-name map is then written back to the node table
 * and passed to the downstream rename calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using vCalc.Managers;
using ZenbeRel;
using ControlLib;
using vCalcData;
using vCalcData.NodeNames;
using static vCalc.Calculations.hydraulicCalculation;
using System.Linq;
using static vCalcData.sqlResponse;
using vCalc.Graphs;
using vData.JSON;
using System.Windows.Threading;
using RevitCmdNameSpace;

namespace vCalc.Managers
{
    /// <summary>
    /// Interaction logic for NodeGenerator.xaml
    /// </summary>
    public partial class NodeGenerator : Window
    {
        /// <summary>
        /// Result of a name search: the chosen name and the number that produced it, which the
        /// caller stores as its counter's next starting point.
        /// </summary>
        class NewNodeData
        {
            public long nextNumber;
            public string newName= "";
        }
        ProxyNodeGeneratorOptions ngo = new ProxyNodeGeneratorOptions();
        /// <summary>
        /// Counters for the next sprinkler number and the next non-sprinkler number; setup seeds
        /// them from the options and getName advances them.
        /// </summary>
        long sprinklerNode;
        long nodeNode;
        HashSet<long> allSprinklers = new HashSet<long>();
        AllNodeData allNodes = new AllNodeData(); 
        /// <summary>
        /// Node ids that already have their final name or are deliberately left alone; getAvailable
        /// treats names owned by these ids as taken.
        /// </summary>
        HashSet<long> handled = new HashSet<long>();
        /// <summary>
        /// Every rename to apply, keyed by node id, covering both path-order renames and collision
        /// moves to the unused prefix.
        /// </summary>
        Dictionary<long, string> newNames = new Dictionary<long, string>();
        /// <summary>
        /// Next number for collision names under the unused prefix; it starts at 1 and setup does
        /// not reset it, so it keeps counting across repeated Create runs in the same window.
        /// </summary>
        long unusedNode = 1;

        public NodeGenerator()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");
            btnCancel.Click += BtnCancel_Click;
            btnCreate.Click += BtnCreate_Click;
            localize();
            // Binding the options object here makes the prefix and starting-number controls edit
            // ngo directly.
            DataContext= ngo;
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            // A TextBox normally pushes its Text binding only when it loses focus, so a value
            // still being typed is committed into ngo here; otherwise setup would read the old
            // value.
            var focused = FocusManager.GetFocusedElement(this) as System.Windows.Controls.TextBox;
            if (focused != null )
            {
                var bindingExpression = focused.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                bindingExpression?.UpdateSource();
            }

            res.waitCursor();
            progressPanel.Visibility = Visibility.Visible;
            progress.Maximum = 5;
            // Each status and progress update is invoked at ContextIdle priority so pending layout
            // and render work runs first, letting the panel repaint between the long synchronous
            // steps on the UI thread.
            Dispatcher.Invoke(() => { status.Text = res.Str("Reading Nodes");  }, DispatcherPriority.ContextIdle);
            table.nodeNames.read();
            Dispatcher.Invoke(() => { progress.Value += 1; }, DispatcherPriority.ContextIdle);
            Dispatcher.Invoke(() => { status.Text = res.Str("Re-running Calculations");  }, DispatcherPriority.ContextIdle);
            // The steps run in this order because runRename iterates table.simplePipes.paths and
            // reads each row's flow, start and end.
            vCalc.Calculations.hydraulicCalculation.run(vCalc.Calculations.eCalcType.NoPeak);
            table.simplePipes.read();
            Dispatcher.Invoke(() => { progress.Value += 1; }, DispatcherPriority.ContextIdle);
            Dispatcher.Invoke(() => { status.Text = res.Str("Generating Paths");  }, DispatcherPriority.ContextIdle);
            table.simplePipes.createPrintout(long.MinValue);
            Dispatcher.Invoke(() => { progress.Value += 1; }, DispatcherPriority.ContextIdle);
            Dispatcher.Invoke(() => { status.Text = res.Str("Generating new Names");  }, DispatcherPriority.ContextIdle);
            runRename();
            Dispatcher.Invoke(() => { progress.Value += 1; }, DispatcherPriority.ContextIdle);
            // The bar is reset so that it counts one step per name written in the loop below.
            Dispatcher.Invoke(() => { progress.Value = 0;  progress.Maximum = newNames.Count; }, DispatcherPriority.ContextIdle);
            Dispatcher.Invoke(() => { status.Text = res.Str("Updating Names");  }, DispatcherPriority.ContextIdle);
            if (newNames.Count > 0)
            {
                foreach(var n in newNames)
                {
                    // Each new name is written here; afterwards the table is reread and the bulk
                    // rename and node-name updates receive the same newNames map.
                    table.nodeNames.updateNodeName(n.Key, n.Value);
                    Dispatcher.Invoke(() => { progress.Value += 1; }, DispatcherPriority.ContextIdle);
                }
            }
            table.nodeNames.read();
            table.nodeNames.CallBulkRename();
            HACommands.changeRenamedNodes(newNames);
            table.pipes.updateAllNodeNames();

            Dispatcher.Invoke(() => { status.Text = res.Str("Done");  }, DispatcherPriority.ContextIdle);
            res.normalCursor(false);
            Close();
        }

        void updateNames()
        {

        }

        /// <summary>
        /// Resets per-run state: reloads sprinkler ids and the name/id lookups, clears handled and
        /// newNames, and rewinds both counters. allNodes is changed during a run, so it has to be
        /// reloaded each time.
        /// </summary>
        void setup()
        {
            allSprinklers = table.sprinklers.GetAllSprinklerNodeIds();
            allNodes = table.nodeNames.GetAllNodeData();
            handled=new HashSet<long>();
            newNames = new Dictionary<long, string>();
            sprinklerNode = ngo.StartingSprinklerNodeNumber;
            nodeNode = ngo.StartingNodeNumber;
        }

        NewNodeData getAvailable(string prefix, long number, bool unused = false)
        {
            NewNodeData newNodeData = new NewNodeData();
            // Counts upward from number. A free name is used at once. A name owned by a handled
            // node is skipped, and in unused mode any existing name is skipped. A name owned by an
            // unhandled node leaves the loop for the collision path.
            while (true)
            {
                string a = prefix + number.ToString();
                if (!allNodes.NameToId.ContainsKey(a))
                {
                    newNodeData.newName = a;
                    // The post-increment stores the number just used, not the next one. The next
                    // search starts on it again but skips it, because the caller then records that
                    // name as owned by a handled node.
                    newNodeData.nextNumber = number++;
                    return newNodeData;
                }

                if (allNodes.NameToId.ContainsKey(a) && handled.Contains(allNodes.NameToId[a]))
                {
                    number++;
                    continue;
                }

                if (unused && allNodes.NameToId.ContainsKey(a))
                {
                    number++;
                    continue;
                }

                break;
            }
            if (unused && !allNodes.NameToId.ContainsKey(prefix + number.ToString()))
            {
                newNodeData.newName = prefix + number.ToString();
                newNodeData.nextNumber = number++;
                return newNodeData;
            }
            else
            {
                // Example: with prefix "N", number 5 and "N5" owned by unhandled node 42, node 42
                // gets the next unused-prefix name, recorded in newNames and both lookups, and
                // "N5" is returned for the current node. The "N5" key still points to 42 until
                // handleNode overwrites it.
                NewNodeData nnd = getAvailable(NodeGeneratorOptions.UnusedNodePrefix, unusedNode, true);
                newNames[allNodes.NameToId[prefix + number.ToString()]] = nnd.newName;
                allNodes.NameToId[nnd.newName] = allNodes.NameToId[prefix + number.ToString()];
                allNodes.IdToName[allNodes.NameToId[prefix + number.ToString()]] = nnd.newName;
                unusedNode = nnd.nextNumber;
                newNodeData.newName = prefix + number.ToString();
                newNodeData.nextNumber = number++;

                return newNodeData;
            }            
        }

        string getName(long id)
        {
            NewNodeData newNodeData = new NewNodeData();
            // Sprinklers and other nodes draw from separate prefix and counter pairs, so each
            // sequence is numbered independently.
            if (allSprinklers.Contains(id))
            {
                newNodeData = getAvailable(ngo.SprinklerPrefix, sprinklerNode);
                sprinklerNode = newNodeData.nextNumber;
            }
            else
            {
                newNodeData = getAvailable(ngo.NodePrefix, nodeNode);
                nodeNode = newNodeData.nextNumber;
            }
            return newNodeData.newName;
        }

        void handleNode(long id)
        {
            // Each node is named once, so its first appearance in path order fixes its number.
            if (handled.Contains(id)) return;
            // The supply node keeps its existing name.
            if (table.supply.NodeId == id)
            {
                handled.Add(id);
                return;
            }
            // RenameSprinklers is read from the static NodeGeneratorOptions, not the bound ngo.
            // When it is off, sprinklers keep their names and are marked handled, so those names
            // count as taken.
            if (allSprinklers.Contains(id) && !NodeGeneratorOptions.RenameSprinklers)
            {
                handled.Add(id);
                return;
            }
            var name = getName(id);
            // Recording the name in both lookups marks it as owned, so later searches skip it.
            allNodes.NameToId[name] = id;
            allNodes.IdToName[id] = name;
            newNames[id] = name;
            handled.Add(id);
        }

        void runRename()
        {
            setup();
            // Rows are visited in path order. Negative flow keeps start and end as stored;
            // otherwise they are swapped. The start node is handled before the end node, so
            // numbering follows that orientation along each path.
            foreach (var p in table.simplePipes.paths)
            {
                foreach( var row in p.Value  )
                {
                    long start;long end;
                    if( (double) row["flow"] < 0 )
                    {
                        start = (long) row["start"];
                        end = (long) row["end"];
                    } else
                    {
                        end = (long) row["start"];
                        start = (long)row["end"];
                    }
                    handleNode(start);
                    handleNode( end );
                }
            }
              
        }

    

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        public void localize(string name = "")
        {
            Title = res.Str("Node Regenerator");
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

        private void numSprinklerStartingNode_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The spin value is cast to int before it is stored in the options.
            ngo.StartingSprinklerNodeNumber = (int)e.NewValue;
        }

        private void numNodeStartingNode_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            ngo.StartingNodeNumber = (int)e.NewValue;
        }
    }
}
