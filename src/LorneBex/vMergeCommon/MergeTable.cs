/*
 * Holds the decision logic shared by the vcalc and vlist merges. promptForAndPerformMerge compares
 * the destination's version date with the source's, which is attached under the alias c, and turns
 * the result into a status. Status 0 skips the merge, 1 shows a MergeManager dialog and then calls
 * Apply with the user's choice, and 2 applies everything. Subclasses supply Apply, GetMergeChanges
 * and both open overloads. After Apply, they call invoke to tell subscribers of the static
 * mergeApplyEvent which way it went.
 */
using System.Collections.Generic;
using BelsaVia;
using vList.Managers;
using LorneBex;

namespace vMergeCommon
{
    public abstract class MergeTable
    {
        public delegate void MergeApplyEventDelegate(string actionName);
        /// <summary>
        /// Static, so one subscriber list is shared by every subclass and instance.
        /// </summary>
        public static event MergeApplyEventDelegate mergeApplyEvent;
        public void invoke(bool applyAllChanges)
        {
            if (mergeApplyEvent != null)
                mergeApplyEvent(applyAllChanges ? "apply" : "cancel");
        }

        internal string SourceDbPath { get; set; }
        internal string DestDbPath { get; set; }

        public static void attach(string SourceDbPath)
        {
            // Doubling single quotes keeps a path that contains an apostrophe inside the SQL
            // string literal, and a null path becomes an empty one. Until detach runs, statements
            // reach source tables as c.name.
            SqlUtils.executeNonQuery("ATTACH  '" + (SourceDbPath ?? "").Replace("'", "''") + "' as c;");
        }
        public static void detach()
        {
            SqlUtils.executeNonQuery("DETACH  c;");
        }

        /// <summary>
        /// Main function for merge
        /// </summary>
        /// <param name="SourceDbPath"></param>
        /// <param name="DestDbPath"></param>
        /// <param name="serverUpdate">Forces applying changes from servers</param>
        public int promptForAndPerformMerge(string SourceDbPath, string DestDbPath, bool serverUpdate)
        {
            //preset names
            this.SourceDbPath = SourceDbPath;
            this.DestDbPath = DestDbPath;

            // serverUpdate skips the date comparison and forces status 2. For example, an empty
            // destination date gives 'new' and status 2, and equal dates give 0. Any other pair
            // gives 1, including a null source date against a set destination date.
            int status = serverUpdate ? 2 : checkForChangeInVersionTable(SourceDbPath, DestDbPath);
            switch (status)
            {
                case 1:
                    // request apply / cancel and managers updates, if suppressed then proceed
                    MergeManager mergeManager = new MergeManager(this);
                    // bApply is static and read after ShowDialog returns, so resetting it first
                    // means a dialog closed without setting it passes false to Apply.
                    MergeManager.bApply = false;
                    mergeManager.ShowDialog();
                    Apply(SourceDbPath, DestDbPath, MergeManager.bApply);
                    break;
                case 2:
                    Apply(SourceDbPath, DestDbPath, true);
                    break;
                case 0:
                    break;
            }

            return 0;
        }

        /// <summary>
        /// This function checks if there is any change in the version table(date colum)
        /// </summary>
        /// <param name="SourceDbPath"></param>
        /// <param name="DestDbPath"></param>
        internal static int checkForChangeInVersionTable(string SourceDbPath, string DestDbPath)
        {
            table.open(DestDbPath);

            log.info(log.eApp.alter, "Checking for table version  column components changes");
            attach(SourceDbPath);

            // The first branch wins, so a null or empty destination date counts as new even when
            // the source has none. Only the first row of each version table is compared.
            string scriptStatus = SqlUtils.executeScalar(@"select 
                    case when (select date from version limit 1) is null or (select date from version limit 1)='' then 'new'
                    when (select date from c.version limit 1)=(select date from version limit 1) then 'same' 
                    else 'different' end; ", true).ToString();

            table.close();
            if (scriptStatus == "new")
            {
                log.info(log.eApp.alter, "Version: new project dettected");
                return 2;
            }
            else if (scriptStatus == "same")
            {
                log.info(log.eApp.alter, "Version: no date has not changed");
                return 0;
            }
            else
            {
                log.info(log.eApp.alter, "Version: found changed date");
                return 1;
            }

        }
        public abstract List<MergeTreeNode> GetMergeChanges(string SourceDbPath, string DestDbPath);
        public abstract void Apply(string SourceDbPath, string DestDbPath, bool applyAllChanges = true);
        public abstract int open(string SourceDbPath, string DestDbPath, bool serverUpdate = false);
        public abstract int open(string DestDbPath);
    }
}
