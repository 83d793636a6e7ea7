/*
 * Binds the shared merge flow to vcalc databases. Both open overloads run the vcalc upgrade chain
 * on each database between table.open and table.close. The two-path form then hands off to the
 * base class's version check and prompt, while Apply and GetMergeChanges forward to static vcalc
 * helpers.
 */
using System.Collections.Generic;
using BelsaVia;
using LorneBex;
using vList.Managers;

namespace vMerge
{
    public class vCalcMergeTable : vMergeCommon.MergeTable
    {
        public vCalcMergeTable() { }

        /// <summary>
        /// Main function for vcalc merge
        /// </summary>
        /// <param name="SourceDbPath"></param>
        /// <param name="DestDbPath"></param>
        public override int open(string SourceDbPath, string DestDbPath, bool serverUpdate = false)
        {
            //Look for new table changes before checking updates

            //Table.open should set all tables and view to default/init
            table.open(SourceDbPath);
            // The source is upgraded before the destination is opened, so both databases go
            // through the same chain before their version dates are compared.
            vCalcAlterTablesFactory.createUpgradeChain().process(SourceDbPath);
            table.open(DestDbPath);
            vCalcAlterTablesFactory.createUpgradeChain().process(DestDbPath);
            table.close();
            promptForAndPerformMerge(SourceDbPath, DestDbPath, serverUpdate);
            
            return 0;
        }

        public override int open(string DestDbPath)
        {
            table.open(DestDbPath);
            vCalcAlterTablesFactory.createUpgradeChain().process(DestDbPath);
            table.close();
            return 0;
        }

        public override void Apply(string SourceDbPath, string DestDbPath, bool applyAllChanges = true)
        {
            vMergeCommon.vCalcMergeApply.Apply(SourceDbPath, DestDbPath, applyAllChanges);
            // The event fires only after the database work, so listeners hear "apply" or "cancel"
            // once Apply has returned.
            invoke(applyAllChanges);
        }

        public override List<vMergeCommon.MergeTreeNode> GetMergeChanges(string SourceDbPath, string DestDbPath)
        {
            return vMergeCommon.vCalcMergeDetails.GetMergeChanges(SourceDbPath, DestDbPath);
        }
    }
}
