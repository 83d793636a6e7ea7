/*
 * Moves the routing-preference rules of one rule group out into a list and back again. BackupRPM
 * empties the group into the list and RestoreRPM adds each listed rule back, so the two are used
 * as a pair.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RevitUtilsNameSpace
{
    public class RPMUtils
    {

        public static void RestoreRPM(RoutingPreferenceManager rpm, List<RoutingPreferenceRule> rpm_backup, RoutingPreferenceRuleGroupType rpm_group)
        {
            foreach (RoutingPreferenceRule rule in rpm_backup)
            {
                rpm.AddRule(rpm_group, rule);
            }
        }

        public static List<RoutingPreferenceRule> BackupRPM(RoutingPreferenceManager rpm, RoutingPreferenceRuleGroupType rpm_group)
        {
            var rules = new List<RoutingPreferenceRule>();
            int num_rules = rpm.GetNumberOfRules(rpm_group);
            if (num_rules > 0)
            {
                for (int i = 0; i < num_rules; i++)
                {
                    // Reads and removes index 0 each time; every removal shifts the rest down, so
                    // after num_rules passes the list holds the rules in their original order and
                    // the group is empty.
                    var rule = rpm.GetRule(rpm_group, 0);
                    rules.Add(rule);
                    rpm.RemoveRule(rpm_group, 0);
                }
            }
            return rules;
        }
    }
}
