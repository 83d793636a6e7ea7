/*
 * Shows a tree of the changes a merge would apply between two databases. The constructor stores
 * the MergeTable and asks GetMergeChanges for root nodes, using the table's source and destination
 * paths. It fills treeChanges with them and wires the Close button. A null or empty result, or an
 * exception, becomes a single message node instead. Only a real result schedules the whole tree to
 * expand once the window has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using vMergeCommon;

using ZenbeRel;

namespace vList.Managers
{
    /// <summary>
    /// Interaction logic for MergeDetails.xaml
    /// </summary>
    public partial class MergeDetails : Window
    {

        MergeTable mergeTable;


        public MergeDetails(MergeTable mergeTable)
        {
            InitializeComponent();

            // Stored before loadChanges, which reads both database paths from it.
            this.mergeTable = mergeTable;
            this.Icon = res.imageSourceIcon("viking1");
            localize();

            loadChanges();

            eventsOn();
        }
        void eventsOn()
        {
            btnClose.Click += BtnClose_Click;
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        void loadChanges()
        {
            try
            {
                var changes = mergeTable.GetMergeChanges(mergeTable.SourceDbPath, mergeTable.DestDbPath);
                // Null and empty results are handled alike: one placeholder node with ChangeType
                // None, so the tree is never blank.
                if (changes == null || changes.Count == 0)
                {
                    // Add a simple message if no changes
                    treeChanges.Items.Add(new MergeTreeNode
                    {
                        DisplayName = "No detailed changes available at this time.",
                        ChangeType = MergeChangeType.None
                    });
                }
                else
                {
                    foreach (var node in changes)
                    {
                        treeChanges.Items.Add(node);
                    }
                    
                    // Auto-expand the tree once its item containers exist
                    Loaded += (sender, args) => ExpandAllNodes();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in the tree rather than thrown, so the window still opens; only
                // the exception message is kept.
                treeChanges.Items.Add(new MergeTreeNode
                {
                    DisplayName = "Error retrieving changes: " + ex.Message,
                    ChangeType = MergeChangeType.None
                });
            }
        }

        /// <summary>
        /// ContainerFromItem finds nothing until the TreeView has generated its item containers,
        /// which is why this runs from Loaded; roots without a container are skipped along with
        /// their children.
        /// </summary>
        private void ExpandAllNodes()
        {
            // For each root item in the tree
            foreach (var item in treeChanges.Items)
            {
                var treeViewItem = treeChanges.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (treeViewItem != null)
                {
                    treeViewItem.IsExpanded = true;
                    ExpandTreeViewItem(treeViewItem);
                }
            }
        }

        private void ExpandTreeViewItem(TreeViewItem item)
        {
            item.IsExpanded = true;
            // Forces the child containers to be generated after expanding; otherwise
            // ContainerFromItem below could return null and the branch would stay collapsed.
            item.UpdateLayout();
            
            foreach (var childItem in item.Items)
            {
                var childTreeViewItem = item.ItemContainerGenerator.ContainerFromItem(childItem) as TreeViewItem;
                if (childTreeViewItem != null)
                {
                    ExpandTreeViewItem(childTreeViewItem);
                }
            }
        }
        public void localize()
        {
            this.Title = res.Str("Merge Details");
            
            lblTitle.Text = res.Str("The following changes will be applied:");
            
            btnClose.Text = res.Str("Close");
        }
    }
}
