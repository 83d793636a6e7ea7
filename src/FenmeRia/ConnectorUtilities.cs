/*
 * Static helpers for Revit MEP connectors on pipes, flex pipes and family instances such as
 * sprinklers and fittings. They locate connectors, classify sprinkler orientation, walk
 * connections across elements, move and join connectors, and measure distances along connector
 * axes. Most lookups go through getConnectorSetIterator, which returns null for elements without a
 * readable connector manager, so several callers test for null first. Neighbour traversal is built
 * on getNextConnector, used directly by getAllConnectedElements and breadth-first by
 * extractSystemElementIds. getCustomConnectorSet packs an element's connectors into a
 * ConnectionSet, whose constructor classifies the owner and whose CheckElbowAngle refines an elbow
 * once the connectors are collected.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenmeRia
{
    public class ConnectorUtilities
    {
        /// <summary>
        /// True when the first End connector's Z axis points straight down, within 0.001; a
        /// sprinkler with no End connector counts as not upright.
        /// </summary>
        public static bool isUpright(FamilyInstance spk)
        {
            Connector connector = getSprinklerConnector(spk);
            if (connector == null)
            {
                return false;
            }
            return connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, 0, -1), 0.001);
        }

        /// <summary>
        /// Finds the instance parameter that drives a connector size. The connector's family info
        /// maps the built-in parameter to an associated family parameter, and that parameter's
        /// definition is then looked up on the instance. Returns null when no family parameter is
        /// associated or the id does not resolve to a ParameterElement.
        /// </summary>
        public static Parameter GetConnectorSizeParameter(FamilyInstance fitting, 
            Connector connector,
            BuiltInParameter connectorParameter)
        {
            //try and get the size parameter
            MEPFamilyConnectorInfo mepFamCon = (MEPFamilyConnectorInfo)connector.GetMEPConnectorInfo();
            ElementId parmId = mepFamCon
                .GetAssociateFamilyParameterId(
                    new ElementId(connectorParameter));
            if (parmId != ElementId.InvalidElementId)
            {
                ParameterElement sizeParameterElement = fitting.Document.GetElement(parmId) as ParameterElement;
                if (sizeParameterElement != null)
                {
                    var sizeParameterDefinition = sizeParameterElement.GetDefinition();
                    return fitting.get_Parameter((Definition)sizeParameterDefinition);
                }
            }
            return null;
        }

        /// <summary>
        /// Mirror of isUpright: true when the first End connector's Z axis points straight up,
        /// within 0.001.
        /// </summary>
        public static bool isPendent(FamilyInstance spk)
        {
            Connector connector = getSprinklerConnector(spk);
            if (connector == null)
            {
                return false;
            }
            return connector.CoordinateSystem.BasisZ.IsAlmostEqualTo(new XYZ(0, 0, 1), 0.001);
        }

        /// <summary>
        /// A sprinkler as its family places it: connector straight up (pendent) or straight down
        /// (upright). Angled heads are not.
        /// </summary>
        public static bool isSprinklerDefaultOrientation(FamilyInstance spk)
        {
            return isPendent(spk) || isUpright(spk);
        }

        /// <summary>
        /// True when the Z components of the connector's X and Z axes are exactly zero, so both
        /// axes lie in a horizontal plane; unlike the orientation checks above, no tolerance is
        /// applied.
        /// </summary>
        public static bool isHorizontal(FamilyInstance spk)
        {
            Connector connector = getSprinklerConnector(spk);
            if (connector == null)
            {
                return false;
            }

            return connector.CoordinateSystem.BasisX.Z == 0
                            && connector.CoordinateSystem.BasisX.Z == 0
                            && connector.CoordinateSystem.BasisZ.Z == 0;
        }

        /// <summary>
        /// Origin of the End connector nearest to_find, or null when there is none. By default only
        /// unused connectors are considered, so an end already joined to another element is skipped
        /// unless can_be_connected is true. Because the comparison is strict, a tie keeps the
        /// connector met first.
        /// </summary>
        public static XYZ getClosestPipeConnectorXYZ(Pipe pipe, XYZ to_find, bool can_be_connected = false)
        {
            ConnectorSetIterator connectors;
            if (can_be_connected)
            {
                connectors = pipe.ConnectorManager.Connectors.ForwardIterator();
            }
            else
            {
                connectors = pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
            }

            double closest_distance = 0;
            XYZ closest_coord = null;
            while (connectors.MoveNext())
            {
                Connector connector = (Connector)connectors.Current;
                if (connector.ConnectorType == ConnectorType.End)
                {
                    double distance = to_find.DistanceTo(connector.Origin);
                    // The closest_coord == null test admits the first candidate, so the starting
                    // distance of 0 never blocks it.
                    if (distance < closest_distance || closest_coord == null)
                    {
                        closest_coord = connector.Origin;
                        closest_distance = distance;
                    }
                }
            }

            return closest_coord;
        }

        /// <summary>
        /// The same nearest-End search as getClosestPipeConnectorXYZ, but over all connectors,
        /// connected or not, and returning the connector itself.
        /// </summary>
        public static Connector getClosestPipeConnector(Pipe pipe, XYZ to_find)
        {
            ConnectorSetIterator connectors = pipe.ConnectorManager.Connectors.ForwardIterator();
            double closest_distance = 0;
            Connector closest_connector = null;
            while (connectors.MoveNext())
            {
                Connector connector = (Connector)connectors.Current;
                if (connector.ConnectorType == ConnectorType.End)
                {
                    double distance = to_find.DistanceTo(connector.Origin);
                    if (distance < closest_distance || closest_connector == null)
                    {
                        closest_connector = connector;
                        closest_distance = distance;
                    }
                }
            }

            return closest_connector;
        }

        /// <summary>
        /// FlexPipe variant of getClosestPipeConnector, with the same rules.
        /// </summary>
        public static Connector getClosestFlexPipeConnector(FlexPipe pipe, XYZ to_find)
        {
            ConnectorSetIterator connectors = pipe.ConnectorManager.Connectors.ForwardIterator();
            double closest_distance = 0;
            Connector closest_connector = null;
            while (connectors.MoveNext())
            {
                Connector connector = (Connector)connectors.Current;
                if (connector.ConnectorType == ConnectorType.End)
                {
                    double distance = to_find.DistanceTo(connector.Origin);
                    if (distance < closest_distance || closest_connector == null)
                    {
                        closest_connector = connector;
                        closest_distance = distance;
                    }
                }
            }

            return closest_connector;
        }

        /// <summary>
        /// Origin of the sprinkler's first End connector, read from its coordinate system.
        /// </summary>
        public static XYZ getSprinklerConnectorOrigin(FamilyInstance spk)
        {
            return getSprinklerConnector(spk).CoordinateSystem.Origin;
        }

        /// <summary>
        /// Returns the Y axis of the pipe's first End connector, flipped when needed so its Z
        /// component is not negative; for example, a BasisY of (0, 0, -1) comes back as (0, 0, 1).
        /// Returns null when the pipe has no End connector.
        /// </summary>
        public static XYZ getConnectorNormalDirection(Pipe pipe)
        {
            ConnectorSetIterator connectors = pipe.ConnectorManager.Connectors.ForwardIterator();
            while (connectors.MoveNext())
            {
                Connector connector = (Connector)connectors.Current;
                if (connector.ConnectorType == ConnectorType.End)
                {
                    XYZ basis_y = connector.CoordinateSystem.BasisY;
                    if (basis_y.Z < 0)
                    {
                        return basis_y.Negate();
                    }

                    return basis_y;
                }
            }

            return null;
        }

        /// <summary>
        /// Moves the mover's whole owning element by the offset between the two origins so they
        /// coincide, then joins them unless connect is false. Example: a target at (5, 0, 0) and a
        /// mover at (2, 0, 0) move the owner by (3, 0, 0). Nothing happens when either connector is
        /// already connected.
        /// </summary>
        public static void moveAndConnectConnector(Document doc, Connector target, Connector mover, bool connect = true)
        {
            if (mover.IsConnected || target.IsConnected)
            {
                return;
            }

            XYZ move_vector = target.Origin.Subtract(mover.Origin);
            // The move comes first so that the connection is made between coincident connectors.
            ElementTransformUtils.MoveElement(doc, mover.Owner.Id, move_vector);
            if (connect)
            {
                target.ConnectTo(mover);
            }
        }

        /// <summary>
        /// Breadth-first walk over everything reachable from e through physical connections,
        /// returning the ids of all visited elements, e included. The dictionary acts as the
        /// visited set: each element is expanded only once, which is what ends the loop on networks
        /// that contain rings.
        /// </summary>
        public static List<ElementId> extractSystemElementIds(Element e)
        {
            var list_e = new List<Element>() { e };

            var hash = new Dictionary<ElementId, bool>();
            while (list_e.Count > 0)
            {
                var newlist = new List<Element>();
                foreach (var ele in list_e)
                {
                    if (!hash.ContainsKey(ele.Id))
                    {
                        hash[ele.Id] = true;
                        newlist.AddRange(getAllConnectedElements(ele));
                    }
                }

                // The next level may hold duplicates or elements already seen; the visited check
                // on the following pass filters them out.
                list_e = newlist;
            }

            return hash.Keys.ToList();
        }

        /// <summary>
        /// Owners of the elements on the far side of e's connected, non-logical connectors.
        /// Connections that lead back to e are skipped, and an element joined through two
        /// connectors appears twice.
        /// </summary>
        public static List<Element> getAllConnectedElements(Element e)
        {
            var elements = new List<Element>();

            ConnectorSetIterator iterator = getConnectorSetIterator(e);

            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    Connector c = (Connector)iterator.Current;
                    if (c.IsConnected)
                    {
                        // Logical connectors are skipped so that only physical links count.
                        if (checkIfLogicalConnector(c)) continue;

                        Connector nextC = getNextConnector(c);

                        if (nextC != null)
                        {
                            if (nextC.Owner != null)
                            {
                                if (nextC.Owner.Id == e.Id) continue;
                            }

                            elements.Add(nextC.Owner);
                        }
                    }
                }
            }
            return elements;
        }

        /// <summary>
        /// First End connector of the sprinkler, or null when it has none; whether it is connected
        /// is not checked.
        /// </summary>
        public static Connector getSprinklerConnector(FamilyInstance spk)
        {
            ConnectorSetIterator iterator = getConnectorSetIterator(spk);

            while (iterator.MoveNext())
            {
                Connector c = (Connector)iterator.Current;
                if (c.ConnectorType == ConnectorType.End)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// The sprinkler's first End connector that is still free, or null when it is connected.
        /// </summary>
        public static Connector getUnconnectedSprinklerConnector(FamilyInstance spk)
        {
            ConnectorSetIterator iterator = getConnectorSetIterator(spk, true);
            while (iterator != null && iterator.MoveNext())
            {
                Connector c = (Connector)iterator.Current;
                if (c.ConnectorType == ConnectorType.End)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// A free, physical pipe end: an End connector that nothing is connected to.
        /// </summary>
        public static bool isValidUnconnectedPipeConnector(Connector c)
        {
            return c != null && !c.IsConnected && !checkIfLogicalConnector(c) && c.ConnectorType == ConnectorType.End;
        }

        /// <summary>
        /// Existence check: the reference point only serves to rank candidates, so any free pipe
        /// end makes this true.
        /// </summary>
        public static bool hasValidUnconnectedPipeConnector(Element e)
        {
            return getClosestValidUnconnectedPipeConnector(e, XYZ.Zero) != null;
        }

        /// <summary>
        /// Of the element's free pipe ends, the one nearest xyz; null when it has none.
        /// </summary>
        public static Connector getClosestValidUnconnectedPipeConnector(Element e, XYZ xyz)
        {
            // Only unused connectors are fetched, and each one is still filtered by
            // isValidUnconnectedPipeConnector, which also rejects logical and non-End connectors.
            ConnectorSetIterator iterator = getConnectorSetIterator(e, true);
            Connector closest_connector = null;
            double closest_distance = 0;
            while (iterator != null && iterator.MoveNext())
            {
                Connector c = (Connector)iterator.Current;
                double distance = c.Origin.DistanceTo(xyz);
                if (isValidUnconnectedPipeConnector(c) && (closest_connector == null || distance < closest_distance))
                {
                    closest_connector = c;
                    closest_distance = distance;
                }
            }

            return closest_connector;
        }

        /// <summary>
        /// True when the element has no connectors (only free ones when unused is set), or none
        /// can be read.
        /// </summary>
        public static bool isConnectorSetEmpty(Element e, bool unused = false)
        {
            ConnectorSetIterator iterator = getConnectorSetIterator(e, unused);
            return iterator == null || !iterator.MoveNext();
        }

        public static bool checkIfLogicalConnector(Connector c)
        {
            return c.ConnectorType == ConnectorType.Logical;
        }

        /// <summary>
        /// Finds the connector on another element that this connector is joined to by scanning its
        /// references. Logical connectors, connectors on the same owner and unconnected ones are
        /// passed over, and null is returned when nothing qualifies.
        /// </summary>
        public static Connector getNextConnector(Connector connector)
        {
            ConnectorSetIterator iterator = connector.AllRefs.ForwardIterator();
            while (iterator.MoveNext())
            {
                try
                {
                    Connector c = (Connector)iterator.Current;
                    if (c.ConnectorType == ConnectorType.Logical) continue;
                    if (!connector.Owner.Id.Equals(c.Owner.Id) && c.IsConnected)
                    {
                        return c;
                    }
                }
                catch
                {
                    // do nothing - this should normally work, but we catch exceptions just in case
                    // this will break on someone's machine...
                }
            }
            return null;
        }

        /// <summary>
        /// Breaks every link between this connector and the connectors it references; references it
        /// is not connected to are left alone.
        /// </summary>
        public static void disconnectConnector(Connector connector)
        {
            foreach (Connector c in connector.AllRefs)
            {
                if (connector.IsConnectedTo(c))
                {
                    connector.DisconnectFrom(c);
                }
            }
        }

        /// <summary>
        /// Central accessor for an element's connectors. Pipes and flex pipes use their own
        /// manager, and valid family instances use their MEP model's manager. Returns null for any
        /// other element or for an invalid manager; unused switches to the set of connectors with
        /// nothing attached.
        /// </summary>
        public static ConnectorSetIterator getConnectorSetIterator(Element e, bool unused = false)
        {
            //could return the set of connectors
            ConnectorManager cm = null;
            if (ElementTypeUtils.isPipe(e))
            {
                Pipe pipe = (Pipe)e;
                cm = pipe.ConnectorManager;
            }
            else if (ElementTypeUtils.isFlexPipe(e))
            {
                FlexPipe pipe = (FlexPipe)e;
                cm = pipe.ConnectorManager;
            }
            else if (e is FamilyInstance fi && fi.IsValidObject)
            {
                // MEPModel can be null for non-MEP families, which leaves the manager null.
                cm = ((FamilyInstance)e).MEPModel?.ConnectorManager;
            }

            if (cm == null || cm.IsValidObject == false)
            {
                return null;
            }

            if (unused)
            {
                return cm.UnusedConnectors.ForwardIterator();
            }

            return cm.Connectors.ForwardIterator();
        }

        /// <summary>
        /// This element's own connected, non-logical connectors, leaving out skip when given;
        /// unlike getAllConnectedElements, it returns the local connectors, not the neighbours.
        /// </summary>
        public static List<Connector> getAllConnectedElementConnectors(Element e, Connector skip = null)
        {
            List<Connector> connectors = new List<Connector>();
            ConnectorSetIterator iterator = getConnectorSetIterator(e);

            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    Connector c = (Connector)iterator.Current;
                    if (c.IsConnected)
                    {
                        if (checkIfLogicalConnector(c)) continue;
                        if (skip != null && c.Equals(skip)) continue;
                        connectors.Add(c);
                    }
                }
            }
            return connectors;
        }

        /// <summary>
        /// Builds a ConnectionSet for e, with skip stored as its inlet. Connected connectors go
        /// into connectors and are indexed by type in connector_map. End connectors, connected or
        /// not, go into angle_check_connectors, and into all_end_connectors unless they are skip;
        /// skip itself serves only the angle check. error is set when e has no readable connector
        /// manager.
        /// </summary>
        public static ConnectionSet getCustomConnectorSet(Element e, Connector skip = null)
        {
            ConnectionSet set = new ConnectionSet(skip, e);
            ConnectorSetIterator iterator = getConnectorSetIterator(e);
            
            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    Connector c = (Connector)iterator.Current;
                    if (c.IsConnected)
                    {
                        if (checkIfLogicalConnector(c)) continue;
                        // Connector ids are only unique within one element, so skip is matched by
                        // both its id and its owner's id.
                        if (skip != null && c.Id == skip.Id && skip.Owner.Id == c.Owner.Id)
                        {
                            set.angle_check_connectors.Add(c);
                            continue;
                        }

                        if (!set.connector_map.ContainsKey(c.ConnectorType))
                        {
                            set.connector_map[c.ConnectorType] = new List<int>();
                        }
                        if (c.ConnectorType == ConnectorType.End)
                        {
                            set.angle_check_connectors.Add(c);
                            set.all_end_connectors.Add(c);
                        }
                        // The map stores positions in connectors, so the count is read before the
                        // add to give the new entry's index.
                        set.connector_map[c.ConnectorType].Add(set.connectors.Count);
                        set.connectors.Add(c);
                        continue;
                    }

                    if (!c.IsConnected && c.ConnectorType == ConnectorType.End)
                    {
                        if (checkIfLogicalConnector(c)) continue;
                        set.angle_check_connectors.Add(c);
                        if (skip != null && c.Id == skip.Id && skip.Owner.Id == c.Owner.Id)
                        {
                            continue;
                        }
                        set.all_end_connectors.Add(c);
                    }
                }
            } else
            {
                set.error = true;
            }
            // Called last, once angle_check_connectors is complete, because the elbow test needs
            // exactly its two entries.
            set.CheckElbowAngle();
            return set;
        }

        /// <summary>
        /// The connectors on neighbouring elements that e's connected, non-logical connectors are
        /// joined to; an entry is null when getNextConnector finds no partner.
        /// </summary>
        public static List<Connector> getAllNextElementConnectors(Element e)
        {
            List<Connector> all_connector = new List<Connector>();
            ConnectorSetIterator iterator = getConnectorSetIterator(e);

            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    Connector c = (Connector)iterator.Current;
                    if (c.IsConnected)
                    {
                        if (checkIfLogicalConnector(c)) continue;
                        all_connector.Add(getNextConnector(c));
                    }
                }
            }
            return all_connector;
        }

        /// <summary>
        /// The connector of e nearest xyz, of any connector type and by default only among unused
        /// connectors; null when there is none or e has no readable manager.
        /// </summary>
        public static Connector getClosestConnector(Element e, XYZ xyz, bool unused = true)
        {
            ConnectorSetIterator iterator = getConnectorSetIterator(e, unused);
            Connector closest_connector = null;
            double closest_distance = 0;
            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    Connector c = (Connector)iterator.Current;
                    double distance = c.Origin.DistanceTo(xyz);
                    if (closest_connector == null || distance < closest_distance)
                    {
                        closest_connector = c;
                        closest_distance = distance;
                    }
                }
            }

            return closest_connector;
        }

        /// <summary>
        /// A connector of e whose Z axis points against c's Z axis, so the two face each other. The
        /// loop does not stop at a match, so the last matching connector is returned, or null when
        /// none matches.
        /// </summary>
        public static Connector getAlignedConnector(Element e, Connector c, bool unused = true)
        {
            ConnectorSetIterator iterator = getConnectorSetIterator(e, unused);
            Connector aligned_connector = null;
            if (iterator != null)
            {
                while (iterator.MoveNext())
                {
                    Connector possible_con = (Connector)iterator.Current;
                    if (possible_con.CoordinateSystem.BasisZ.IsAlmostEqualTo(c.CoordinateSystem.BasisZ.Negate()))
                    {
                        aligned_connector = possible_con;
                    }
                }
            }

            return aligned_connector;
        }

        /// <summary>
        /// Estimates a fitting's centre from its connected connectors. The first one sets a
        /// reference axis line, and each later one is tried for an axis intersection, which is
        /// returned at once when found. Without an intersection, the fallbacks in order are the
        /// midpoint between the reference origin and the last connector tried, then the reference
        /// origin, then the element's location point.
        /// </summary>
        public static XYZ getElementCenterByConnector(Element e)
        {
            ConnectorSetIterator iterator = getConnectorSetIterator(e);
            List<XYZ> intersections = new List<XYZ>();
            Connector current = null;
            Line current_line = null;
            //just in case we dont find the center
            XYZ middle_point = null;
            while (iterator.MoveNext())
            {
                Connector possible_con = (Connector)iterator.Current;
                if (current == null)
                {
                    if (possible_con.IsConnected)
                    {
                        current = possible_con;
                        // The line is unbound so that the axes can meet beyond the connector
                        // faces, inside the fitting body.
                        current_line = Line.CreateUnbound(current.Origin, current.CoordinateSystem.BasisZ);
                        continue;
                    }
                }
                else if (possible_con.Id != current.Id && possible_con.IsConnected)
                {
                    Line turned = Line.CreateUnbound(possible_con.Origin, possible_con.CoordinateSystem.BasisZ);
                    double distance = possible_con.Origin.DistanceTo(current.Origin);
                    XYZ direction = possible_con.Origin.Subtract(current.Origin).Normalize();
                    // Example: a reference at (0, 0, 0) and another connector at (2, 0, 0) give a
                    // midpoint of (1, 0, 0).
                    middle_point = current.Origin.Add(direction.Multiply(distance / 2));
                    if (CurveIntersectUtil.Intersect(turned, current_line, out intersections) == SetComparisonResult.Overlap)
                    {
                        if (intersections.Count > 0)
                        {
                            return intersections[0];
                        }
                    }
                    continue;
                }
            }

            if (middle_point != null)
            {
                return middle_point;
            }

            if (current != null)
            {
                return current.Origin;
            }

            return ((LocationPoint)e.Location).Point;
        }

        /// <summary>
        /// To keep compatibility with the old fashion of calculating pipe distance inside the overall calculations
        /// This function will iterate over all existing connectors and get the one pointing straight to the given connectos
        /// Should there be no intersecting line within the other pipes - the greatest distance of any connector is returned. 
        /// </summary>
        public static ConnectorDistance getAnyConnectorDistance(Connector connector, bool fallback = true)
        {
            List<XYZ> intersections = new List<XYZ>();
            ConnectorDistance link = new ConnectorDistance();
            // Example: a connector at (0, 0, 0) with axis X and another at (1, 1, 0) with axis Y
            // have axis lines meeting at (1, 0, 0), so length is 1 and zdi_diff is 0.
            Line origin_connector_trace = Line.CreateUnbound(connector.Origin, connector.CoordinateSystem.BasisZ);

            // -1 marks that no other connector has been seen; with fallback on, an element with a
            // single connector returns a length of -1.
            double dist = -1;
            double z_diff = -1;
            ConnectorSetIterator pull_ratio_calc = connector.ConnectorManager.Connectors.ForwardIterator();
            //get the distance of the pip

            while (pull_ratio_calc.MoveNext())
            {
                Connector possible_con = (Connector)pull_ratio_calc.Current;
                // Comparing ids is enough here because every connector in this manager belongs to
                // the same element.
                if (possible_con.Id == connector.Id) continue;
                //we need to extend the drawed line
                Line turned_line = Line.CreateUnbound(possible_con.Origin, possible_con.CoordinateSystem.BasisZ);
                double temp_dist = possible_con.Origin.DistanceTo(connector.Origin);
                double temp_z_diff = connector.Origin.Z - possible_con.Origin.Z;
                // The farthest connector's distance and height difference are kept for the
                // fallback result.
                if (temp_dist > dist)
                {
                    dist = temp_dist;
                    z_diff = temp_z_diff;
                }

                //get the intersection between the two connectors
                if (CurveIntersectUtil.Intersect(turned_line, origin_connector_trace, out intersections) == SetComparisonResult.Overlap)
                {
                    if (intersections.Count > 0)
                    {
                        //length, intersection
                        link.length = connector.Origin.DistanceTo(intersections[0]);
                        link.z_diff = temp_z_diff;
                        // zdi_diff is measured from this connector up to the intersection, while
                        // z_diff is measured from the other connector up to this one.
                        link.zdi_diff = intersections[0].Z - connector.Origin.Z;
                        link.intersected = true;
                        return link;
                    }
                }
            }

            if (fallback)
            {
                link.length = dist;
                link.intersected = false;
                link.z_diff = z_diff;
                return link;
            }

            // With fallback off and no intersection, a length of -1 tells the caller that nothing
            // was found.
            link.length = -1;
            return link;
        }

        /// <summary>
        /// Distance from from's origin to the point where the two axis lines meet, or the straight
        /// distance between origins when they do not meet. Example: from at (0, 0, 0) along X and
        /// to at (3, 4, 0) along Y meet at (3, 0, 0), which gives 3 rather than the direct 5.
        /// </summary>
        public static double getDefiniteConnectorDistance(Connector from, Connector to)
        {
            List<XYZ> intersections = new List<XYZ>();
            XYZ origin = from.Origin;
            XYZ destination = to.Origin;
            Line origin_connector_trace = Line.CreateUnbound(origin, from.CoordinateSystem.BasisZ);
            Line destination_connector_trace = Line.CreateUnbound(destination, to.CoordinateSystem.BasisZ);
            if (CurveIntersectUtil.Intersect(destination_connector_trace, origin_connector_trace, out intersections)
                == SetComparisonResult.Overlap && intersections.Count > 0)
            {
                //projection at each other
                return origin.DistanceTo(intersections[0]);
            }
            //direct distance
            return origin.DistanceTo(destination);
        }

        /// <summary>
        /// False when the two Z axes are parallel or opposite, within IsAlmostEqualTo's default
        /// tolerance; true for any other angle, such as 90 degrees.
        /// </summary>
        public static bool connectorDirectionDiffers(Connector c1, Connector c2)
        {
            if(c1.CoordinateSystem.BasisZ.IsAlmostEqualTo(c2.CoordinateSystem.BasisZ))
            {
                return false;
            }
            if (c1.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(c2.CoordinateSystem.BasisZ))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Result of getAnyConnectorDistance. length runs to an axis intersection when intersected is
    /// true, otherwise to the farthest other connector, and is -1 when nothing was measured.
    /// </summary>
    public class ConnectorDistance
    {
        public double length;
        public double z_diff;
        public double zdi_diff;
        public bool intersected;
    }

    /// <summary>
    /// Snapshot of an element's connectors built by getCustomConnectorSet, with the owner
    /// classified into a SystemComponent type during construction. connector_map holds, for each
    /// connector type, indices into connectors, and inlet is the connector passed as skip.
    /// is_significant_fitting is false only for pipes, flex pipes, caps and unions.
    /// </summary>
    public class ConnectionSet
    {
        public List<Connector> connectors;
        public List<Connector> all_end_connectors;
        public List<Connector> angle_check_connectors;

        public Dictionary<ConnectorType, List<int>> connector_map;
        public Connector inlet;
        public BelsaVia.Fittings.SystemComponent type;
        public Element owner;
        public bool error;
        public bool is_significant_fitting;

        public ConnectionSet(Connector skip, Element e)
        {
            connectors = new List<Connector>();
            connector_map = new Dictionary<ConnectorType, List<int>>();
            all_end_connectors = new List<Connector>();
            angle_check_connectors = new List<Connector>();
            inlet = skip;
            error = false;
            is_significant_fitting = false;
            owner = e;
            // Runs after owner is assigned, because the type tests read it.
            setType();
        }

        /// <summary>
        /// The only connected End connector other than the inlet, or null when there are none or
        /// several; on a two-ended fitting reached through one end, this is the other end.
        /// </summary>
        public Connector getOppositeConnector()
        {
            if (!connector_map.ContainsKey(ConnectorType.End) || connector_map[ConnectorType.End].Count != 1)
            {
                return null;
            }
            return connectors[connector_map[ConnectorType.End][0]];
        }

        /// <summary>
        /// The tests run in a fixed order and the first match wins, so an element that matches
        /// several predicates takes the earliest type; anything unmatched becomes Any and counts as
        /// significant.
        /// </summary>
        private void setType()
        {
            if (ElementTypeUtils.isPipe(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Main;
                return;
            }
            if (ElementTypeUtils.isFlexPipe(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.FlexPipe;
                return;
            }
            if (ElementTypeUtils.isSprinkler(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Sprinkler;
                is_significant_fitting = true;
                return;
            }
            if (ElementTypeUtils.isCap(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Cap;
                return;
            }
            if (ElementTypeUtils.isCross(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Cross;
                is_significant_fitting = true;
                return;
            }
            if (ElementTypeUtils.isElbow(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Elbow;
                is_significant_fitting = true;
                return;
            }
            if (ElementTypeUtils.isTap(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Reducing;
                is_significant_fitting = true;
                return;
            }
            if (ElementTypeUtils.isTee(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Tee;
                is_significant_fitting = true;
                return;
            }
            if (ElementTypeUtils.isUnionOrFlange(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Union;
                return;
            }
            if (ElementTypeUtils.isTransition(owner))
            {
                type = BelsaVia.Fittings.SystemComponent.Transition;
                is_significant_fitting = true;
                return;
            }
            type = BelsaVia.Fittings.SystemComponent.Any;
            is_significant_fitting = true;
        }

        /// <summary>
        /// Relabels an elbow as Elbow180 when the Z axes of its two angle-check connectors are
        /// between 134.5 and 225.5 degrees apart. Opposite axes give 180 and qualify, while
        /// perpendicular axes give 90 and stay Elbow. Elbows with more or fewer than two
        /// angle-check connectors are left unchanged.
        /// </summary>
        public void CheckElbowAngle()
        {
            if (type == BelsaVia.Fittings.SystemComponent.Elbow && angle_check_connectors.Count == 2)
            {
                double angle = angle_check_connectors[0].CoordinateSystem.BasisZ
                    .AngleTo(angle_check_connectors[1].CoordinateSystem.BasisZ);

                // AngleTo returns radians, and multiplying by 180 / pi converts them to degrees;
                // for example, pi/2 becomes 90.
                angle *= (180 / Math.PI);

                if (angle >= 134.5 && angle <= 225.5)
                {
                    type = BelsaVia.Fittings.SystemComponent.Elbow180;
                }
            }
        }
    }
}
