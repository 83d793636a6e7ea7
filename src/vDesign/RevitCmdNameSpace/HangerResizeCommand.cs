/*
 * Walks every pipe in the document inside one transaction. For each, it sets the ND parameter of
 * dependent hanger and pipe-stand family instances to the pipe's outer diameter wherever the two
 * differ. Either all changes commit, or on any exception all are rolled back, the error is logged
 * and Failed is returned. The count of changed instances is shown only after a successful commit.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitNameSpaceUT;
using FenmeRia;
using BelsaVia;
using ZenbeRel;

namespace RevitCmdNameSpace {
    public static class HangerResizeCommand {
        public static Result HangerResize(Document doc) {
            Transaction tr = new Transaction(doc, "Resize Pipe Hangers");
            tr.Start();
            // Counts only instances whose ND was actually changed, not every hanger inspected.
            int resized = 0;
            try {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                ICollection<Element> pipes = collector.OfClass(typeof(Pipe)).ToElements();
                foreach (Element ele in pipes) {
                    Pipe pipe = ele as Pipe;
                    if (pipe != null) {
                        // AsDouble gives the diameter in Revit's internal length units (feet), the
                        // same units that Set writes back to ND.
                        double pipeDiameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble();
                        var pipeId = ele.Id;
                        ICollection<ElementId> dependents = GetElementId.getDependentElements(pipe);
                        foreach (ElementId dependentId in dependents) {
                            Element dependentElement = doc.GetElement(dependentId);
                            if (dependentElement != null) {
                                FamilyInstance familyInstance = dependentElement as FamilyInstance;
                                if (familyInstance != null) {
                                    FamilySymbol familySymbol = familyInstance.Symbol;
                                    if (familySymbol != null) {
                                        Family family = familySymbol.Family;
                                        // Only families whose names begin with one of these two
                                        // prefixes are touched; StartsWith(string) is
                                        // case-sensitive, so a differently cased name is skipped.
                                        if (family != null && (family.Name.StartsWith("VK Hgr") || family.Name.StartsWith("VK Pipe Stand"))) {
                                            Parameter param = familyInstance.LookupParameter("ND");
                                            // A missing ND parameter, or one not stored as a
                                            // double, is skipped silently rather than treated as
                                            // an error.
                                            if (param != null && param.StorageType == StorageType.Double) {
                                                // The 0.001 tolerance avoids rewriting values that
                                                // differ only by rounding. For example, ND 0.1667
                                                // against a diameter of 0.16675 is left alone, while
                                                // 0.1667 against 0.1875 is set and counted.
                                                if (Math.Abs(param.AsDouble() - pipeDiameter) > 0.001) {
                                                    param.Set(pipeDiameter);
                                                    resized++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                tr.Commit();
            } catch (Exception ex) {
                // Rolling back undoes every ND change already made in this run, so no partial
                // resize is kept.
                tr.RollBack();
                log.fatal(log.eApp.Revit, "HangerResizeCommand: Error in HangerResize: " + ex.Message, true);
                return Result.Failed;
            }
            TaskDialog.Show(res.Str("Hanger Resize"), string.Format(res.Str("Resized {0} hangers."), resized));
            return Result.Succeeded;
        }
    }
}
