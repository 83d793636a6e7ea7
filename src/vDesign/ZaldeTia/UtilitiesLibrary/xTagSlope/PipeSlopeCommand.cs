/*
 * Tags pipe slopes with the family chosen in PipeSlopeTagOptions. It loads that family and takes
 * its first type. In manual mode it hands the type to Revit for the user to place and returns at
 * once. Otherwise it loops over pipe picks, each in its own transaction. It tags the pipe at its
 * midpoint unless a tag of the same name already exists in the view, then tries to switch the new
 * tag to the loaded type. The command returns 1 when the user cancels a pick, and 0 if loading
 * fails or tagging throws.
 */
using System;
using System.Diagnostics;
using System.IO;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using ZenbeRel;

using BelsaVia;

using FenmeRia;

using CustomUtilities = ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeTagOptions;

namespace ZaldeTia.UtilitiesLibrary.xTagSlope {
    internal class PipeSlopeCommand {
        public static int Process(Autodesk.Revit.UI.UIApplication uiapp) {
            Autodesk.Revit.UI.UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Load the family
            Family family = null;
            // A load that throws or returns null ends the command with 0 before any pick is asked
            // for.
            try {
                family = FenmeRia.LoadFamily.loadFamily(
                    doc,
                    "Pipe",
                    CustomUtilities.PipeSlopeFamilies[CustomUtilities.SelectedFamily],
                    null,
                    false,
                    true,
                    false);
                if (family == null) {
                    return 0;
                }
            }
            catch {
                return 0;
            }

            // Grab the first FamilySymbol from the loaded family
            FamilySymbol symbol = null;
            if (family != null) {
                // Only the first type id returned is used. A family with no types leaves symbol
                // null, which skips manual mode, and the later type switch throws inside its own
                // catch.
                foreach (ElementId elId in family.GetFamilySymbolIds()) {
                    symbol = doc.GetElement(elId) as FamilySymbol;
                    break;
                }
            }

            // If "manual" is enabled, post a request for a new tag to be placed and exit
            if (symbol != null && CustomUtilities.IsManual) {
                // Revit carries out the placement after this method returns, so the command
                // reports 1 straight away.
                uidoc.PostRequestForElementTypePlacement(symbol);
                return 1;
            }

            // Otherwise repeatedly allow pipe-point picks for the new spot slope tags
            while (true) {
                FenmeRia.PickUtils.PointPickElement ppe;
                try {
                    // Cancelling the pick raises OperationCanceledException, which ends the loop
                    // with 1.
                    ppe = FenmeRia.PickUtils.PickPipePoint(uidoc, null);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                    break;
                }

                // One transaction per pick, so each tag is committed or discarded separately.
                Transaction t = new Transaction(doc, "TagPipeSlope");
                t.Start();

                try {
                    // Perform the spot-slope-tag creation
                    View activeView = doc.ActiveView;
                    var selectedPipe = ppe.element as Autodesk.Revit.DB.Plumbing.Pipe;
                    var selectedPipeCurve = selectedPipe.Location as LocationCurve;
                    XYZ pipeExtremeA = selectedPipeCurve.Curve.GetEndPoint(0);
                    XYZ pipeExtremeB = selectedPipeCurve.Curve.GetEndPoint(1);

                    // midpoint-based approach
                    XYZ tagInsertPoint = 0.5 * (pipeExtremeA + pipeExtremeB);
                    var pipeRef = new Reference(selectedPipe);

                    // Determine label position
                    XYZ labelKink;
                    // In a 3D view the tag head goes 2 ft sideways to the view direction and 1 ft
                    // up. For example, a view direction of (1,0,0) puts it at +(0,2,1) from the
                    // midpoint.
                    if (activeView is View3D view3D) {
                        XYZ viewDir = view3D.ViewDirection;
                        XYZ upDir = XYZ.BasisZ;
                        XYZ perpDir = viewDir.CrossProduct(upDir).Normalize().Negate();
                        labelKink = tagInsertPoint + (perpDir * 2.0) + (upDir * 1.0);
                    }
                    else {
                        XYZ direction = (pipeExtremeB - pipeExtremeA).Normalize();
                        XYZ diagOffset = (Math.Abs(direction.X) > Math.Abs(direction.Y))
                            ? new XYZ(1, 1, 0)
                            : new XYZ(1, 1, 0);
                        // Outside 3D views the head sits 1 ft along X and Y from the midpoint,
                        // e.g. a midpoint at (10,5,3) gives (11,6,3).
                        labelKink = tagInsertPoint + diagOffset;
                    }

                    // Check for existing tags on this pipe in this view
                    var dependentIds = GetElementId.getDependentElements(selectedPipe);
                    bool skipTagCreation = false;

                    if (dependentIds.Count > 0) {
                        foreach (var eyedee in dependentIds) {
                            // A dependent tag in the active view whose name equals the configured
                            // family name, with any ".rfa" removed, counts as an existing slope
                            // tag.
                            if (doc.GetElement(eyedee) is IndependentTag itag
                                && itag.Name == CustomUtilities.PipeSlopeFamilies[CustomUtilities.SelectedFamily].Replace(".rfa", "")
                                && itag.OwnerViewId == activeView.Id) {
                                System.Windows.Forms.MessageBox.Show(
                                    ZenbeRel.res.Str("Pipe slope already tagged for this pipe"));
                                skipTagCreation = true;
                                break;
                            }
                        }
                    }

                    if (skipTagCreation) {
                        // Disposing the started transaction rolls it back, so nothing from this
                        // pick is kept.
                        t.Dispose();
                        continue;
                    }

                    // The tag is created without a leader, using the category's tag type, with
                    // labelKink as the head position.
                    var tag = IndependentTag.Create(
                        doc,
                        doc.ActiveView.Id,
                        pipeRef,
                        false,
                        TagMode.TM_ADDBY_CATEGORY,
                        TagOrientation.Horizontal,
                        labelKink
                    );

                    // Attempt to link it to the correct loaded FamilySymbol
                    try {
                        // If the switch fails, the tag keeps the category's type and the
                        // transaction still commits.
                        tag.ChangeTypeId(symbol.Id);
                    }
                    catch {
                        // If it fails, no problem
                    }
                }
                catch (Exception ex) {
                    // Disposing without a commit discards this pick's changes, and returning 0
                    // ends the command.
                    log.fatal(log.eApp.Viking, "TagPipeSlope failed: " + ex.Message, true);
                    t.Dispose();
                    return 0;
                }

                // The commit keeps this tag before the next pick.
                t.Commit();
                t.Dispose();
                // Loop back for another pick
            }

            return 1;
        }
    }
}
