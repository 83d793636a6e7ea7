using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using Element = Autodesk.Revit.DB.Element;

using FenmeRia;

namespace ZaldeTia.UtilitiesLibrary.xPipeToFitting {
    public static class PipeToFittingCommand {
        /// <summary>
        /// The converse of FittingToPipeCommand: picks a fitting near an open connector, then a pipe
        /// with an open end; the pipe is turned to face that connector, takes its size, and is moved
        /// so that its nearest open end meets the connector, and they connect. Cancelling a pick
        /// throws and returns Failed with the message.
        /// </summary>
        public static Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements) {
            try {
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;

                // Pick the fitting, near the connector to join
                Reference pickedRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new FittingWithUnusedConnectorFilter(),
                    ZenbeRel.res.Str("Select the fitting near its open connector."));
                var targetFitting = doc.GetElement(pickedRef.ElementId) as FamilyInstance;
                Connector fittingConnector = ConnectorUtilities.getClosestConnector(targetFitting, pickedRef.GlobalPoint, true);
                if (fittingConnector == null) {
                    message = ZenbeRel.res.Str("That side of the fitting is already connected.");
                    return Result.Succeeded;
                }

                // Pick the pipe to move
                pickedRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new FittingToPipeCommand.PipeWithUnusedConnectorFilter(),
                    ZenbeRel.res.Str("Select the pipe to move and connect."));
                var pipe = doc.GetElement(pickedRef.ElementId) as Pipe;
                Connector pipeConnector = ConnectorUtilities.getClosestPipeConnector(pipe, fittingConnector.Origin);
                if (pipeConnector == null || pipeConnector.IsConnected) {
                    message = ZenbeRel.res.Str("That side of the pipe is already connected.");
                    return Result.Succeeded;
                }

                Transaction trans = new Transaction(doc, "Connect Pipe To Fitting");
                trans.Start();

                // Turn the pipe about its open end until that end faces the fitting's connector
                if (!fittingConnector.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(pipeConnector.CoordinateSystem.BasisZ)) {
                    double angle = pipeConnector.CoordinateSystem.BasisZ.AngleTo(fittingConnector.CoordinateSystem.BasisZ);
                    // Axes pointing the same way have no cross product; the fitting's Y axis then
                    // serves as the turn axis.
                    XYZ cross = angle == 0
                        ? fittingConnector.CoordinateSystem.BasisY
                        : pipeConnector.CoordinateSystem.BasisZ.CrossProduct(fittingConnector.CoordinateSystem.BasisZ);
                    Line axis = Line.CreateBound(pipeConnector.Origin, pipeConnector.Origin.Add(cross));
                    ElementTransformUtils.RotateElement(doc, pipe.Id, axis, angle - Math.PI);
                }

                // The pipe takes the fitting connector's size
                if (Math.Abs(pipeConnector.Radius - fittingConnector.Radius) > 0.0001) {
                    pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(fittingConnector.Radius * 2.0);
                }

                // Move and connect
                ConnectorUtilities.moveAndConnectConnector(doc, fittingConnector, pipeConnector, true);

                trans.Commit();
                return Result.Succeeded;
            }
            catch (Exception ex) {
                message = ex.Message;
                return Result.Failed;
            }
        }


        #region Filters

        /// <summary>
        /// Allow selection of fittings and equipment with at least 1 unused connector.
        /// </summary>
        private class FittingWithUnusedConnectorFilter : ISelectionFilter {
            public bool AllowElement(Element elem) {
                return elem is FamilyInstance instance && instance.MEPModel?.ConnectorManager != null &&
                    instance.MEPModel.ConnectorManager.UnusedConnectors.Size > 0;
            }

            public bool AllowReference(Reference reference, XYZ position) {
                return false;
            }
        }

        #endregion
    }
}
