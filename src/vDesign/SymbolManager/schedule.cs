/*
 * Rebuilds a non-itemized sprinkler schedule with a fixed name inside one Revit transaction. It
 * first deletes an existing schedule of that name, then creates a new one with symbol, count and
 * type fields. Rows are sorted by type, then by an optional "Orientation/Connection" parameter. If
 * the old schedule cannot be deleted, the transaction is rolled back and the user is asked to
 * close it.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitNameSpaceUT;
using utilsNameSpace;
using ZenbeRel;
using log = BelsaVia.log;

namespace SymbolManager;
internal class schedule
{
    /// <summary>
    /// This function adds a field to a schedule
    /// </summary>
    static private ScheduleField addField(Document doc, ScheduleDefinition sd, string name)
    {
        foreach (var sf in sd.GetSchedulableFields())
        {
            if (sf.GetName(doc) != name) continue;
            return sd.AddField(sf);
        }

        return null;
    }
    public static void createScheduleLegend()
    {
        Document doc = RevitUT.revitInfo.doc;
        UIDocument uidoc = RevitUT.revitInfo.uidoc;

        // One transaction makes the deletion and the new schedule commit together, or neither
        // commits.
        using (var tx = new Transaction(doc, "create schedule"))
        {
            tx.Start();

            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)))
            {
                ViewSchedule view = e as ViewSchedule;
                if (view.Name != "Viking Sprinkler Legend") continue;
                try
                {
                    doc.Delete(view.Id);
                    // Stops at the first schedule with the name; any later duplicates are kept.
                    break;
                }
                catch (Exception ex)
                {
                    log.warn(log.eApp.ARGUS, "createScheduleLegend " + ex.Message);
                    new msgBox(res.Str("The \"Viking Sprinkler Legend\" is currently open. Please close it, run the command again"), MessageBoxButtons.OK, MessageBoxIcon.Information);

                    tx.RollBack();
                    return;
                }
            }

            ViewSchedule vs = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Sprinklers), ElementId.InvalidElementId);
            vs.Name = "Viking Sprinkler Legend";
            // A non-itemized schedule merges rows with equal sort values, so Count gives one total
            // per type and orientation/connection group.
            vs.Definition.IsItemized = false;
            vs.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.SYMBOL_ICON));
            addField(doc, vs.Definition, "Count");
            ScheduleField field2 = vs.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.SYMBOL_ID_PARAM));
            // This is null when the project has no parameter named "Orientation/Connection", and
            // the schedule is then not sorted by it.
            ScheduleField field3 = addField(doc, vs.Definition, "Orientation/Connection");
            // Type is the primary sort key, and the optional field below is the secondary key.
            ScheduleSortGroupField sortGroupField = new ScheduleSortGroupField(field2.FieldId, ScheduleSortOrder.Ascending);
            vs.Definition.AddSortGroupField(sortGroupField);
            if (field3 != null)
            {
                sortGroupField = new ScheduleSortGroupField(field3.FieldId, ScheduleSortOrder.Ascending);
                vs.Definition.AddSortGroupField(sortGroupField);
            }

            tx.Commit();
            new msgBox(res.Str("The schedule \"Viking Sprinkler Legend\" was created."), MessageBoxButtons.OK, MessageBoxIcon.Information);

        }

    }
}
