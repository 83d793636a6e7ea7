/*
 * Holds the state of one interactive sprinkler layout in static fields shared across calls. The
 * expected order is init, setting drawOptions, specifyProtectedLocation to capture corners or
 * rooms and spaces, drawSprinklers (repeatable), then commitChanges. drawSprinklers first deletes
 * what the previous draw added, so each redraw replaces rather than stacks. commitChanges only
 * forgets those ids and leaves the elements in the model. Box, Corner and Angle geometry flows
 * from the picked points into Helpers.drawBoxSprinklers, while each room or space with area goes
 * to Helpers.drawSprinklers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary
{
    ///<summary>DrawManager: Display and Lay out the sprinkler system</summary> 
    public static class DrawManager
    {
        /// <summary>
        /// Rotation of an Angle layout in radians; it is reset to 0 before every pick and changed
        /// only for Angle.
        /// </summary>
        static double angle = 0.0;
        /// <summary>
        /// Layout corners; after a room or space draw they hold the XY extent of the laid-out areas
        /// instead of picked points.
        /// </summary>
        static XYZ p1;
        static XYZ p2;
        /// <summary>
        /// Unit vectors along the layout's length side (dir_virt) and width side (dir_horiz).
        /// </summary>
        static XYZ dir_virt;
        static XYZ dir_horiz;
        static double width = 0.0;
        static double length = 0.0;

        private static UIDocument uiDoc = null;
        private static Document doc = null;
        private static List<Element> rooms;
        private static List<Element> spaces;
        /// <summary>
        /// Ids of elements placed by the last uncommitted draw, which rollBackChanges deletes.
        /// </summary>
        private static List<ElementId> itemsAdded;
        /// <summary>
        /// Summary rows of the last draw; it is null until drawSprinklers first runs, and
        /// commitChanges returns that null before then.
        /// </summary>
        private static List<SummaryRow> tempSummary;
        /// <summary>
        /// Must run before the other members: it supplies the document used for transactions and
        /// creates itemsAdded, which rollBackChanges reads.
        /// </summary>
        public static void init(UIDocument uiDoc_, Document doc_)
        {
            uiDoc = uiDoc_;
            doc = doc_;
            itemsAdded = new List<ElementId>();
        }

        /// <summary>
        /// get first point
        /// </summary>
        /// <returns></returns>
        public static XYZ getP1()
        {
            return p1;
        }

        /// <summary>
        /// get second point
        /// </summary>
        /// <returns></returns>
        public static XYZ getP2()
        {
            return p2;
        }

        /// <summary>
        /// clear the temporary list of items added
        /// </summary>
        /// <returns></returns>
        public static List<SummaryRow> commitChanges()
        {
            // Clears the ids without deleting anything, so the drawn elements survive the next
            // rollBackChanges.
            itemsAdded.Clear();
            return tempSummary;
        }

        /// <summary> 
        /// remove user drawn items before beginning the next draw operation
        /// </summary>
        public static void rollBackChanges()
        {
            // With nothing to undo, no transaction is opened.
            if (itemsAdded.Count == 0)
                return;

            Transaction transaction = new Transaction(doc, "Rollback Contoso Sprinkler Layout");
            transaction.Start();
            try
            {
                // A failed delete is swallowed and the loop goes on; the transaction still commits
                // and the list is cleared.
                foreach (ElementId e in itemsAdded)
                {
                    try
                    {
                        doc.Delete(e);
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }
            transaction.Commit();
            itemsAdded.Clear();
        }

        /// <summary>
        /// draw sprinklers
        /// </summary>
        /// <returns></returns> 
        public static int drawSprinklers()
        {
            // Undoes the previous uncommitted draw in its own committed transaction before this
            // one starts, so redrawing with changed options replaces the earlier layout.
            rollBackChanges();
            Transaction transaction = new Transaction(doc, "Contoso Sprinkler Layout");
            transaction.Start();

            tempSummary = new List<SummaryRow>(); // summary info
            int total = 0;  // count of protected heads


            // The three rectangle layouts share one drawer fed by values from
            // specifyProtectedLocation; Angle differs only in its direction vectors and angle.
            if (drawOptions.layoutType == DrawOptions.eLayoutType.Box || drawOptions.layoutType == DrawOptions.eLayoutType.Corner ||
                 drawOptions.layoutType == DrawOptions.eLayoutType.Angle)
            {
                SummaryRow row = Helpers.drawBoxSprinklers(
                    doc, ref itemsAdded, drawOptions, p1, length, width, dir_virt, dir_horiz, angle, uiDoc);
                tempSummary.Add(row);
                total += row.sprinklers;
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.AllRooms ||
                    drawOptions.layoutType == DrawOptions.eLayoutType.PickedRooms ||
                    drawOptions.layoutType == DrawOptions.eLayoutType.PickedRoomsLinked)
            {
                // For room layouts p1 and p2 are rebuilt as the XY extent of all rooms with area;
                // the space branch below does the same for spaces.
                p1 = null;
                p2 = null;
                foreach (Room e in rooms)
                {
                    // Rooms with zero area are skipped entirely: they add no summary row and do
                    // not change the extent.
                    if (e.Area > 0)
                    {
                        BoundingBoxXYZ out_ = e.get_BoundingBox(null);

                        // A running minimum and maximum in XY only, with Z taken from whichever
                        // box last moved the corner. For example, boxes (0,0)-(5,5) then
                        // (-2,3)-(4,8) leave p1 at (-2,0) and p2 at (5,8).
                        if (p1 == null)
                            p1 = new XYZ(out_.Min.X, out_.Min.Y, out_.Min.Z);
                        if (out_.Min.X < p1.X)
                            p1 = new XYZ(out_.Min.X, p1.Y, out_.Min.Z);
                        if (out_.Min.Y < p1.Y)
                            p1 = new XYZ(p1.X, out_.Min.Y, out_.Min.Z);
                        if (p2 == null)
                            p2 = new XYZ(out_.Max.X, out_.Max.Y, out_.Max.Z);
                        if (out_.Max.X > p2.X)
                            p2 = new XYZ(out_.Max.X, p2.Y, out_.Max.Z);
                        if (out_.Max.Y > p2.Y)
                            p2 = new XYZ(p2.X, out_.Max.Y, out_.Max.Z);

                        // The room goes in the room argument with the space argument null; the
                        // space branch below swaps them.
                        SummaryRow row = Helpers.drawSprinklers(doc, ref itemsAdded, null, e, out_, drawOptions);
                        tempSummary.Add(row);
                        total += row.sprinklers;
                    }
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.AllSpaces ||
                    drawOptions.layoutType == DrawOptions.eLayoutType.PickedSpaces ||
                    drawOptions.layoutType == DrawOptions.eLayoutType.PickedSpacesLinked)
            {
                p1 = null;
                p2 = null;
                foreach (Space e in spaces)
                {
                    if (e.Area > 0)
                    {
                        BoundingBoxXYZ out_ = e.get_BoundingBox(null);
                        if (p1 == null)
                            p1 = new XYZ(out_.Min.X, out_.Min.Y, out_.Min.Z);
                        if (out_.Min.X < p1.X)
                            p1 = new XYZ(out_.Min.X, p1.Y, out_.Min.Z);
                        if (out_.Min.Y < p1.Y)
                            p1 = new XYZ(p1.X, out_.Min.Y, out_.Min.Z);
                        if (p2 == null)
                            p2 = new XYZ(out_.Max.X, out_.Max.Y, out_.Max.Z);
                        if (out_.Max.X > p2.X)
                            p2 = new XYZ(out_.Max.X, p2.Y, out_.Max.Z);
                        if (out_.Max.Y > p2.Y)
                            p2 = new XYZ(p2.X, out_.Max.Y, out_.Max.Z);

                        SummaryRow row = Helpers.drawSprinklers(doc, ref itemsAdded, e, null, out_, drawOptions);
                        tempSummary.Add(row);
                        total += row.sprinklers;
                    }
                }
            }
            // Layout types not handled above reach here with nothing drawn and a total of 0.
            transaction.Commit();
            return total;
        }

        /// <summary>
        /// Prompt the user for io the box corners of the layout
        /// </summary>
        /// <returns> true if the user selected points default value is false</returns>
        public static bool specifyProtectedLocation()
        {
            // Resets all geometry before prompting so values from the previous layout do not carry
            // over.
            angle = 0;
            dir_horiz = dir_virt = p2 = p1 = new XYZ(0, 0, 0);
            width = length = 0.0;
            if (drawOptions.layoutType == DrawOptions.eLayoutType.Box)
            {
                PickedBox box = Helpers.getBox(uiDoc);
                // A null box or point from the helpers means no input was given, and the method
                // returns false.
                if (box == null)
                    return false;
                p1 = box.Min;
                p2 = box.Max;
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.Corner)
            {
                p1 = Helpers.getPoint(uiDoc, "Pick first corner!");
                if (p1 == null)
                    return false;
                p2 = Helpers.getPoint(uiDoc, "Pick opposite corner!");
                if (p2 == null)
                    return false;
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.Angle)
            {
                p1 = Helpers.getPoint(uiDoc, "Pick first corner!");
                if (p1 == null)
                    return false;
                p2 = Helpers.getPoint(uiDoc, "Pick opposite corner! [Diagonal rectangle corner]");
                if (p2 == null)
                    return false;
                XYZ second_point = Helpers.getPoint(uiDoc, "Pick adjacent corner!");
                if (second_point == null)
                    return false;
                // Completes the parallelogram: with p1 and p2 diagonal and second_point adjacent,
                // the fourth corner is p1 + (p2 − second_point). For example, p1 (0,0), p2 (4,3)
                // and second (0,3) give (4,0).
                XYZ third_point = new XYZ(p1.X + (p2.X - second_point.X), p1.Y + (p2.Y - second_point.Y), p2.Z);
                // These swaps give p1 the smaller X on its diagonal, give second_point the smaller
                // X on the other, and then put the lower-Y of p1 and second_point in p1. Swapping
                // p1 with second_point also swaps their diagonal partners, so the pairs stay
                // diagonal.
                if (p1.X > p2.X)
                {
                    var temp = p1; p1 = p2; p2 = temp;
                }
                if (second_point.X > third_point.X)
                {
                    var temp = second_point; second_point = third_point; third_point = temp;
                }
                if (p1.Y > second_point.Y)
                {
                    var temp = p1; var temp2 = p2;
                    p1 = second_point; p2 = third_point;
                    second_point = temp; third_point = temp2;
                }
                // Continuing the example, length = |p1 − second| = 3 and width = |p2 − second| =
                // 4. So dir_virt = (0,1,0) and dir_horiz = (1,0,0).
                length = p1.DistanceTo(second_point);
                width = p2.DistanceTo(second_point);

                dir_virt = (second_point.Subtract(p1)).Divide(length);
                dir_horiz = (third_point.Subtract(p1)).Divide(width);
                // 1.5708 approximates π/2, and the sign of the asin term depends on whether the
                // width side runs below p1. In the example third_point.Y equals p1.Y, so angle =
                // 1.5708 − asin(3/3) ≈ 0, an unrotated rectangle.
                if (third_point.Y < p1.Y)
                {
                    angle = 1.5708 + Math.Asin(Math.Abs(second_point.Y - p1.Y) / length);
                }
                else
                {
                    angle = 1.5708 - Math.Asin(Math.Abs(second_point.Y - p1.Y) / length);
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.PickedRooms)
            {
                // Room and space layouts only collect elements here; an empty result shows a
                // warning and returns false. The corners stay zero until drawSprinklers rebuilds
                // them.
                rooms = Helpers.getRoom(doc, uiDoc);
                if (rooms.Count == 0)
                {
                    new utilsNameSpace.msgBox(res.Str("No rooms were selected."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.PickedSpaces)
            {
                spaces = Helpers.getSpace(doc, uiDoc);
                if (spaces.Count == 0)
                {
                    new utilsNameSpace.msgBox(res.Str("No spaces were selected."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.PickedRoomsLinked)
            {
                rooms = Helpers.getRoomLinked(doc, uiDoc);
                if (rooms.Count == 0)
                {
                    new utilsNameSpace.msgBox(res.Str("No rooms were selected."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.PickedSpacesLinked)
            {
                spaces = Helpers.getSpaceLinked(doc, uiDoc);
                if (spaces.Count == 0)
                {
                    new utilsNameSpace.msgBox(res.Str("No spaces were selected."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.AllRooms)
            {
                rooms = Helpers.getAllRoomsIncludingLinked(doc);
                if (rooms.Count == 0)
                {
                    new utilsNameSpace.msgBox(res.Str("No rooms are present in the model to perform a layout on."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (drawOptions.layoutType == DrawOptions.eLayoutType.AllSpaces)
            {
                spaces = Helpers.getAllSpacesIncludingLinked(doc);
                if (spaces.Count == 0)
                {
                    new utilsNameSpace.msgBox(res.Str("No spaces are present in the model to perform a layout on."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
                return false;

            // Axis-aligned sizes from the two corners, with directions pointing from p1 toward p2.
            // For example, p1 (10,5) and p2 (2,9) give width 8, length 4, dir_horiz (−1,0,0) and
            // dir_virt (0,1,0).
            if (drawOptions.layoutType == DrawOptions.eLayoutType.Box || drawOptions.layoutType == DrawOptions.eLayoutType.Corner)
            {
                width = p1.DistanceTo(new XYZ(p2.X, p1.Y, p1.Z));
                length = p1.DistanceTo(new XYZ(p1.X, p2.Y, p1.Z));
                dir_virt = new XYZ(0, 1, 0);
                dir_horiz = new XYZ(1, 0, 0);
                if (p2.Y < p1.Y)
                {
                    dir_virt = dir_virt.Negate();
                }
                if (p2.X < p1.X)
                {
                    dir_horiz = dir_horiz.Negate();
                }
            }
            return true;
        }

        /// <summary>
        /// Layout type and options read by both specifyProtectedLocation and drawSprinklers; set it
        /// before calling either.
        /// </summary>
        public static DrawOptions drawOptions = new DrawOptions();

    }
}
