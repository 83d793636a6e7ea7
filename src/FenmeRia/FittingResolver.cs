/*
 * Decides whether a pipe fitting's end connector lies on the farthest planar face of its geometry
 * facing the connector's direction, or away from it. DetermineType first rejects anything that is
 * not a pipe-fitting FamilyInstance or has no End connectors, which it finds through
 * ConnectedPipeUtils.ConnectedElementGroup. It then collects planar faces from the fitting's
 * instance geometry using the shared extractOptions and compares distances measured along the
 * connector's Z axis, reporting the outcome as a FittingType.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace FenmeRia
{
    public static class FittingResolver
    {
        /// <summary>
        /// Fine detail and non-visible objects are included so faces shown only at higher detail or
        /// in invisible solids are still collected; this static object is shared by every call.
        /// </summary>
        private static Options extractOptions = new Options()
        {
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = true
        };


        private static List<PlanarFace> extractRelevantPlanarFaces(FamilyInstance fi)
        {
            List<PlanarFace> ret = new List<PlanarFace>();

            // Only solids nested in a GeometryInstance are read, and GetInstanceGeometry gives
            // them in model coordinates, the same space as connector origins; solids at the top
            // level of the element geometry are not collected.
            foreach(GeometryObject go in fi.get_Geometry(extractOptions))
            {
                GeometryInstance geomInst = go as GeometryInstance;

                if(geomInst != null)
                {
                    foreach(GeometryObject go1 in geomInst.GetInstanceGeometry())
                    {
                        Solid solid = go1 as Solid;

                        if(solid != null)
                        {
                            foreach(Face oface in solid.Faces)
                            {
                                PlanarFace pf = oface as PlanarFace;
                                if(pf != null)
                                {
                                    ret.Add(pf);
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }


        public static FittingType DetermineType(Element e)
        {
            if(!ElementTypeUtils.isFamilyInstance(e) || !ElementTypeUtils.isPipeFitting(e))
            {
                return FittingType.INVALID_ELEMENT;
            }

            ConnectedPipeUtils.ConnectedElementGroup pg = new ConnectedPipeUtils.ConnectedElementGroup(e);

            if(!pg.connector_map.ContainsKey(ConnectorType.End))
            {
                return FittingType.INVALID_ELEMENT;
            }

            FamilyInstance fi = (FamilyInstance)e;
            List<XYZ> out_pts = new List<XYZ>();

            List<PlanarFace> faces = extractRelevantPlanarFaces(fi);
            // Every path through the loop body returns, so only the first End connector listed
            // decides the result.
            foreach (int i in pg.connector_map[ConnectorType.End])
            {
                Connector c = pg.connectors[i];

                // Projecting origins onto the connector's Z axis turns the connector and face
                // positions into single distances along one direction.
                double dist_from_connector_origin = c.Origin.DotProduct(c.CoordinateSystem.BasisZ);

                double opposite_face_origin = -1;
                bool found_face = false;

                // Among faces whose normal matches the connector's Z axis, keeps the one farthest
                // along it; found_face lets the first match win even when its projection is below
                // the -1 start value.
                foreach (PlanarFace f in faces)
                {
                    if (f.FaceNormal.IsAlmostEqualTo(c.CoordinateSystem.BasisZ))
                    {
                        double dist_from_face = f.Origin.DotProduct(c.CoordinateSystem.BasisZ);

                        if (dist_from_face > opposite_face_origin || !found_face)
                        {
                            opposite_face_origin = dist_from_face;
                            found_face = true;
                        }
                    }
                }

                // No face pointing the connector's way means the geometry cannot be judged.
                if(!found_face)
                {
                    return FittingType.UNKNOWN;
                }

                // Example: connector at 2.0 and farthest face at 2.0 gives a gap of 0 and
                // NO_TAKEOUT; a face at 1.95 gives 0.05, above the 0.0001 tolerance, and
                // HAS_TAKEOUT.
                if(Math.Abs(opposite_face_origin - dist_from_connector_origin) <= 0.0001)
                {
                    return FittingType.NO_TAKEOUT;
                }
                else
                {
                    return FittingType.HAS_TAKEOUT;
                }
            }

            return FittingType.UNKNOWN;

        }

        public enum FittingType
        {
            HAS_TAKEOUT = 0,
            MAYBE_HAS_TAKEOUT = 1,
            NO_TAKEOUT = 2,
            FITTING_OUTLET = 3,
            UNKNOWN = 4,
            INVALID_ELEMENT = 5
        }
    }
}
