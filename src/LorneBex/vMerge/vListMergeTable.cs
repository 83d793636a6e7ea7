using System.Collections.Generic;
using BelsaVia;
using LorneBex;
using vMergeCommon;
using System.Windows.Controls;
using vList.Managers;

namespace vMerge
{
    /// <summary>
    /// Merge entry point for vList databases; mirrors vCalcMergeTable but uses the vList upgrade
    /// chain, apply and change-detail classes.
    /// </summary>
    public class vListMergeTable : vMergeCommon.MergeTable
    {
        public vListMergeTable() { }


        /// <summary>
        /// Main function for vlist merge
        /// Settings with the following table names are merged:
        /// category and category_config
        /// components and components_config
        /// display_entities and display_entities_config
        /// index and index_config
        /// mapping, mapping_default and mapping_config
        /// screens and screens_config
        /// smart_view and smart_view_config
        /// </summary>
        /// <param name="SourceDbPath"></param>
        /// <param name="DestDbPath"></param>
        public override int open(string SourceDbPath, string DestDbPath, bool serverUpdate = false)
        {
            //Table.open should set all tables and view to default/init
            table.open(SourceDbPath);
            // Source and destination are both upgraded before the version dates are compared, so
            // the merge runs on matching schemas.
            vListAlterTablesFactory.createUpgradeChain().process(SourceDbPath);
            table.open(DestDbPath);
            vListAlterTablesFactory.createUpgradeChain().process(DestDbPath);
            // The destination must be closed before promptForAndPerformMerge, which reopens it for
            // the version check and again for Apply.
            table.close();
            promptForAndPerformMerge(SourceDbPath, DestDbPath, serverUpdate);

            // The return value carries no outcome; listeners learn of apply or cancel through
            // mergeApplyEvent.
            return 0;
        }

        /// <summary>
        /// Schema upgrade of the destination alone; nothing is merged and no listener is told.
        /// </summary>
        public override int open(string DestDbPath)
        {
            table.open(DestDbPath);
            vListAlterTablesFactory.createUpgradeChain().process(DestDbPath);
            table.close();
            return 0;
        }

        public override void Apply(string SourceDbPath, string DestDbPath, bool applyAllChanges = true)
        {
            vMergeCommon.vListMergeApply.Apply(SourceDbPath, DestDbPath, applyAllChanges);
            // Listeners are told only after the apply step has finished, with "apply" or "cancel"
            // taken from applyAllChanges.
            invoke(applyAllChanges);
        }

        public override List<vMergeCommon.MergeTreeNode> GetMergeChanges(string SourceDbPath, string DestDbPath)
        {
            return vMergeCommon.vListMergeDetails.GetMergeChanges(SourceDbPath, DestDbPath);
        }


    }
}
