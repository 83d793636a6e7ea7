/*
 * Lets the user join a fitting to an open pipe end. The user picks a pipe first, through a filter
 * that accepts only pipes with an unused connector. The user then picks a family instance, through
 * a filter that accepts one with a connector facing the pipe's connector, or one with no used
 * connectors. Execute chooses the pipe end nearest the first click and the fitting connector that
 * faces it, falling back to the connector nearest the second click. In one transaction it rotates
 * the fitting so the two connectors point at each other, sizes the fitting connector to the pipe,
 * and moves and connects them.
 */
using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using Element = Autodesk.Revit.DB.Element;

using ZenbeRel;
using BelsaVia;

using FenmeRia;

namespace ZaldeTia.UtilitiesLibrary.xPipeToFitting {
    public static class FittingToPipeCommand {
        public static Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements) {
            // The try wraps the picks as well as the edits, so a cancelled pick, which Revit
            // raises as an exception, also ends here with Result.Failed and the exception text in
            // message.
            try {
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;

                // Pick the pipe first
                Pipe targetPipe = null;
                // The point where the user clicked on the pipe decides which of the pipe's two end
                // connectors is used.
                XYZ targetPoint = null;
                FamilyInstance targetFitting = null;
                Connector pipeConnector = null;

                // Pick the pipe to be targeted for connection
                Reference pickedPipeRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new PipeWithUnusedConnectorFilter(),
                    ZenbeRel.res.Str("Select the pipe with open / aligned end connector."));

                // A null pick ends the command with Succeeded and no message.
                if (pickedPipeRef != null) {
                    targetPipe = doc.GetElement(pickedPipeRef.ElementId) as Pipe;
                    targetPoint = pickedPipeRef.GlobalPoint;

                    // A null connector ends the command quietly. An end that is already connected
                    // sets a message but still returns Succeeded.
                    pipeConnector = ConnectorUtilities.getClosestPipeConnector(targetPipe, targetPoint);
                    if (pipeConnector == null) {
                        return Result.Succeeded;
                    }
                    if (pipeConnector.IsConnected) {
                        message = ZenbeRel.res.Str("That side of the pipe is already connected.");
                        return Result.Succeeded;
                    }
                }
                else {
                    return Result.Succeeded;
                }

                // Pick the aligned fitting
                pickedPipeRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new AlignedConnectorFilter(pipeConnector, true),
                    ZenbeRel.res.Str("Select the fitting to move and connect."));

                // pickedPipeRef is reused for the fitting pick, so from here on its GlobalPoint is
                // the click on the fitting, and the fallback below uses it.
                if (pickedPipeRef != null) {
                    targetFitting = doc.GetElement(pickedPipeRef.ElementId) as FamilyInstance;
                    if (targetFitting == null) {
                        return Result.Succeeded;
                    }
                }

                // Find the fitting connector to connect
                Connector processedConnector =
                    ConnectorUtilities.getAlignedConnector(targetFitting, pipeConnector, true);

                // There may be no facing connector, for example when the fitting passed the filter
                // only because none of its connectors are used. The connector nearest the click on
                // the fitting is then taken. A null or already connected result stops with the
                // same message.
                if (processedConnector == null) {
                    processedConnector =
                        ConnectorUtilities.getClosestConnector(targetFitting, pickedPipeRef.GlobalPoint, true);
                    if (processedConnector == null || processedConnector.IsConnected) {
                        message = ZenbeRel.res.Str("That side of the fitting is already connected.");
                        return Result.Succeeded;
                    }
                }

                // Do all the moving and connecting
                Transaction trans = new Transaction(doc, "Connect Pipe");
                // Rotation, resizing and connecting happen in this one transaction, so they are
                // committed together.
                trans.Start();

                // Rotate the base to be aligned with the pipe
                if (!pipeConnector.CoordinateSystem.BasisZ
                        .Negate()
                        .IsAlmostEqualTo(processedConnector.CoordinateSystem.BasisZ)) {
                    // The connectors mate when the fitting's Z axis is the negation of the pipe's.
                    // AngleTo gives a value from 0 to π, and turning by angle − π about Zfitting ×
                    // Zpipe carries the fitting's Z onto −Zpipe. For example, perpendicular axes
                    // give angle π/2 and a turn of −π/2. An angle of π cannot reach this point,
                    // because the opposite case was excluded above.
                    double angle = processedConnector.CoordinateSystem.BasisZ
                        .AngleTo(pipeConnector.CoordinateSystem.BasisZ);

                    XYZ cross;
                    // With an angle of exactly 0 the axes are parallel and the cross product is
                    // the zero vector. Line.CreateBound would then get two equal points, so the
                    // pipe's BasisY is used instead, which is perpendicular to its Z. The rotation
                    // is then a half turn of −π.
                    if (angle == 0) {
                        cross = pipeConnector.CoordinateSystem.BasisY;
                    }
                    else {
                        cross = processedConnector.CoordinateSystem.BasisZ
                            .CrossProduct(pipeConnector.CoordinateSystem.BasisZ);
                    }

                    // The axis runs through the fitting connector's origin, so that point stays in
                    // place while the fitting turns.
                    Autodesk.Revit.DB.Line axis = Autodesk.Revit.DB.Line.CreateBound(
                        processedConnector.Origin,
                        processedConnector.Origin.Add(cross));

                    ElementTransformUtils.RotateElement(doc, targetFitting.Id, axis, angle - Math.PI);
                }

                // Check if pipe size matches that of the available connector
                if (Math.Abs(pipeConnector.Radius - processedConnector.Radius) > 0.0001) {
                    // Set the fitting connector size to equal the pipe size
                    Parameter largeDiameterParam;
                    // Radii are compared in Revit's internal feet with a tolerance of 0.0001. A
                    // diameter parameter behind the connector is preferred, with a radius
                    // parameter as fallback. The flag records which was found so the value is
                    // doubled for a diameter, e.g. a pipe radius of 0.0625 ft sets a diameter of
                    // 0.125 ft.
                    bool diameterParam = true;

                    largeDiameterParam = ConnectorUtilities.GetConnectorSizeParameter(
                        targetFitting,
                        processedConnector,
                        BuiltInParameter.CONNECTOR_DIAMETER);
                    if (largeDiameterParam == null) {
                        diameterParam = false;
                        largeDiameterParam = ConnectorUtilities.GetConnectorSizeParameter(
                            targetFitting,
                            processedConnector,
                            BuiltInParameter.CONNECTOR_RADIUS);
                    }

                    // If neither parameter is found, the fitting keeps its size and is still moved
                    // and connected.
                    if (largeDiameterParam != null) {
                        if (diameterParam) {
                            largeDiameterParam.Set(pipeConnector.Radius * 2.0);
                        }
                        else {
                            largeDiameterParam.Set(pipeConnector.Radius);
                        }
                    }
                }

                // Move and connect
                ConnectorUtilities.moveAndConnectConnector(doc, pipeConnector, processedConnector, true);

                // Finished move components and close transaction
                trans.Commit();

                return Result.Succeeded;
            }
            catch (Exception ex) {
                // The exception text goes back through message, and the command reports failure.
                message = ex.Message;
                return Result.Failed;
            }
        }


        #region Filters

        /// <summary>
        /// Allow selection of family instances with a connector facing the given connector,
        /// or, when allowed, with all connectors unused.
        /// </summary>
        private class AlignedConnectorFilter : ISelectionFilter {
            /// <summary>
            /// The pipe connector that candidate connectors are compared with.
            /// </summary>
            private Connector connector;
            /// <summary>
            /// When true, an instance none of whose connectors are used passes whatever its
            /// orientation.
            /// </summary>
            private bool allowUnconnectedForAnyDirection;

            /// <summary>
            /// This overload leaves allowUnconnectedForAnyDirection false, so only orientation
            /// decides.
            /// </summary>
            public AlignedConnectorFilter(Connector c) {
                connector = c;
            }

            public AlignedConnectorFilter(Connector c, bool allowUnconnectedForAnyDirection) {
                connector = c;
                this.allowUnconnectedForAnyDirection = allowUnconnectedForAnyDirection;
            }

            /// <summary>
            /// Only family instances with an MEP connector manager can pass. Instances without
            /// MEPModel are rejected through the null-conditional check.
            /// </summary>
            public bool AllowElement(Element elem) {
                if (!(elem is FamilyInstance elementInstance)) {
                    return false;
                }

                if (elementInstance.MEPModel?.ConnectorManager == null) {
                    return false;
                }

                // Equal counts of all connectors and unused connectors mean nothing on the
                // instance is connected yet.
                if (allowUnconnectedForAnyDirection && elementInstance.MEPModel.ConnectorManager.Connectors.Size ==
                    elementInstance.MEPModel.ConnectorManager.UnusedConnectors.Size) {
                    return true;
                }

                // An element passes if any of its connectors has a Z axis opposite to the pipe
                // connector's, i.e. faces it. Whether that connector is already in use is not
                // checked here.
                ConnectorSetIterator iterator =
                    FenmeRia.ConnectorUtilities.getConnectorSetIterator(elementInstance, false);

                while (iterator.MoveNext()) {
                    if (iterator.Current is Connector candidateConnector &&
                        candidateConnector.CoordinateSystem.BasisZ.Negate()
                            .IsAlmostEqualTo(connector.CoordinateSystem.BasisZ)) {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Every reference is rejected, so only AllowElement decides what can be picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) {
                return false;
            }

            private bool HasUnusedConnectors(Pipe pipe) {
                if (pipe.ConnectorManager == null) {
                    return false;
                }

                return pipe.ConnectorManager.UnusedConnectors.Size > 0;
            }
        }

        /// <summary>
        /// Allow selection of any pipe that has at least 1 unused connector.
        /// </summary>
        internal class PipeWithUnusedConnectorFilter : ISelectionFilter {
            public PipeWithUnusedConnectorFilter() {
            }

            /// <summary>
            /// Non-pipes are rejected, and so are pipes whose connectors are all in use, so fully
            /// connected pipes cannot be picked.
            /// </summary>
            public bool AllowElement(Element elem) {
                if (!(elem is Pipe pipe)) {
                    return false;
                }

                return HasUnusedConnectors(pipe);
            }

            public bool AllowReference(Reference reference, XYZ position) {
                return false;
            }

            private bool HasUnusedConnectors(Pipe pipe) {
                // A pipe without a connector manager counts as having no free connector.
                if (pipe.ConnectorManager == null) {
                    return false;
                }

                return pipe.ConnectorManager.UnusedConnectors.Size > 0;
            }
        }

        #endregion
    }
}
