/*
 * Places spot elevation tags on pipes, one per click, until the user cancels the pick. Each click
 * runs in its own transaction. That transaction first finds, or creates by duplication, two spot
 * elevation types, one with a "+" indicator and one with "*". It then picks a tag point on the
 * pipe and lays out the leader. A spot elevation already at that point in the view makes it skip
 * the pick. Otherwise it creates the spot elevation, switches its type according to whether the
 * selected level lies above or below the point, and assigns that level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using BelsaVia;
using ZenbeRel;

using FenmeRia;

namespace ZaldeTia.UtilitiesLibrary.xTagPipeElevation {
    internal class TagPipeElevationCommand {
        /// <summary>
        /// Returns 1 when the user cancels a pick, the normal way out. Returns 0 after logging any
        /// failure during tagging, which ends the whole command rather than only the current pick.
        /// </summary>
        public static int Process(Autodesk.Revit.UI.UIApplication uiapp) {
            Autodesk.Revit.UI.UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            while (true) {
                FenmeRia.PickUtils.PointPickElement ppe;
                try {
                    // Cancelling the pick raises OperationCanceledException, which breaks the
                    // loop.
                    ppe = FenmeRia.PickUtils.PickPipePoint(uidoc, null);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                    break;
                }

                // A separate transaction per click means each tag is committed or discarded on its
                // own, and earlier tags are kept.
                Transaction t = new Transaction(doc, "TagPipeElevation");
                t.Start();

                try {
                    // Gather the spot elevation dimension types
                    List<SpotDimensionType> spotDimTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(SpotDimensionType))
                        .Cast<SpotDimensionType>()
                        .Where(x => x.StyleType == DimensionStyleType.SpotElevation)
                        .ToList();

                    // The two types are looked up by name on every pass. A type duplicated on an
                    // earlier pass is therefore found rather than duplicated again.
                    SpotDimensionType elevBelow =
                        GetOrLoadSpotDimType("VK Elevation From Below", "+", spotDimTypes);
                    SpotDimensionType elevAbove =
                        GetOrLoadSpotDimType("VK Elevation From Above", "*", spotDimTypes);

                    // Throwing here lands in the catch below, which logs, discards this pick and
                    // returns 0.
                    if (elevBelow == null || elevAbove == null) {
                        throw new Exception(
                            ZenbeRel.res.Str(
                                "Unable to initialize spot dimension types. Possibly none exist in the project to duplicate."));
                    }

                    View activeView = doc.ActiveView;
                    Autodesk.Revit.DB.Plumbing.Pipe selPipe = ppe.element as Autodesk.Revit.DB.Plumbing.Pipe;
                    LocationCurve selPipeCurve = selPipe.Location as LocationCurve;
                    XYZ pipeExtremeA = selPipeCurve.Curve.GetEndPoint(0);
                    XYZ pipeExtremeB = selPipeCurve.Curve.GetEndPoint(1);

                    XYZ tagInsertPoint;
                    // A pipe whose end heights differ by more than 0.001 ft is tagged at the
                    // endpoint nearer the click. A level pipe is tagged at its midpoint. Example:
                    // ends at Z 10.0 and 10.5 use the nearer end, while ends both at 10.0 use the
                    // midpoint.
                    if (Math.Abs(pipeExtremeA.Z - pipeExtremeB.Z) > 0.001) {
                        double distA = ppe.pick_point.DistanceTo(pipeExtremeA);
                        double distB = ppe.pick_point.DistanceTo(pipeExtremeB);
                        tagInsertPoint = (distA < distB) ? pipeExtremeA : pipeExtremeB;
                    }
                    else {
                        tagInsertPoint = (pipeExtremeA + pipeExtremeB) * 0.5;
                    }

                    // The reference is to the whole pipe element.
                    Reference pRef = new Reference(selPipe);

                    // Compute label positions
                    XYZ labelEnd, labelKink;
                    // In a 3D view the leader runs sideways to the view direction and rises 1 ft.
                    // perpDir is −(viewDir × Z), so a view direction of (1,0,0) gives (0,1,0),
                    // with the kink at +(0,2,1) and the end at +(0,4,1) from the tag point.
                    View3D view3D = activeView as View3D;
                    if (view3D != null) {
                        XYZ viewDir = view3D.ViewDirection;
                        XYZ upDir = XYZ.BasisZ;
                        XYZ perpDir = viewDir.CrossProduct(upDir).Normalize().Negate();
                        labelKink = tagInsertPoint + (perpDir * 2.0) + (upDir * 1.0);
                        labelEnd = tagInsertPoint + (perpDir * 4.0) + (upDir * 1.0);
                    }
                    else {
                        XYZ direction = (pipeExtremeB - pipeExtremeA).Normalize();
                        XYZ diagOffset;
                        XYZ horizOffset;
                        if (Math.Abs(direction.X) > Math.Abs(direction.Y)) {
                            diagOffset = new XYZ(1, 1, 0);
                            horizOffset = new XYZ(1, 0, 0);
                        }
                        else {
                            diagOffset = new XYZ(1, 1, 0);
                            horizOffset = new XYZ(1, 0, 0);
                        }
                        // Outside 3D views the kink sits 1 ft along X and Y from the tag point and
                        // the end 2 ft further along X. For example, a point at (10,5,3) gives a
                        // kink at (11,6,3) and an end at (13,6,3).
                        labelKink = tagInsertPoint + diagOffset;
                        labelEnd = labelKink + (horizOffset * 2.0);
                    }

                    // Check for existing tags
                    List<ElementId> depsTag = GetElementId.getDependentElements(selPipe);
                    // A matching tag raises a message and this pick is skipped.
                    bool alreadyTagged = false;
                    // Only a spot dimension that depends on this pipe, lies in the active view and
                    // has its origin at the same tag point counts as a duplicate.
                    if (depsTag.Count > 0) {
                        foreach (ElementId eyedee in depsTag) {
                            SpotDimension tagelement = doc.GetElement(eyedee) as SpotDimension;
                            if (tagelement != null
                                && tagelement.Origin.IsAlmostEqualTo(tagInsertPoint)
                                && tagelement.OwnerViewId == activeView.Id) {
                                System.Windows.Forms.MessageBox.Show(
                                    ZenbeRel.res.Str("Pipe elevation already tagged at this location"));
                                alreadyTagged = true;
                                break;
                            }
                        }
                    }

                    // Nothing has been created yet, so rolling back discards only the type lookups
                    // or duplications of this pass before asking for the next pick.
                    if (alreadyTagged) {
                        t.RollBack();
                        continue;
                    }

                    // Create the spot elevation
                    SpotDimension sd = doc.Create.NewSpotElevation(
                        activeView,
                        pRef,
                        tagInsertPoint,
                        labelKink,
                        labelEnd,
                        tagInsertPoint,
                        true
                    );

                    // Adjust the dimension type if needed
                    Level lvl = PipeElevationOptions.SelectedLevel;
                    // The selected level's elevation is compared with the tag point's Z. Example:
                    // a level at 12 ft and a point at 9.5 ft give the "*" type. A point at 12 ft
                    // or higher gives the "+" type, so equal heights count as below.
                    if (lvl.get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble() > tagInsertPoint.Z) {
                        // tag should be placed from above => "*"
                        if (sd.SpotDimensionType.Id != elevAbove.Id) {
                            sd.ChangeTypeId(elevAbove.Id);
                        }
                    }
                    else {
                        // tag should be placed from below => "+"
                        if (sd.SpotDimensionType.Id != elevBelow.Id) {
                            sd.ChangeTypeId(elevBelow.Id);
                        }
                    }

                    // Assign the Level parameter
                    sd.get_Parameter(BuiltInParameter.SPOT_LEVEL_PARAM).Set(lvl.Id);
                }
                catch (Exception ex) {
                    // Disposing the started, uncommitted transaction rolls back this pick's
                    // changes. Return 0 then stops the loop.
                    log.fatal(log.eApp.Viking, "TagPipeElevation failed: " + ex.Message, true);
                    t.Dispose();
                    return 0;
                }

                // The commit keeps this tag, and the loop then asks for the next pick.
                t.Commit();
                t.Dispose();
            }

            // Reached only after the user cancels a pick.
            return 1;
        }

        /// <summary>
        /// Creates or retrieves a SpotDimensionType by name. If missing, duplicates
        /// an existing one from the project and configures relevant parameters.
        /// </summary>
        private static SpotDimensionType GetOrLoadSpotDimType(string name, string prefix,
            List<SpotDimensionType> spotDimTypes) {
            // A type found by its exact name is returned unchanged, and none of the parameters
            // below are reapplied to it.
            SpotDimensionType elevation = null;
            var query = spotDimTypes.Where(x => x.Name == name);

            if (query.Any()) {
                elevation = query.First();
            }
            else {
                // The new type is a duplicate of the first spot elevation type in the list and
                // needs the caller's open transaction. With an empty list FirstOrDefault gives
                // null, Duplicate throws, and the caller's catch ends the command.
                elevation = spotDimTypes.FirstOrDefault().Duplicate(name) as SpotDimensionType;

                // Each parameter is set in its own try. A parameter that is missing or cannot be
                // set only logs a warning, and the remaining settings still apply.
                try {
                    elevation.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD).Set(0);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set TEXT_STYLE_BOLD: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_IND_BOTTOM).Set("");
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_IND_BOTTOM: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_IND_TYPE_BOTTOM).Set(0);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_IND_TYPE_BOTTOM: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.LINE_COLOR).Set(0);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set LINE_COLOR: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_BASE).Set(2);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_BASE: " + ex.Message);
                }

                try {
                    // The prefix ("+" or "*" from the caller) is written as the elevation
                    // indicator, which is what tells the two types apart.
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_IND_ELEVATION).Set(prefix);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_IND_ELEVATION: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC).Set(0);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set TEXT_STYLE_ITALIC: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_IND_TYPE_ELEVATION).Set(0);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_IND_TYPE_ELEVATION: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_TEXT_LOCATION).Set(0);
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_TEXT_LOCATION: " + ex.Message);
                }

                try {
                    elevation.get_Parameter(BuiltInParameter.SPOT_ELEV_SYMBOL).Set(GetElementId.createElementId(-1));
                }
                catch (Exception ex) {
                    log.warn(log.eApp.Viking,
                        "TagPipeElevation: unable to set SPOT_ELEV_SYMBOL: " + ex.Message);
                }
            }

            // Either the existing type or the newly configured duplicate.
            return elevation;
        }
    }
}
