#region Namespaces
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using RevitUtilsNameSpace;
using System.Printing;
using Autodesk.Revit.DB.Plumbing;
using System.IO.Compression;
using BelsaVia;
#endregion
namespace ZaldeTia.UtilitiesLibrary.xCenterSprinklerInTile
{
    public class CenterSprinklerInTile
    {
        public enum CenterMode
        {
            Center,
            CenterOffset
        }
        public static int Process(UIApplication uiapp, CenterMode mode)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                while (true)
                {
                    Element FedMainElement;
                    try
                    {
                        FedMainElement = PickUtils.PickSprinkler(uidoc);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Cancelling the sprinkler pick is the normal way to end the loop.
                        break;
                    }
                    FamilyInstance spr = FedMainElement as FamilyInstance;
                    if (spr == null)
                    {
                        System.Windows.MessageBox.Show(ZenbeRel.res.Str("Selected sprinkler is invalid"));
                        // A pick that is not a FamilyInstance stops the whole command rather than
                        // asking again.
                        break;
                    }
                    XYZ corner1;
                    XYZ corner2;
                    XYZ corner3;
                    //if click center pick 2 points, if click center offset, get 3 points
                    try
                    {
                        if (mode == CenterMode.CenterOffset)
                        {
                            corner1 = uidoc.Selection.PickPoint(ZenbeRel.res.Str("Pick first corner of ceiling tile"));
                            corner2 = uidoc.Selection.PickPoint(ZenbeRel.res.Str("Pick adjacent corner of ceiling tile (along longest edge)"));
                            corner3 = uidoc.Selection.PickPoint(ZenbeRel.res.Str("Pick corner opposite of point 1 or 2 on the side you want the sprinkler offset to"));
                        }
                        else
                        {
                            corner1 = uidoc.Selection.PickPoint(ZenbeRel.res.Str("Pick first corner of ceiling tile"));
                            corner2 = uidoc.Selection.PickPoint(ZenbeRel.res.Str("Pick second corner of ceiling tile diagonally opposite the first corner"));
                            corner3 = null;
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Cancelling any corner pick also ends the loop, and no partial move is
                        // made.
                        break;
                    }

                    LocationPoint loc = spr.Location as LocationPoint;
                    XYZ newPoint;
                    if (mode == CenterMode.CenterOffset)
                    {
                        //we need to find the center of the ceiling tile
                        //our first vector is along the longest edge | we can use this to find the distance from the edge to place the sprinkler if we normailze it
                        XYZ v1 = corner2 - corner1;
                        // The long edge is projected to the XY plane before normalising, so the
                        // offset stays horizontal.
                        XYZ ortho1 = new XYZ(v1.X, v1.Y, 0).Normalize();
                        // Scales the flattened unit direction back to the plan length of the long
                        // edge. Z is ignored, so corners picked at different heights do not change
                        // the offset distance.
                        XYZ offsetDist1 = ortho1 * Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y);

                        //In order to find one side to offset to we set another vector tot the third corner | we can use this to find the distance from between the two parallel edges/vectors
                        XYZ v2 = corner3 - corner1;
                        ortho1 = offsetDist1.Normalize();
                        // The result is half of v2 from corner1, then a quarter of the long edge
                        // along it. For example, with corner1 (0,0), corner2 (4,0) and corner3
                        // (0,2), this gives (0,1) + (1,0) = (1,1). If corner3 is diagonal at
                        // (4,2), it gives (2,1) + (1,0) = (3,1).
                        XYZ vectorCenter = corner1 + v2 * 0.5 + ortho1 * (offsetDist1.GetLength() * 0.25);

                        //creating our new point
                        newPoint = new XYZ(vectorCenter.X, vectorCenter.Y, loc.Point.Z);
                    }
                    else
                    {
                        //we simply take the middle of the two points between 
                        newPoint = (corner1 + corner2) * 0.5;
                        // Overwrites the midpoint's Z with the sprinkler's own Z, so the move is
                        // purely in plan.
                        newPoint = new XYZ(newPoint.X, newPoint.Y, loc.Point.Z);
                    }


                    using (Transaction tr = new Transaction(doc, "Center Sprinklers"))
                    try
                    {
                        tr.Start();
                        // Moving through the LocationPoint keeps the instance and its connections
                        // and parameters, rather than re-placing the family.
                        loc.Point = newPoint;
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failed move is rolled back and logged, and the loop goes on to the
                        // next pick.
                        tr.RollBack();
                        log.fatal(log.eApp.revitAPI, "Failed to move sprinkler to center point" + ex.Message, true);
                    }
                }
                // Returns 1 when the loop ends by cancel or an invalid pick. Returns 0 only when
                // an unexpected exception escapes.
                return 1;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revitAPI, "CenterSprinklerInTile failed: " + ex.Message, true);
                return 0;
            }
        }
    }
}
