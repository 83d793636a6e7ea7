/*
 * Lays out sprinkler family instances in an even grid over a room, a space or a picked rectangle,
 * and reports each layout as a row for a bound summary table. The pick and collect helpers gather
 * rooms or spaces from the host model or its links. drawSprinklers takes one of them, with a
 * bounding box and DrawOptions, and works out the row spacing ("channel") and the spacing along
 * each row. It then places a sprinkler at each grid point that falls inside the boundary, appends
 * every new id to the caller's list and returns a SummaryRow that the caller can pass to
 * Summary.addRow. Both draw methods create elements and activate family types, so the caller must
 * have a Revit transaction open.
 */
namespace xUtiltiesLibrary {

    #region Namespaces
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BelsaVia;
    using ZenbeRel;
    using FenmeRia;
    
    #endregion

    class Helpers {

        /// <summary>
        /// Returns every element in the MEP Spaces category of the given document only (no links),
        /// with no further filter, so unplaced spaces come back too.
        /// </summary>
        public static List<Element> getSpaces(Document doc) => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).ToList();

        /// <summary>
        /// Same as getSpaces but for the Rooms category; linked models are not searched.
        /// </summary>
        public static List<Element> getRooms(Document doc) => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).ToList();

        /// <summary>
        /// Lets the user pick rooms inside linked models. Each reference resolves through its
        /// RevitLinkInstance to the element in the link document, so the returned rooms belong to
        /// the link, not to doc.
        /// </summary>
        public static List<Element> getRoomLinked(Document doc, UIDocument uidoc) {
            Selection pickSetLink = uidoc.Selection;
            ElementInLinkSelectionFilter<Room> filter = new(doc);
            List<Element> collected = [];
            try {
                // PickObjects throws when the user cancels; the outer catch swallows that, so a
                // cancel before finishing yields an empty list rather than an error.
                foreach (Reference reference in pickSetLink.PickObjects(ObjectType.LinkedElement, filter, res.Str("Select room for layout"))) {
                    // A reference that fails to resolve is skipped on its own, leaving the rest of
                    // the picked references in the result.
                    try {
                        Element e = doc.GetElement(reference.ElementId);
                        if (e is RevitLinkInstance) {
                            e = (e as RevitLinkInstance).GetLinkDocument().GetElement(reference.LinkedElementId);
                        }
                        collected.Add(e);
                    } catch { }

                }
            } catch { }
            return collected;
        }
        /// <summary>
        /// Same flow as getRoomLinked, but the filter accepts only Space elements in links.
        /// </summary>
        public static List<Element> getSpaceLinked(Document doc, UIDocument uidoc) {
            Selection pickSetLink = uidoc.Selection;
            ElementInLinkSelectionFilter<Space> filter = new(doc);
            List<Element> collected = [];
            try {
                foreach (Reference reference in pickSetLink.PickObjects(ObjectType.LinkedElement, filter, res.Str("Select space for layout"))) {
                    try {
                        Element e = doc.GetElement(reference.ElementId);
                        if (e is RevitLinkInstance) {
                            e = (e as RevitLinkInstance).GetLinkDocument().GetElement(reference.LinkedElementId);
                        }
                        collected.Add(e);
                    } catch { }

                }
            } catch { }
            return collected;
        }
        /// <summary>
        /// Picks rooms in the host document only; RoomPickFilter limits hovering to the Rooms
        /// category and a cancelled pick returns an empty list.
        /// </summary>
        public static List<Element> getRoom(Document doc, UIDocument uidoc) {
            Selection pickSet = uidoc.Selection;
            RoomPickFilter filter = new();
            List<Element> collected = [];
            try {
                foreach (Reference reference in pickSet.PickObjects(ObjectType.Element, filter, res.Str("Select space for layout"))) {
                    collected.Add(doc.GetElement(reference.ElementId));
                }
            } catch { }
            return collected;
        }

        /// <summary>
        /// Host-only counterpart of getRoom for MEP spaces, using SpacePickFilter.
        /// </summary>
        public static List<Element> getSpace(Document doc, UIDocument uidoc) {
            Selection pickSet = uidoc.Selection;

            SpacePickFilter filter = new();
            List<Element> collected = [];
            try {
                foreach (Reference reference in pickSet.PickObjects(ObjectType.Element, filter, res.Str("Select space for layout"))) {
                    collected.Add(doc.GetElement(reference.ElementId));
                }
            } catch { }
            return collected;
        }

        /// <summary>
        /// Returns the clicked point, or null when picking fails; a cancelled pick also throws
        /// inside PickPoint and therefore lands in the catch, so callers must check for null.
        /// </summary>
        public static XYZ getPoint(UIDocument uiDoc, string label) {
            try {
                return uiDoc.Selection.PickPoint(label);
            } catch (Exception e) {
                log.fatal(log.eApp.VDesign, "Cannot enter pick point mode!" + System.Environment.NewLine + e.Message, true);
                return null;
            }
        }

        /// <summary>
        /// Returns the user's rectangle drawn in Enclosing style, or null on any failure, including
        /// a cancel.
        /// </summary>
        public static PickedBox getBox(UIDocument uiDoc) {
            try {
                return uiDoc.Selection.PickBox(PickBoxStyle.Enclosing, "Please outline the room to protect!");
            } catch {
                return null;
            }
        }


        /// <summary>
        /// Fills the bounding box with a grid of sprinklers and keeps only the points that lie
        /// inside the space, or inside the room when space is null, so one of the two must be
        /// non-null. A coverageType of 1 uses the maximum-AOC settings and -1 uses fixed coverage;
        /// any other value returns null and places nothing.
        /// </summary>
        public static SummaryRow drawSprinklers(Document doc, ref List<ElementId> itemsAdded, Space space, Room room, BoundingBoxXYZ box, DrawOptions drawOptions) {
            // get the right options for drawing the Sprinklers in AOC?
            FamilySymbol spk;
            double height;

            if (drawOptions.coverageType == 1) {
                spk = drawOptions.max_aoc_spk;
                height = drawOptions.max_aoc_height;


                // Revit requires a family type to be active before instances of it can be created,
                // so an inactive type is activated here.
                if (!drawOptions.max_aoc_spk.IsActive) {
                    drawOptions.max_aoc_spk.Activate();
                }

            } else if (drawOptions.coverageType == -1) {
                spk = drawOptions.fixed_coverage_spk;
                height = drawOptions.fixed_coverage_height;


                if (!drawOptions.fixed_coverage_spk.IsActive) {
                    drawOptions.fixed_coverage_spk.Activate();
                }

            } else return null;

            // The plan extents of the box; they are later overwritten with the per-sprinkler
            // coverage sizes written to AOC_X and AOC_Y.
            double xDiff = Math.Abs(box.Min.X - box.Max.X);
            double yDiff = Math.Abs(box.Min.Y - box.Max.Y);

            double spac;

            double channel, header, boxShorter, boxLonger, MaxBranch, divider;
            int direction;
            double actualAOC;

            if (drawOptions.coverageType == 1) {
                // set up the max_aoc layout
                // 1. find which direction has more spaces in it

                boxShorter = Math.Ceiling(yDiff / drawOptions.max_aoc_spacing);
                // boxShorter counts rows needed across Y and boxLonger across X. The axis with
                // fewer rows becomes the header direction, and rows are spread evenly along it.
                // Example: a 40 x 20 box with spacing 15 gives 2 and 3, so direction 0, channel =
                // 20 / 2 = 10, two rows, and MaxBranch = 40.
                boxLonger = Math.Ceiling(xDiff / drawOptions.max_aoc_spacing);

                if (boxShorter < boxLonger) {
                    channel = yDiff / boxShorter;
                    header = boxShorter;
                    MaxBranch = xDiff;
                    direction = 0;
                } else {
                    channel = xDiff / boxLonger;
                    header = boxLonger;
                    MaxBranch = yDiff;
                    direction = 1;
                }

                // SPACE SPRINKLERS
                // get the header spacing needs to be withing spacing requirements
                double maxSpac = drawOptions.max_aoc / channel < drawOptions.max_aoc_spacing ? drawOptions.max_aoc / channel : drawOptions.max_aoc_spacing;
                // get div header spacing (make all sprinklers even spacing
                divider = Math.Ceiling(MaxBranch / maxSpac);
                // Rounds the sprinkler count up and then spreads the sprinklers evenly along the
                // row. Continuing the example, divider = ceil(40 / 13) = 4 and spac = 10, so
                // actualAOC = 100.
                spac = MaxBranch / divider;

                actualAOC = spac * channel;

                // direction 0 writes channel to the X coverage and spac to the Y coverage;
                // direction 1 writes them the other way round.
                xDiff = direction == 0 ? channel : spac;
                yDiff = direction == 0 ? spac : channel;

            } else {

                // In fixed coverage the larger of the length and width sets the row spacing, and
                // the smaller sets the spacing along each row.
                bool MoreLengthThanWidth = false;

                channel = drawOptions.fixed_coverage_width;
                if (drawOptions.fixed_coverage_length > drawOptions.fixed_coverage_width) {
                    MoreLengthThanWidth = true;
                    channel = drawOptions.fixed_coverage_length;
                }

                // Example: length 16 and width 12 give channel 16. For a 40 x 20 box this gives
                // ceil(20/16) = 2 against ceil(40/16) = 3, so direction 0 and channel = 20 / 2 =
                // 10.
                boxShorter = Math.Ceiling(yDiff / channel);
                boxLonger = Math.Ceiling(xDiff / channel);

                if (boxShorter < boxLonger) {
                    channel = yDiff / boxShorter;
                    header = boxShorter;
                    MaxBranch = xDiff;
                    direction = 0;
                } else {
                    channel = xDiff / boxLonger;
                    header = boxLonger;
                    MaxBranch = yDiff;
                    direction = 1; // direction switches to be on shorter side
                }

                // size checker
                if (MoreLengthThanWidth) {
                    spac = drawOptions.fixed_coverage_width;
                } else {
                    spac = drawOptions.fixed_coverage_length;
                }
                // Continuing the example, spac starts at the width of 12, divider = ceil(40 / 12)
                // = 4, and spac becomes 40 / 4 = 10.
                divider = Math.Ceiling(MaxBranch / spac);
                spac = MaxBranch / divider;

                // For fixed coverage the reported area is the type's nominal length times width
                // (192 in the example), not the spacing actually used.
                actualAOC = drawOptions.fixed_coverage_length * drawOptions.fixed_coverage_width;
                // Chooses which coverage dimension goes to X and which to Y, from the header
                // direction and from which side is longer.
                if ((direction == 1 && MoreLengthThanWidth) || (direction == 0 && !MoreLengthThanWidth)) {
                    xDiff = drawOptions.fixed_coverage_width;
                    yDiff = drawOptions.fixed_coverage_length;
                } else if ((direction == 0 && MoreLengthThanWidth) || (direction == 1 && !MoreLengthThanWidth)) {
                    xDiff = drawOptions.fixed_coverage_length;
                    yDiff = drawOptions.fixed_coverage_width;
                } else {
                    xDiff = drawOptions.fixed_coverage_length;
                    yDiff = drawOptions.fixed_coverage_width;
                }
            }

            // add them in to the level we have
            FilteredElementCollector levels = new FilteredElementCollector(doc).OfClass(typeof(Level));
            // convert them to a bucket list
            List<Level> RevitLevels = new();
            // Host levels are collected here so that sprinklers in linked rooms or spaces can be
            // hosted on a level of this document.
            foreach (Element l in levels) {
                if (l is Level ll) {
                    RevitLevels.Add(ll);
                }
            }


            #region Drawing Sprinkls
            double startX, startY;
            startX = box.Min.X;
            startY = box.Min.Y;
            // draw the header line first
            Level SpaceLevel = null;
            int placed = 0;
            // Rows start half a channel in from the box minimum and then step by a full channel;
            // each row resets the other coordinate to the box minimum. In the example, rows sit at
            // minY + 5 and minY + 15.
            for (int i = 0; i < header; i++) {
                double addition = i == 0 ? channel / 2 : channel;

                if (direction == 0) {
                    startY += addition;
                    startX = box.Min.X;
                } else {
                    startX += addition;
                    startY = box.Min.Y;
                }

                // do channels
                for (int y = 0; y < divider; y++) {

                    // Sprinklers along a row also start half a spacing in, giving X = minX + 5,
                    // 15, 25 and 35 in the example, so 8 candidate points in all.
                    double add1 = y == 0 ? spac / 2 : spac;

                    if (direction == 0) {
                        startX += add1;
                    } else {
                        startY += add1;
                    }
                    if (space != null) {
                        // The test point sits slightly above the level elevation, while the
                        // instance itself is placed at the configured height. Points outside the
                        // boundary are skipped and not counted.
                        if (space.IsPointInSpace(new XYZ(startX, startY, space.Level.Elevation + 0.1))) {
                            placed++;
                            SpaceLevel = space.Level;
                            // A linked space's level belongs to the link, so the host level with
                            // the nearest elevation is used instead, falling back to the active
                            // view's level if the host has no levels.
                            if (space.Document.IsLinked) {
                                double elevation = space.Level.Elevation;
                                Level closestLevel = RevitLevels.OrderBy(l => Math.Abs(l.Elevation - elevation)).FirstOrDefault();
                                if (closestLevel != null) {
                                    SpaceLevel = closestLevel;
                                } else {
                                    SpaceLevel = doc.ActiveView.GenLevel;
                                }
                            }
                            // The new instance's id is appended to the caller's list. The coverage
                            // parameters are set only if the family defines them, so families
                            // without them are placed unchanged.
                            FamilyInstance drawn_instance = doc.Create.NewFamilyInstance(new XYZ(startX, startY, height), spk, SpaceLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            // send it out to the aoc
                            itemsAdded.Add(drawn_instance.Id);
                            if (drawn_instance.LookupParameter("AOC_Y") != null) {
                                drawn_instance.LookupParameter("AOC_Y").Set(yDiff);
                            }
                            if (drawn_instance.LookupParameter("AOC_X") != null) {
                                drawn_instance.LookupParameter("AOC_X").Set(xDiff);
                            }
                            if (drawn_instance.LookupParameter("ShowCoverage") != null) {
                                drawn_instance.LookupParameter("ShowCoverage").Set(1);
                            }
                        }


                    } else {
                        // Room branch, used when space is null; it follows the same steps as the
                        // space branch above.
                        if (room.IsPointInRoom(new XYZ(startX, startY, room.Level.Elevation + 0.1))) {
                            placed++;
                            SpaceLevel = room.Level;
                            if (room.Document.IsLinked) {
                                double elevation = room.Level.Elevation;
                                Level closestLevel = RevitLevels.OrderBy(l => Math.Abs(l.Elevation - elevation)).FirstOrDefault();
                                if (closestLevel != null) {
                                    SpaceLevel = closestLevel;
                                } else {
                                    SpaceLevel = doc.ActiveView.GenLevel;
                                }
                            }
                            FamilyInstance drawn_instance = doc.Create.NewFamilyInstance(new XYZ(startX, startY, height), spk, SpaceLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            // send it out to the aoc
                            itemsAdded.Add(drawn_instance.Id);
                            if (drawn_instance.LookupParameter("AOC_Y") != null) {
                                drawn_instance.LookupParameter("AOC_Y").Set(yDiff);
                            }
                            if (drawn_instance.LookupParameter("AOC_X") != null) {
                                drawn_instance.LookupParameter("AOC_X").Set(xDiff);
                            }
                            if (drawn_instance.LookupParameter("ShowCoverage") != null) {
                                drawn_instance.LookupParameter("ShowCoverage").Set(1);
                            }

                        }
                    }





                }
            }
            #endregion

            // The level name comes from the last level used for placement, or from the space's or
            // room's own level if nothing was placed. The max AOC column repeats actualAOC for
            // fixed coverage. Branch and spacing are the final channel and spac.
            return new(space != null ? SpaceLevel != null ? SpaceLevel.Name : space.Level.Name : SpaceLevel != null && SpaceLevel.Name != null ? SpaceLevel.Name : room.Level.Name, space != null ? space.Name : room.Name, placed, drawOptions.coverageType > 0 ? drawOptions.max_aoc : actualAOC, actualAOC, channel, spac);

        }
        /// <summary>
        /// Lays the grid out over a user-picked rectangle that starts at p1 and runs along dir_virt
        /// and dir_horiz. Unlike drawSprinklers, it places every grid point without a containment
        /// test, hosts each instance on the active view's level and rotates it by angle.
        /// </summary>
        public static SummaryRow drawBoxSprinklers(Document doc, ref List<ElementId> itemsAdded, DrawOptions drawOptions, XYZ p1, double length, double width, XYZ dir_virt, XYZ dir_horiz, double angle, UIDocument uiDoc) {

            // get the right options for drawing the Sprinklers in AOC?
            FamilySymbol spk;
            double height;

            if (drawOptions.coverageType == 1) {
                spk = drawOptions.max_aoc_spk;
                height = drawOptions.max_aoc_height;


                if (!drawOptions.max_aoc_spk.IsActive) {
                    drawOptions.max_aoc_spk.Activate();
                }

            } else if (drawOptions.coverageType == -1) {
                spk = drawOptions.fixed_coverage_spk;
                height = drawOptions.fixed_coverage_height;


                if (!drawOptions.fixed_coverage_spk.IsActive) {
                    drawOptions.fixed_coverage_spk.Activate();
                }

            } else return null;

            // Here spac holds the row count, and boxShorter ends up holding the spacing along each
            // row.
            double channel, spac, boxShorter, boxLonger, MaxBranch, divider;
            int direction;
            double xDiff, yDiff;
            double actualAOC;

            if (drawOptions.coverageType > 0) {
                // set up the max_aoc layout
                // 1. find which direction has more spaces in it

                boxShorter = Math.Ceiling(length / drawOptions.max_aoc_spacing);
                boxLonger = Math.Ceiling(width / drawOptions.max_aoc_spacing);

                if (boxShorter < boxLonger) {
                    channel = length / boxShorter;
                    spac = boxShorter;
                    MaxBranch = width;
                    direction = 0;
                } else {
                    channel = width / boxLonger;
                    spac = boxLonger;
                    MaxBranch = length;
                    direction = 1;
                }

                // SPACE SPRINKLERS
                // get the header spacing needs to be withing spacing requirements
                double maxSpac = drawOptions.max_aoc / channel < drawOptions.max_aoc_spacing ? drawOptions.max_aoc / channel : drawOptions.max_aoc_spacing;
                // get div header spacing (make all sprinklers even spacing
                divider = Math.Ceiling(MaxBranch / maxSpac);
                // With max_aoc 130 the cap is 13, divider = ceil(40 / 13) = 4, and the spacing
                // along each row is 10.
                boxShorter = MaxBranch / divider;

                actualAOC = boxShorter * channel;

                xDiff = direction == 0 ? channel : boxShorter;
                yDiff = direction == 0 ? boxShorter : channel;

            } else {

                bool MoreLengthThanWidth = false;

                channel = drawOptions.fixed_coverage_width;
                if (drawOptions.fixed_coverage_length > drawOptions.fixed_coverage_width) {
                    MoreLengthThanWidth = true;
                    channel = drawOptions.fixed_coverage_length;
                }

                boxShorter = Math.Ceiling(length / channel);
                boxLonger = Math.Ceiling(width / channel);

                if (boxShorter < boxLonger) {
                    channel = length / boxShorter;
                    spac = boxShorter;
                    MaxBranch = width;
                    direction = 0;
                } else {
                    channel = width / boxLonger;
                    spac = boxLonger;
                    MaxBranch = length;
                    direction = 1; // direction switches to be on shorter side
                }

                // size checker
                if (MoreLengthThanWidth) {
                    boxShorter = drawOptions.fixed_coverage_width;
                } else {
                    boxShorter = drawOptions.fixed_coverage_length;
                }
                divider = Math.Ceiling(MaxBranch / boxShorter);
                boxShorter = MaxBranch / divider;

                actualAOC = drawOptions.fixed_coverage_length * drawOptions.fixed_coverage_width;
                // The direction test here is the reverse of the one in drawSprinklers: direction 0
                // with the longer length puts the length on X.
                if ((direction == 0 && MoreLengthThanWidth) || (direction == 1 && !MoreLengthThanWidth)) {
                    xDiff = drawOptions.fixed_coverage_length;
                    yDiff = drawOptions.fixed_coverage_width;
                } else if ((direction == 0 && !MoreLengthThanWidth) || (direction == 1 && MoreLengthThanWidth)) {
                    xDiff = drawOptions.fixed_coverage_width;
                    yDiff = drawOptions.fixed_coverage_length;
                } else {
                    xDiff = drawOptions.fixed_coverage_length;
                    yDiff = drawOptions.fixed_coverage_width;
                }
            }




            #region Drawing Sprinkls
            // Each row is offset half a channel from p1 and then steps a full channel along its
            // direction vector. Within a row, each sprinkler is offset half a spacing and then a
            // full spacing, giving 5, 15, 25 and 35 in the example.
            for (int i = 0; i < spac; i++) {
                double add = i * channel + 0.5 * channel;

                XYZ placeVirtual;
                if (direction == 0) {

                    placeVirtual = p1.Add(dir_virt.Multiply(add));
                } else {
                    placeVirtual = p1.Add(dir_horiz.Multiply(add));

                }

                for (int y = 0; y < divider; y++) {

                    double virt = y * boxShorter + 0.5 * boxShorter;

                    XYZ placeHorizontal;
                    if (direction == 0) {
                        placeHorizontal = placeVirtual.Add(dir_horiz.Multiply(virt));
                    } else {
                        placeHorizontal = placeVirtual.Add(dir_virt.Multiply(virt));
                    }

                    // The computed point's Z is replaced by the configured height, so p1's
                    // elevation has no effect.
                    XYZ locationRef = new(placeHorizontal.X, placeHorizontal.Y, height);
                    FamilyInstance drawn_instance = doc.Create.NewFamilyInstance(locationRef, spk, uiDoc.ActiveView.GenLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    // send it out to the aoc
                    itemsAdded.Add(drawn_instance.Id);
                    if (drawn_instance.LookupParameter("AOC_Y") != null) {
                        drawn_instance.LookupParameter("AOC_Y").Set(yDiff);
                    }
                    if (drawn_instance.LookupParameter("AOC_X") != null) {
                        drawn_instance.LookupParameter("AOC_X").Set(xDiff);
                    }
                    if (drawn_instance.LookupParameter("ShowCoverage") != null) {
                        drawn_instance.LookupParameter("ShowCoverage").Set(1);
                    }

                    // Rotation turns the instance about a vertical line through its location, and
                    // it happens only for families that have the ShowCoverage parameter.
                    if (drawn_instance.LookupParameter("ShowCoverage") != null && angle != 0) {
                        Line axis = Line.CreateBound(locationRef, new XYZ(locationRef.X, locationRef.Y, locationRef.Z + 1));
                        ElementTransformUtils.RotateElement(doc, drawn_instance.Id, axis, angle);

                    }


                }

            }
            #endregion

            // The summary level is the active view's associated level read as a string, not a
            // level chosen per sprinkler.
            string level = doc.ActiveView.get_Parameter(BuiltInParameter.PLAN_VIEW_LEVEL).AsString();

            // The count is rows times sprinklers per row, 8 in the example, because every grid
            // point is placed.
            return new(level, "Manually Picked", (int)spac * (int)divider, drawOptions.coverageType > 0 ? drawOptions.max_aoc : actualAOC, actualAOC, channel, boxShorter);

        }

        /// <summary>
        /// KeyPress handler for numeric text boxes that accepts control keys, digits and a single
        /// decimal point; every other key, including a minus sign, is swallowed. The sender must be
        /// a TextBox for the second check to work.
        /// </summary>
        public static void validateNumber(object sender, System.Windows.Forms.KeyPressEventArgs e) {

            // check if char is control operator (backspace)
            // check if char is digit
            // check if the char is a decimal and we are not dealing with another decimal
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) &&
                (e.KeyChar != '.')) {
                e.Handled = true;
            }

            // only allow one decimal point
            if (e.KeyChar == '.'
                && (sender as System.Windows.Forms.TextBox).Text.IndexOf('.') > -1) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Measures each item's text with a temporary Label and returns the widest preferred width
        /// in pixels, or 0 for an empty list.
        /// </summary>
        public static int DropDownWidth(System.Windows.Forms.ComboBox myCombo) {
            int maxWidth = 0;
            int temp = 0;
            System.Windows.Forms.Label label1 = new();
            foreach (var obj in myCombo.Items) {

                label1.Text = obj.ToString();
                temp = label1.PreferredWidth;
                if (temp > maxWidth) {
                    maxWidth = temp;
                }
            }
            label1.Dispose();
            return maxWidth;
        }

        /// <summary>
        /// Returns the host's spaces followed by the spaces of every loaded link. Unloaded links
        /// have no document and are skipped. Two instances of the same link add that link's spaces
        /// twice.
        /// </summary>
        public static List<Element> getAllSpacesIncludingLinked(Document doc) {
            List<Element> collected = new List<Element>();

            // First, collect spaces from the active document
            FilteredElementCollector collector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces);
            collected.AddRange(collector.ToList());

            // Now, collect spaces from all linked documents
            FilteredElementCollector collectorLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
            foreach (RevitLinkInstance linkInstance in collectorLinks) {
                Document linkedDoc = linkInstance.GetLinkDocument();

                // Ensure the link is loaded
                if (linkedDoc != null) {
                    FilteredElementCollector linkedCollector = new FilteredElementCollector(linkedDoc).OfCategory(BuiltInCategory.OST_MEPSpaces);
                    collected.AddRange(linkedCollector.ToList());
                }
            }

            return collected;
        }

        /// <summary>
        /// Room counterpart of getAllSpacesIncludingLinked, with the same rules for loaded links
        /// and repeated instances.
        /// </summary>
        public static List<Element> getAllRoomsIncludingLinked(Document doc) {
            List<Element> collected = [];

            // First, collect rooms from the active document
            FilteredElementCollector collector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms);
            collected.AddRange(collector.ToList());

            // Now, collect rooms from all linked documents
            FilteredElementCollector collectorLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
            foreach (RevitLinkInstance linkInstance in collectorLinks) {
                Document linkedDoc = linkInstance.GetLinkDocument();

                // Ensure the link is loaded
                if (linkedDoc != null) {
                    FilteredElementCollector linkedCollector = new FilteredElementCollector(linkedDoc).OfCategory(BuiltInCategory.OST_Rooms);
                    collected.AddRange(linkedCollector.ToList());
                }
            }

            return collected;


        }


        /// <summary>
        /// Selection filter for picking elements of type T inside linked models. AllowElement
        /// accepts everything, so link instances can be hovered, and the type decision is made per
        /// reference.
        /// </summary>
        public class ElementInLinkSelectionFilter<T>(Document doc) : ISelectionFilter where T : Element {

            private Document _doc = doc;

            /// <summary>
            /// Holds the link document behind the most recent reference checked; it is reset to
            /// null on each call, so it only describes the last hover.
            /// </summary>
            public Document LinkedDocument { get; private set; }
            public bool LastCheckedWasFromLink => LinkedDocument != null;

            public bool AllowElement(Element e) => true;

            public bool AllowReference(Reference r, XYZ p) {
                LinkedDocument = null;
                Element elem = _doc.GetElement(r);
                if (elem is RevitLinkInstance) {
                    RevitLinkInstance rli = elem as RevitLinkInstance;
                    LinkedDocument = rli.GetLinkDocument();
                    // The reference's LinkedElementId identifies the element within the link
                    // document, not within the host.
                    elem = LinkedDocument.GetElement(r.LinkedElementId);
                }
             
                // References to host elements are also accepted when they are of type T.
                return elem is T;

            }
        }

        /// <summary>
        ///  Get Room Filter
        /// </summary>
        class RoomPickFilter : ISelectionFilter {
            /// <summary>
            /// Accepts only non-null elements whose category id matches the Rooms built-in
            /// category; elements without a category are rejected.
            /// </summary>
            public bool AllowElement(Element e) {
                if (e == null) {
                    return false;
                }
                if (e.Category == null) {
                    return false;
                }
                return e.Category.Id.getElementId() == (int)BuiltInCategory.OST_Rooms;
            }

            /// <summary>
            /// Always returns false; only AllowElement decides what can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) {
                return false;
            }
        }

        class SpacePickFilter : ISelectionFilter {
            public bool AllowElement(Element e) {
                // Same check as RoomPickFilter, done in one expression for the MEP Spaces
                // category.
                return e?.Category != null && e.Category.Id.getElementId() == (int)BuiltInCategory.OST_MEPSpaces;
            }
            public bool AllowReference(Reference r, XYZ p) {
                return false;
            }
        }


    }

    /// <summary>
    /// Holds the summary rows in a BindingList, so a bound grid sees each row as it is added.
    /// </summary>
    public class Summary {

        /*
         *      
         * Level
         * Space Name
         * Sprinklers
         * Max AOC
         * Actual AOC %
         * Branch
         * Spk_spac
        */

        #region Fields & Properties
        public System.Windows.Forms.BindingSource source { get; set; }
        /// <summary>
        /// Created in the constructor; source is left unset until a caller assigns it.
        /// </summary>
        public System.ComponentModel.BindingList<SummaryRow> summary { get; set; }

        #endregion


        public Summary() {
            this.summary = new System.ComponentModel.BindingList<SummaryRow>();

        }

        /// <summary>
        /// Appends one layout result; adding to the BindingList raises its list-changed
        /// notification to bound controls.
        /// </summary>
        public void addRow(SummaryRow row) => this.summary.Add(row);
    }

    /// <summary>
    /// One line of the layout summary, in the column order listed in Summary.
    /// </summary>
    public class SummaryRow {
        #region Fields & Properties
        public string level { get; set; }
        public string name { get; set; }
        public int sprinklers { get; set; }
        public double max_aoc { get; set; }
        public double actual_aoc { get; set; }
        public double branch { get; set; }
        public double spk_spac { get; set; }

        #endregion
        /// <summary>
        /// The four numeric values are rounded to 2 decimals only here. Values assigned later
        /// through the setters are stored as given.
        /// </summary>
        public SummaryRow(string level, string name, int sprinklers, double max_aoc, double actual_aoc, double branch, double spk_spac) {
            this.level = level;
            this.name = name;
            this.sprinklers = sprinklers;
            this.max_aoc = Math.Round(max_aoc, 2);
            this.actual_aoc = Math.Round(actual_aoc, 2);
            this.branch = Math.Round(branch, 2);
            this.spk_spac = Math.Round(spk_spac, 2);
        }

    }
}
