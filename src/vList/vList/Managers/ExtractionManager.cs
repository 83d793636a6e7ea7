/*
 * Turns Revit element groups into plain triangle lists and avoids meshing repeated fittings.
 * ExtractedData.Add has Extractor read each element's type data and instance transform. It then
 * either builds the mesh, or, for a non-pipe whose family, type name and size were already seen,
 * records only a DuplicatedGeometry giving its offset and rotation relative to the first stored
 * copy. Pipes become a single packed pseudo-triangle of endpoints and diameter, while other
 * elements are triangulated face by face from their solids. Results go into the shared
 * DorsaNor.JALTATORData lists, and duplicates can only be recorded once the stored copy has a
 * transform.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using FenmeRia;
using static FenmeRia.ConnectedPipeUtils;

namespace vList.Managers
{
    /// <summary>
    /// Holds three vertices in order; the parameterless constructor leaves points empty for the
    /// caller to fill.
    /// </summary>
    public class Triangle
    {
        public List<System.Numerics.Vector3> points = new List<System.Numerics.Vector3>();

        public Triangle(){}
        public Triangle(double X0, double Y0, double Z0,double X1, double Y1, double Z1,double X2, double Y2, double Z2)
        {
            points.Add(new System.Numerics.Vector3((float)X0, (float)Y0, (float)Z0));
            points.Add(new System.Numerics.Vector3((float)X1, (float)Y1, (float)Z1));
            points.Add(new System.Numerics.Vector3((float)X2, (float)Y2, (float)Z2));
        }
    } 
    /// <summary>
    /// Id is the element reusing a mesh, and DuplicateOf is the element whose mesh was kept. Offset
    /// is the origin difference from the kept element to the duplicate. The Angle and Rotate fields
    /// hold the axis-angle forms of the duplicate's transform, and the Original ones those of the
    /// kept element's transform.
    /// </summary>
    public class DuplicatedGeometry
    {
        public long Id;
        public long DuplicateOf;
        public bool NeedsRotate;
        public double Angle;
        public double OriginalAngle;
        public Point3D RotateOriginalOrigin;
        public Vector3D RotateOriginalAxis;
        public Point3D RotateOrigin;
        public Vector3D RotateAxis;
        public Vector3D Offset;

        public DuplicatedGeometry(long id, long duplicateOf, bool needsRotate, double angle, Point3D origin, Vector3D rotateAxis, Vector3D offset, double originalAngle, Point3D rotateOriginalOrigin, Vector3D rotateOriginalAxis)
        {
            Id = id;
            DuplicateOf = duplicateOf;
            NeedsRotate = needsRotate;
            Angle = angle;
            RotateOrigin = origin;
            RotateAxis = rotateAxis;
            Offset = offset;
            OriginalAngle = originalAngle;
            RotateOriginalAxis = rotateOriginalAxis;
            RotateOriginalOrigin = rotateOriginalOrigin;
        }
    }

    public class ExtractedGeometry
    {
        public long FamilyType;
        public long FittingType;
        public List<Triangle> MeshTriangles = new List<Triangle>();
        public string FamilyName = "";
        public string FamilyTypeName = "";
        public long Id;

        /// <summary>
        /// Running sum of the area values passed to the MeshTriangle overload of AddTriangle;
        /// MeshEquals compares it with a 0.01 tolerance.
        /// </summary>
        public double Area;

        public ExtractedGeometry(long familyType, long fittingType, string familyName, string familyTypeName, long eId)
        {
            FamilyType = familyType;
            FittingType = fittingType;
            FamilyName = familyName;
            FamilyTypeName = familyTypeName;
            Id = eId;
        }
        /// <summary>
        /// Used for pipes, where the nine floats are not a real triangle: ExtractPipeElement packs
        /// start point, end point and diameter into them.
        /// </summary>
        public void AddTriangle(float X0, float Y0, float Z0, float X1, float Y1, float Z1, float X2, float Y2, float Z2)
        {
            Triangle t = new Triangle();
            t.points.Add(new System.Numerics.Vector3(X0, Y0, Z0));
            t.points.Add(new System.Numerics.Vector3(X1, Y1, Z1));
            t.points.Add(new System.Numerics.Vector3(X2, Y2, Z2));
            MeshTriangles.Add(t);
        }
    }

    public class RevitExtractedGeometry : ExtractedGeometry
    {
        /// <summary>
        /// Instance transform; it stays null for elements that are not Instances, and DuplicateFrom
        /// and MeshEquals depend on it.
        /// </summary>
        private Transform ElTransform;

        public RevitExtractedGeometry(long familyType, long fittingType, string familyName, string familyTypeName, long eId) : base(familyType, fittingType, familyName, familyTypeName, eId)
        {
        }
        /// <summary>
        /// Compares only summary data: areas within 0.01, equal triangle counts, and both sides
        /// having a transform. Vertex positions are never compared.
        /// </summary>
        public bool MeshEquals(RevitExtractedGeometry compare) {


            if (Math.Abs(compare.Area - Area) > 0.01)
                return false;
            if (compare.MeshTriangles.Count != MeshTriangles.Count)
                return false;
            if (ElTransform == null || compare.ElTransform == null)
                return false;
            return true;
        }

        
        /// <summary>
        /// Component-wise comparison with a 0.0001 tolerance on each axis.
        /// </summary>
        private bool equals(XYZ one, XYZ two)
        {
            if (Math.Abs(one.X - two.X) > 0.0001)
                return false;
            if (Math.Abs(one.Y - two.Y) > 0.0001)
                return false;
            if (Math.Abs(one.Z - two.Z) > 0.0001)
                return false;
            return true;
        }

        /// <summary>
        /// Any basis vector differing beyond tolerance means the orientations differ and a rotation
        /// is needed; a pure translation returns false.
        /// </summary>
        private bool needsRotate(RevitExtractedGeometry dupe)
        {
            if (!equals(ElTransform.BasisX, dupe.ElTransform.BasisX))
                return true;
            if (!equals(ElTransform.BasisY, dupe.ElTransform.BasisY))
                return true;
            if (!equals(ElTransform.BasisZ, dupe.ElTransform.BasisZ))
                return true;
            return false;
        }

        /// <summary>
        /// Called on the stored copy with the new element as dupe. It returns null when this copy
        /// has no transform, and ExtractedData.Add then drops the element. Offset is dupe origin
        /// minus this origin, so origins (1,0,0) and (4,2,0) give (3,2,0). Angles and axes for both
        /// transforms come from RotateHelper.
        /// </summary>
        public DuplicatedGeometry DuplicateFrom(RevitExtractedGeometry dupe)
        {
            if (ElTransform == null)
                return null;
            
            XYZ offset = dupe.ElTransform.Origin.Subtract(ElTransform.Origin);
            Vector3D vofset = new Vector3D(offset.X, offset.Y, offset.Z);
            Point3D revitRotateDupeOrigin = new Point3D(dupe.ElTransform.Origin.X, dupe.ElTransform.Origin.Y, dupe.ElTransform.Origin.Z);

            Point3D revitRotateOrigin = new Point3D(ElTransform.Origin.X, ElTransform.Origin.Y, ElTransform.Origin.Z);

            double origAngle;
            Vector3D origRotateAxis;
            RotateHelper.GetAxisAngleFromMatrix(ElTransform, out origAngle, out origRotateAxis);
            
            double dupeAngle;
            Vector3D dupeRotateAxis;
            RotateHelper.GetAxisAngleFromMatrix(dupe.ElTransform, out dupeAngle, out dupeRotateAxis);
            
            return  new DuplicatedGeometry(dupe.Id, Id, needsRotate(dupe), dupeAngle, revitRotateDupeOrigin, dupeRotateAxis, vofset, origAngle, revitRotateOrigin, origRotateAxis);
        }

        public void AddTriangle(MeshTriangle t, Transform transform, double area)
        {
            // Area grows by the value passed for each triangle. ExtractMeshElement passes the
            // whole face area for every triangle of that face, so a face of area 2 split into 2
            // triangles adds 4.
            Area += area;
            Triangle tr = new Triangle();
            for (int i =0; i <= 2; i ++)
            {
                XYZ v = t.get_Vertex(i);
                // A null transform keeps the vertices as given, which is how ExtractMeshElement
                // calls this.
                if (transform != null)
                    v = transform.OfPoint(v);
                tr.points.Add(new System.Numerics.Vector3((float)v.X, (float)v.Y, (float)v.Z));
            }
            MeshTriangles.Add(tr);
        }

        public void SetTransform(Transform t)
        {
            this.ElTransform = t;
        }
    }

    public class ExtractedData
    {
        public void Add(ConnectedElementGroup e)
        {
            // The record gets names, types and transform first; its mesh is built only when it is
            // not treated as a duplicate.
            RevitExtractedGeometry erg = DorsaNor.JALTATORData.Extractor.ExtractElement(e);
            if (e.IsPipe())
            {
                DorsaNor.JALTATORData.Extractor.BuildMesh(e, erg);
                DorsaNor.JALTATORData.extractedGeometries.Add(erg);
            }
            else
            {
                // Non-pipe elements are skipped entirely unless the config switch is exactly "on".
                if (configNameSpace.config_vList.extractNonPipes != "on")
                    return;
                if (!UniqueGeometries.ContainsKey(erg.FamilyName))
                    UniqueGeometries[erg.FamilyName] = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentBag<RevitExtractedGeometry>>();
                // The inner key joins type name and size, so the same type at another size is
                // meshed separately. Flex pipes always take this branch and replace the bag with a
                // new one, so each gets its own mesh.
                if (!UniqueGeometries[erg.FamilyName].ContainsKey(erg.FamilyTypeName + e.Size) || e.IsFlexPipe())
                {
                    UniqueGeometries[erg.FamilyName][(erg.FamilyTypeName + e.Size)] = new System.Collections.Concurrent.ConcurrentBag<RevitExtractedGeometry>();
                    DorsaNor.JALTATORData.Extractor.BuildMesh(e, erg);
                    UniqueGeometries[erg.FamilyName][(erg.FamilyTypeName + e.Size)].Add(erg);
                    DorsaNor.JALTATORData.extractedGeometries.Add(erg);
                }
                else
                {
                    // A later element with the same key is compared against the first geometry in
                    // the bag. It is stored only as an offset and rotation record next to its
                    // unmeshed RevitExtractedGeometry.
                    DuplicatedGeometry g = UniqueGeometries[erg.FamilyName][erg.FamilyTypeName + e.Size].First().DuplicateFrom(erg);
                    if (g == null)
                        return;
                    SimpleDuplicatedGeometry sg = new SimpleDuplicatedGeometry()
                    {
                        dg = g,
                        eg = erg
                    };
                    DorsaNor.JALTATORData.duplicatedGeometries.Add(sg);
                }
            }
        }

        private void insert(RevitExtractedGeometry eg)
        {
            vListData.table.geometry.insert(eg);
        }
        private void insert(DuplicatedGeometry dg, RevitExtractedGeometry eg)
        {
            vListData.table.geometry.insert(dg, eg);
        }
        /// <summary>
        /// Maps family name, then type name joined with size, to the geometries meshed for that
        /// key; it persists across Add calls on this instance.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentBag<RevitExtractedGeometry>>> UniqueGeometries = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentBag<RevitExtractedGeometry>>>();
    }
    public class Extractor
    {
        Options opt;
        public Extractor()
        {
            // These settings apply to every get_Geometry call made by ExtractMeshElement: fine
            // detail, computed references and non-visible objects.
            opt = new Autodesk.Revit.DB.Options();
            opt.DetailLevel = ViewDetailLevel.Fine;
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
        }

        public RevitExtractedGeometry ExtractElement(ConnectedElementGroup e)
        {

            long familyType = FenmeRia.ElementTypeUtils.getFamilyCategory(e.base_element);
            long fittingType = FenmeRia.ElementTypeUtils.getPartType(e.base_element);
            string familyName = e.FamilyName;
            string familyTypeName = e.TypeName;
            long eId = e.Id();
            RevitExtractedGeometry eg = new RevitExtractedGeometry(familyType, fittingType, familyName, familyTypeName,eId);
            // Only Instances get a transform here; other elements keep ElTransform null, so they
            // can never serve as the stored copy for duplicates.
            if (e.base_element is Instance)
            {
                Transform tr = (e.base_element as Instance).GetTransform();
                eg.SetTransform(tr);
            }
            return eg;
        }

        public void BuildMesh(ConnectedElementGroup e, RevitExtractedGeometry eg)
        {
            if (e.IsPipe())
            {
                ExtractPipeElement(e, eg);
            }
            else
            {
                ExtractMeshElement(e, eg);
            }
        }
        public RevitExtractedGeometry ExtractPipeElement(ConnectedElementGroup e, RevitExtractedGeometry eg)
        {
            Pipe pipe = e.base_element as Pipe;
            // Treats the pipe's location as a straight line; normalized parameters 0 and 1 give
            // its two endpoints.
            LocationCurve locCurve = pipe.Location as LocationCurve;
            Line l = locCurve.Curve as Line;
            XYZ startPoint = l.Evaluate(0, true);
            XYZ endPoint = l.Evaluate(1, true);
            double diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();

            // The third vertex is (diameter, 0, 0), a packed value rather than a point.
            eg.AddTriangle((float)startPoint.X, (float)startPoint.Y, (float)startPoint.Z, (float)endPoint.X, (float)endPoint.Y, (float)endPoint.Z, (float)diameter, 0, 0);
            return eg;
        }

        public RevitExtractedGeometry ExtractMeshElement(ConnectedElementGroup e, RevitExtractedGeometry eg)
        {
            if (e.base_element is Instance)
            {
                Transform tr = (e.base_element as Instance).GetTransform();
                eg.SetTransform(tr);
            }

            List<GeometryElement> geo = new List<GeometryElement>();
            geo.Add(e.base_element.get_Geometry(opt));
            foreach (GeometryElement g in geo)
            {
                foreach (GeometryObject go in g)
                {
                    List<Solid> geoSolids = new List<Solid>();

                    // Objects are matched by exact runtime type name. Solids are taken directly,
                    // solids inside a GeometryInstance are read through GetInstanceGeometry, and
                    // anything else is skipped.
                    if (go.GetType().Name != "Solid")
                    {

                        if (go.GetType().Name != "GeometryInstance")
                            continue;
                        foreach (GeometryObject geoObject in (go as GeometryInstance).GetInstanceGeometry())
                        {
                            if (geoObject.GetType().Name == "Solid")
                            {
                                var sol = geoObject as Solid;
                                if (sol == null)
                                    continue;
                                geoSolids.Add(sol);
                            }
                        }
                    }
                    else
                    {
                        Solid sol = (Solid)go;
                        if (sol == null)
                            continue;
                        geoSolids.Add(sol);
                    }
                    foreach (Solid sol in geoSolids)
                    {
                        foreach (Face f in sol.Faces)
                        {
                            // Each face is triangulated on its own, and a face that yields no mesh
                            // is skipped.
                            Mesh m = f.Triangulate();
                            if (m == null)
                                continue;
                            for (int i = 0; i < m.NumTriangles; i++)
                            {
                                eg.AddTriangle(m.get_Triangle(i), null, f.Area);
                            }

                        }
                    }
                }
            }
            return eg;
        }
    }
}
