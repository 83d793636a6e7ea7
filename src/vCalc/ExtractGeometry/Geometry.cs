/*
 * Collects walls, ceilings, roofs, floors and windows from the active Revit document and from
 * every loaded link, triangulates their solid faces into host coordinates, and builds one SQL
 * insert statement from the triangles. The constructor fills per-document element lists and the
 * matching documents, link transforms and per-type counts, keyed by "CURRENT" or by a link
 * instance's UniqueId. A caller then passes each element with its type and key to extractElement,
 * which queues one ExtractedGeometry per element. getSQLAsync later drains that queue on several
 * tasks and reports progress to a dialog through the UI dispatcher.
 */
namespace ExtractGeometry 
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using System.Windows.Controls;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.DB;
    using System.Collections.Concurrent;
    using vCalc.Dialogs;
    using FenmeRia;

    public class ExtractGeometry
    {
        private List<Element> elements = new List<Element>();
        /// <summary>
        /// Filled by extractElement and emptied by getSQLAsync; a ConcurrentQueue lets the draining
        /// tasks dequeue without extra locking.
        /// </summary>
        public ConcurrentQueue<ExtractedGeometry> extractedGeometries = new ConcurrentQueue<ExtractedGeometry>();
        public int NumTriangles;
        /// <summary>
        /// When false, extractElement also triangulates the panels of walls that have a curtain
        /// grid.
        /// </summary>
        public bool skip_curtain_walls;
        public bool skip_tiny;
        public Dictionary<string, System.Collections.Generic.ICollection<Element>> fa_walls = new Dictionary<string, System.Collections.Generic.ICollection<Element>>();
        public Dictionary<string, System.Collections.Generic.ICollection<Element>> fa_ceilings = new Dictionary<string, System.Collections.Generic.ICollection<Element>>();
        public Dictionary<string, System.Collections.Generic.ICollection<Element>> fa_roofs = new Dictionary<string, System.Collections.Generic.ICollection<Element>>();
        public Dictionary<string, System.Collections.Generic.ICollection<Element>> fa_floors =new Dictionary<string, System.Collections.Generic.ICollection<Element>>();
        public Dictionary<string, System.Collections.Generic.ICollection<Element>> fa_windows = new Dictionary<string, System.Collections.Generic.ICollection<Element>>();
        public Dictionary<string, Document> docs = new Dictionary<string, Document>();
        public Dictionary<ExtractedGeometryType, int> counts = new Dictionary<ExtractedGeometryType, int>();
        public Dictionary<string, Transform> transforms = new Dictionary<string, Transform>();

        Options opt;
        /// <summary>
        /// Loaded link instances found by FindAllDocuments, including nested ones, and read by
        /// GetAllTransformedElements.
        /// </summary>
        List<RevitLinkInstance> rlis = new List<RevitLinkInstance>();
        public ExtractGeometry(ExternalCommandData cd)
        {
            // Every enum value starts at zero so the later += updates never hit a missing key.
            foreach (ExtractedGeometryType egt in (ExtractedGeometryType[])Enum.GetValues(typeof(ExtractedGeometryType)))
            {
                this.counts[egt] = 0;
            }

            // "CURRENT" is the key extractElement treats as needing no transform.
            Document doc = cd.Application.ActiveUIDocument.Document;
            this.docs["CURRENT"] = doc;
            // FindAllDocuments must run before GetAllTransformedElements, which only walks the
            // rlis list the former fills.
            FindAllDocuments(doc);

            GetAllCurrentDocElements(doc);
            GetAllTransformedElements();
            // The options are set before any extractElement call can use them: Fine asks for the
            // most detailed geometry and IncludeNonVisibleObjects keeps objects not normally
            // shown.
            opt = new Options();
            opt.DetailLevel = ViewDetailLevel.Fine;
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
        }

        private void GetAllCurrentDocElements(Document doc)
        {

            // Each category gets a fresh collector because filter calls narrow a
            // FilteredElementCollector in place; WhereElementIsNotElementType keeps placed
            // instances and drops type definitions.
            FilteredElementCollector docFec = new FilteredElementCollector(doc);
            this.fa_walls["CURRENT"] = docFec.
              WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Walls).ToElements();

            docFec = new FilteredElementCollector(doc);
            this.fa_ceilings["CURRENT"] = docFec.
              WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Ceilings).ToElements();

            docFec = new FilteredElementCollector(doc);
            this.fa_roofs["CURRENT"] = docFec.
              WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Roofs).ToElements();

            docFec = new FilteredElementCollector(doc);
            this.fa_floors["CURRENT"] = docFec.
              WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Floors).ToElements();

            docFec = new FilteredElementCollector(doc);
            this.fa_windows["CURRENT"] = docFec.
              WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Windows).ToElements();

            this.counts[ExtractedGeometryType.WALL] += this.fa_walls["CURRENT"].Count;
            this.counts[ExtractedGeometryType.CEILING] += this.fa_ceilings["CURRENT"].Count;
            this.counts[ExtractedGeometryType.FLOOR] += this.fa_floors["CURRENT"].Count;
            this.counts[ExtractedGeometryType.ROOF] += this.fa_roofs["CURRENT"].Count;
            this.counts[ExtractedGeometryType.WINDOW] += this.fa_windows["CURRENT"].Count;
        }

        private void GetAllTransformedElements()
        {
            FilteredElementCollector docFec;
            Document linkedDoc;

            // rlis already holds links nested inside other links, so each loaded link gets its own
            // entries even though nested ones are not direct children of the host.
            foreach (RevitLinkInstance rl in rlis)
            {
                linkedDoc = rl.GetLinkDocument();
                docFec = new FilteredElementCollector(linkedDoc);
                this.fa_walls[rl.UniqueId] = docFec.
                  WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Walls).ToElements();

                docFec = new FilteredElementCollector(linkedDoc);
                this.fa_ceilings[rl.UniqueId] = docFec.
                  WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Ceilings).ToElements();

                docFec = new FilteredElementCollector(linkedDoc);
                this.fa_roofs[rl.UniqueId] = docFec.
                  WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Roofs).ToElements();

                docFec = new FilteredElementCollector(linkedDoc);
                this.fa_floors[rl.UniqueId] = docFec.
                  WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Floors).ToElements();

                docFec = new FilteredElementCollector(linkedDoc);
                this.fa_windows[rl.UniqueId] = docFec.
                  WhereElementIsNotElementType().OfCategory(BuiltInCategory.OST_Windows).ToElements();

                // Storing the linked document lets extractElement resolve curtain panel ids in the
                // document that owns the wall.
                this.docs[rl.UniqueId] = linkedDoc;
                this.counts[ExtractedGeometryType.WALL] += this.fa_walls[rl.UniqueId].Count;
                this.counts[ExtractedGeometryType.CEILING] += this.fa_ceilings[rl.UniqueId].Count;
                this.counts[ExtractedGeometryType.FLOOR] += this.fa_floors[rl.UniqueId].Count;
                this.counts[ExtractedGeometryType.ROOF] += this.fa_roofs[rl.UniqueId].Count;
                this.counts[ExtractedGeometryType.WINDOW] += this.fa_windows[rl.UniqueId].Count;
            }

        }
        /// <summary>
        /// Walks links recursively, including links inside links. Links whose document is not
        /// loaded return null and are skipped together with their children. Each link's transform
        /// places its geometry in host coordinates; extractElement applies it to every vertex that
        /// does not come from "CURRENT". A link's total transform is relative to the document that
        /// holds it, so a nested link's is joined to its parent's.
        /// </summary>
        void FindAllDocuments(Document currentDoc, Transform parentTransform = null)
        {
            FilteredElementCollector links = new FilteredElementCollector(currentDoc).OfClass(typeof(RevitLinkInstance));
            foreach (Element link in links)
            {
                RevitLinkInstance rli = link as RevitLinkInstance;
                if (rli != null && !this.rlis.Contains(rli))
                {
                    Document linkedDoc = rli.GetLinkDocument();
                    if (linkedDoc != null)
                    {
                        this.rlis.Add(rli);
                        // A nested link's transform is its parent's accumulated transform
                        // multiplied by its own, mapping straight to host coordinates; a parent
                        // shifted 10 along X holding a child shifted 5 along X gives a total shift
                        // of 15.
                        this.transforms[rli.UniqueId] = parentTransform == null ? rli.GetTotalTransform() : parentTransform.Multiply(rli.GetTotalTransform());
                        FindAllDocuments(linkedDoc, this.transforms[rli.UniqueId]);
                    }
                }
            }
        }
        /// <summary>
        /// uuid must be "CURRENT" or a key present in docs and transforms, and e must have a
        /// category, since its Id is read before any check.
        /// </summary>
        public void extractElement(Element e, ExtractedGeometryType egt, string uuid)
        {
            List<GeometryElement> geometries = new List<GeometryElement>();
            geometries.Add(e.get_Geometry(opt));
            ExtractedGeometry eg = new ExtractedGeometry(egt);

            // Panel geometries join the wall's in one list, so they land in the same
            // ExtractedGeometry and share its type and transform.
            if (!this.skip_curtain_walls && GetElementId.getElementId(e.Category.Id) == -2000011 ) //-2000011 is building wall category
            {
                Wall wall = e as Wall;
                if (wall != null && wall.CurtainGrid != null)
                {
                    // Panel ids belong to the wall's own document, so they are resolved through
                    // docs[uuid] rather than the active document.
                    Document doc = this.docs[uuid];

                    ICollection<ElementId> ids = wall.CurtainGrid.GetPanelIds();
                    foreach (ElementId curtainPanelId in ids)
                    {
                        Element panel = doc.GetElement(curtainPanelId);
                        if (panel != null)
                            geometries.Add(panel.get_Geometry(opt));
                    }
                }
            }

            foreach (GeometryElement geo in geometries)
            {
                if (geo == null)
                    continue;
                foreach (GeometryObject obj in geo)
                {
                    List<Solid> solids = new List<Solid>();
                    Solid s;

                    // Matching on the runtime class name takes only Solid and GeometryInstance
                    // objects; curves, points and anything else reach the continue below.
                    if (obj.GetType().Name == "Solid")
                    {
                        s = obj as Solid;
                        if (s == null)
                            continue;
                        solids.Add(s);
                    }
                    else if (obj.GetType().Name == "GeometryInstance")
                    {
                        GeometryInstance gi = obj as GeometryInstance;
                        // GetInstanceGeometry returns the symbol geometry already placed by the
                        // instance; only Solids one level down are taken, and instances nested
                        // inside are not opened.
                        foreach (GeometryObject go in gi.GetInstanceGeometry())
                        {
                            if (go.GetType().Name == "Solid")
                            {
                                s = go as Solid;
                                if (s != null)
                                {
                                    solids.Add(s);
                                }
                            }
                        }

                    }
                    else
                    {
                        continue;
                    }
                    foreach (Solid sol in solids)
                    {
                        foreach (Face face in sol.Faces)
                        {
                            // Area is in Revit's internal square feet, so with skip_tiny set a 0.5
                            // face is dropped while a 1.0 face is kept.
                            if (this.skip_tiny && face.Area < 1)
                            {
                                continue;
                            }
                            Mesh mesh = face.Triangulate();
                            if (mesh == null)
                                continue;
                            this.NumTriangles += mesh.NumTriangles;
                            for (int i = 0; i < mesh.NumTriangles; i++)
                            {
                                // transforms[uuid] is only looked up when a face yields a
                                // triangle, so a missing key fails here and not earlier.
                                eg.addTriangle(mesh.get_Triangle(i), uuid == "CURRENT" ? null : this.transforms[uuid]);
                            }
                        }
                    }
                }
            }

            // The geometry is queued even with no triangles, so each call adds exactly one entry
            // and one progress step in getSQLAsync.
            this.extractedGeometries.Enqueue(eg);
        }
        /// <summary>
        /// Once it finishes the queue is empty, so calling it again without new extractElement
        /// calls produces no rows.
        /// </summary>
        public async Task<string> getSQLAsync( System.Windows.Threading.Dispatcher dispatcher, PromptForGeometryExtract w)
        {

            string sql = "insert into vikingRevitGeometry values ";

            // Parallelize the loop.
            int nParallelProcesses = 10;
            List<Task> tasks = new List<Task>();
            ConcurrentBag<string> inserts = new ConcurrentBag<string>();
            // Each task loops on TryDequeue until the shared queue is empty, so work goes to
            // whichever task is free rather than in fixed shares.
            for (int taskI = 0; taskI < nParallelProcesses; taskI++)
            {
                tasks.Add(Task.Run(async () => {
                    ExtractedGeometry g;
                    while (this.extractedGeometries.TryDequeue(out g))
                    {
                        // Each triangle becomes one row of ten quoted values, the type number then
                        // x, y, z of each vertex; type 2 with points (1,2,3), (4,5,6), (7,8,9)
                        // gives ('2','1','2','3','4','5','6','7','8','9').
                        string g_insert = "('" + (int)g.type;
                        foreach (Triangle t in g.triangles)
                        {
                            string t_insert = g_insert;
                            foreach (System.Numerics.Vector3 p in t.points)
                            {
                                // InvariantCulture keeps a period as the decimal separator on any
                                // locale, so 1.5 is never written as 1,5 inside the SQL.
                                t_insert +=
                                    "','" + p.X.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    "','" + p.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    "','" + p.Z.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }
                            t_insert += "')";
                            // ConcurrentBag keeps no order, so rows may appear in any order in the
                            // statement, even for triangles of one geometry.
                            inserts.Add(t_insert);
                        }
                        // Invoke runs the update on the UI thread and blocks this task until it is
                        // done; the bar advances once per geometry, not per triangle.
                        dispatcher.Invoke(() => { 
                            w.pgProject.Value+= 1;
                            w.lblProjectObjectsCount.Text = w.pgProject.Value.ToString();
                        },DispatcherPriority.Normal);
                    }
                    await Task.FromResult(0);
                    return (Task.FromResult(0));
                }));
            }

            // Joining before every task ends would miss rows still being added.
            await Task.WhenAll(tasks);
            // With no rows the join is empty, leaving nothing between values and the semicolon.
            sql += String.Join(",", inserts);
            sql += ";";


            dispatcher.Invoke(() => { w.lblInsert.Visibility = System.Windows.Visibility.Visible; }, DispatcherPriority.Normal);

            dispatcher.Invoke(() => { w.lblInsert.Visibility = System.Windows.Visibility.Visible; }, DispatcherPriority.Normal);

            return (sql);
        }
    }

    /// <summary>
    /// Holds the triangles of one element, already in host coordinates, tagged with its type.
    /// </summary>
    public class ExtractedGeometry
    {
        public ExtractedGeometryType type;
        public List<Triangle> triangles = new List<Triangle>();

        public ExtractedGeometry(ExtractedGeometryType et)
        {
            type = et;
        }

        /// <summary>
        /// The transform is applied in double precision before each coordinate is narrowed to
        /// float, so precision is lost only after placement.
        /// </summary>
        public void addTriangle(MeshTriangle t, Transform transform)
        {
            Triangle tt = new Triangle();
            for (int vertI = 0; vertI <= 2; vertI++)
            {
                XYZ pt = t.get_Vertex(vertI);
                if (transform != null)
                {
                    pt = transform.OfPoint(pt);
                }
                tt.points.Add(new System.Numerics.Vector3((float)pt.X, (float)pt.Y, (float)pt.Z));
            }
            this.triangles.Add(tt);
        }
    }
    /// <summary>
    /// The parameterless constructor leaves points empty for addTriangle to fill with three
    /// vertices; the nine-argument one fills it directly, narrowing each double to float.
    /// </summary>
    public class Triangle
    {
        public List<System.Numerics.Vector3> points = new List<System.Numerics.Vector3>();

        public Triangle() { }

        public Triangle(double X0, double Y0, double Z0,
                        double X1, double Y1, double Z1,
                        double X2, double Y2, double Z2)
        {
            this.points.Add(new System.Numerics.Vector3((float)X0, (float)Y0, (float)Z0));
            this.points.Add(new System.Numerics.Vector3((float)X1, (float)Y1, (float)Z1));
            this.points.Add(new System.Numerics.Vector3((float)X2, (float)Y2, (float)Z2));
        }
    }
}
