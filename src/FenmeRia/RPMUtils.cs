/*
 * Empties a RoutingPreferenceManager's rule groups and puts saved rules back, so a caller can take
 * one group's rules out, change the routing preferences and then restore them. BackupRPM both
 * copies and removes one group's rules, so the group is empty when it returns. RestoreRPM adds a
 * saved list to a group, one rule at a time, in list order. ClearAllRules removes every rule from
 * each group type it lists.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace FenmeRia
{
   public class RPMUtils
	{
		public static void RestoreRPM(RoutingPreferenceManager rpm, List<RoutingPreferenceRule> rpm_backup, RoutingPreferenceRuleGroupType rpm_group)
		{
			// Rules go back in the order BackupRPM stored them, which is their original order in
			// the group.
			foreach (var backupRule in rpm_backup)
			{
				rpm.AddRule(rpm_group, backupRule);
			}

			return;
		}

		public static void ClearAllRules(RoutingPreferenceManager rpm)
		{
			List<RoutingPreferenceRuleGroupType> rule_group_list = new List<RoutingPreferenceRuleGroupType>();
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Segments);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Elbows);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Crosses);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Junctions);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Undefined);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Transitions);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Unions);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.Caps);
			rule_group_list.Add(RoutingPreferenceRuleGroupType.MechanicalJoints);

			foreach (var rule_group in rule_group_list)
			{
				// The count is read once per group before any removal, so the loop runs exactly
				// that many times even as the group shrinks.
				int upper_bound = rpm.GetNumberOfRules(rule_group);
				for (int i = 0; i < upper_bound; i++)
				{
					// Index 0 is removed each time because every removal shifts the remaining
					// rules down by one; an increasing index would skip rules and run past the
					// end.
					rpm.RemoveRule(rule_group, 0);
				}
			}

			return;
		}

      public static List<RoutingPreferenceRule> BackupRPM(RoutingPreferenceManager rpm, RoutingPreferenceRuleGroupType rpm_group)
      {
         List<RoutingPreferenceRule> rpm_backup = new List<RoutingPreferenceRule>();

         int upperBound = rpm.GetNumberOfRules(rpm_group);

         if (upperBound > 0)
         {
            for (int i = 0; i < upperBound; i++)
            {
               // Index 0 is read on every pass because the RemoveRule below moves the next rule to
               // the front, so the backup list keeps the group's original order.
               var myRule = rpm.GetRule(rpm_group, 0);
               rpm_backup.Add(myRule);
               rpm.RemoveRule(rpm_group, 0);
            }
         }

         return rpm_backup;
      }
	}
}
