/*
 * Shows an elevation readout next to the cursor and lets OSNAP land on proxy measurement points at
 * their stored height. ElevationTip hooks each open document's PointMonitor and each database's
 * modify and erase events. On every cursor move it either reports the Z of the snapped point or,
 * when idle, gathers Z candidates from the entities under the aperture and formats the nearest
 * one. Proxy measurement positions are memoised in a cache keyed by ObjectId, which the database
 * events invalidate and which the snap overrule also reads. The command flips the state and
 * persists it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using static DraneVik.Plugin.Features.OpenPit.CosAutoUpdater;
using Exception = System.Exception;

namespace DraneVik.Plugin.Features.Survey
{
    public sealed class ElevationTipSettings
    {
        /// <summary>
        /// A freshly constructed settings object reports the feature as on.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    public static class ElevationTip
    {
        internal const string SettingsName = "goi-y-cao-do";

        /// <summary>
        /// Caps how many distinct top-level entities one idle cursor position reads; for example,
        /// 30 picked paths over 25 objects stop after the 20th new id.
        /// </summary>
        private const int MaxEntities = 20;

        /// <summary>
        /// Holds the documents whose PointMonitor carries OnMonitor; the Add and Remove results
        /// keep handlers from being added or removed twice.
        /// </summary>
        private static readonly HashSet<Document> Attached     = new HashSet<Document>();
        /// <summary>
        /// Tracked apart from documents so that each database gets its modify and erase handlers
        /// only once.
        /// </summary>
        private static readonly HashSet<Database> Watched      = new HashSet<Database>();
        /// <summary>
        /// Stores both successful reads and null for entities that could not be read, so a failing
        /// proxy is not reread on every mouse move until it is modified or erased.
        /// </summary>
        private static readonly Dictionary<ObjectId, P3?> ProxyCache = new Dictionary<ObjectId, P3?>();

        /// <summary>
        /// OnMonitor also checks this flag, so a late event after Disable shows nothing.
        /// </summary>
        private static bool _enabled;

        public static bool Enabled { get { return _enabled; } }

        /// <summary>
        /// Only turns the feature on, since _enabled starts false and there is nothing to undo.
        /// </summary>
        public static void Start()
        {
            if (SettingsStore.Load<ElevationTipSettings>(SettingsName).Enabled) Enable();
        }

        public static void Set(bool on)
        {
            if (on) Enable(); else Disable();
            // The state is applied first and saved afterwards, so the running session has already
            // changed even if the settings write throws.
            SettingsStore.Update<ElevationTipSettings>(SettingsName, s => { s.Enabled = on; }, 3);
        }

        private static void Enable()
        {
            if (_enabled) return;
            _enabled = true;
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // Open documents are attached here because DocumentCreated only fires for drawings
            // opened later.
            foreach (Document o in dm) Attach(o);
            dm.DocumentCreated         += OnCreated;
            dm.DocumentToBeDestroyed   += OnDestroy;
            MeasureSnapOverrule.Start();
        }

        private static void Disable()
        {
            if (!_enabled) return;
            _enabled = false;
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.DocumentCreated       -= OnCreated;
            dm.DocumentToBeDestroyed -= OnDestroy;
            // ToList takes a snapshot because Detach removes entries from Attached while the loop
            // runs.
            foreach (Document d in Attached.ToList()) Detach(d);
            MeasureSnapOverrule.Stop();
            // Also drops entries left from databases that were never detached, so re-enabling
            // starts with an empty cache.
            ProxyCache.Clear();
        }

        /// <summary>
        /// Exceptions are logged and swallowed so that a failure to hook one drawing does not
        /// escape the event.
        /// </summary>
        private static void OnCreated(object sender, DocumentCollectionEventArgs e)
        {
            try { Attach(e.Document); }
            catch (Exception ex) { Log.Error("Gợi ý cao độ: gắn bản vẽ mới", ex); }
        }

        private static void OnDestroy(object sender, DocumentCollectionEventArgs e)
        {
            try { Detach(e.Document); }
            catch (Exception ex) { Log.Error("Gợi ý cao độ: tháo bản vẽ", ex); }
        }

        private static void Attach(Document doc)
        {
            if (doc == null || !Attached.Add(doc)) return;
            doc.Editor.PointMonitor += OnMonitor;

            Database db = doc.Database;
            if (Watched.Add(db))
            {
                db.ObjectModified += OnObjectChanged;
                db.ObjectErased   += OnObjectErased;
            }
        }

        private static void Detach(Document doc)
        {
            if (doc == null || !Attached.Remove(doc)) return;
            // Unsubscribing can fail while a document is being torn down; the error is ignored so
            // that the database and cache cleanup below still runs.
            try { doc.Editor.PointMonitor -= OnMonitor; } catch (Exception) { }

            Database db = doc.Database;
            if (Watched.Remove(db))
            {
                db.ObjectModified -= OnObjectChanged;
                db.ObjectErased   -= OnObjectErased;
            }

            // Removes every cache entry that belongs to this database; the keys are copied first
            // because the dictionary cannot change while it is being enumerated.
            foreach (ObjectId id in ProxyCache.Keys.Where(k => k.Database == db).ToList())
                ProxyCache.Remove(id);
        }

        /// <summary>
        /// Any change evicts the object's cached measure point, so the next lookup rereads the
        /// entity.
        /// </summary>
        private static void OnObjectChanged(object sender, ObjectEventArgs e)
        {
            try { ProxyCache.Remove(e.DBObject.ObjectId); } catch (Exception) { }
        }

        private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try { ProxyCache.Remove(e.DBObject.ObjectId); } catch (Exception) { }
        }

        /// <summary>
        /// Runs on every cursor move and takes the document from the sending Editor; any exception
        /// only means that no tooltip text is added.
        /// </summary>
        private static void OnMonitor(object sender, PointMonitorEventArgs e)
        {
            try
            {
                Editor editor = sender as Editor;
                Document doc = editor != null ? editor.Document : null;
                if (!_enabled || doc == null) return;

                string tip = TipFor(doc, e.Context);
                if (tip != null) e.AppendToolTipText(tip);
            }
            catch { }
        }

        /// <summary>
        /// Returns the tooltip text or null. A snapped cursor reports the snapped Z directly;
        /// otherwise, when no command is running, the first id of each picked path is collected and
        /// IdleTip picks the nearest candidate.
        /// </summary>
        private static string TipFor(Document doc, InputPointContext c)
        {
            // Con trỏ đang bắt OSNAP: hiện thẳng Z của điểm đã bắt.
            if ((c.History & InputPointHistory.ObjectSnapped) != 0)
            {
                Point3d sn = c.ObjectSnappedPoint;
                // The snapped Z is shown when it passes HasZ, or whatever its value when the snap
                // came from a 3D polyline or a proxy entity.
                if (!ElevationPick.HasZ(sn.Z) && !SnappedOnZEntity(c)) return null;
                return ElevationPick.Format(sn.Z, Decimals(doc));
            }

            // While a command runs, the idle lookup is skipped, so only snapped points get a
            // readout.
            if (!string.IsNullOrEmpty(doc.CommandInProgress)) return null;

            FullSubentityPath[] paths = c.GetPickedEntities();
            if (paths == null || paths.Length == 0) return null;

            var ids = new List<ObjectId>();
            foreach (FullSubentityPath p in paths)
            {
                ObjectId[] chain = p.GetObjectIds();
                // Keeps only the first id of each chain and drops duplicates, so several
                // subentities of one object cost a single read.
                if (chain.Length != 0 && !ids.Contains(chain[0])) ids.Add(chain[0]);
                if (ids.Count >= MaxEntities) break;
            }

            // The raw cursor point, not a snapped one, is the reference for the nearest search.
            return IdleTip(doc.Database, ids, c.RawPoint, ApertureWorld(), Decimals(doc));
        }

        /// <summary>Lấy Z của ứng viên gần vị trí <paramref name="at"/> nhất trong bán kính
        /// <paramref name="radius"/>, trong số các đối tượng <paramref name="ids"/>.</summary>
        internal static string IdleTip(Database db, IEnumerable<ObjectId> ids, Point3d at, double radius, int decimals)
        {
            // Reads all ids in one open/close transaction; null or erased ids and non-entities add
            // nothing.
            var cands = new List<ZCandidate>();
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.IsNull || id.IsErased) continue;
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent != null) Candidates(ent, tr, cands);
                }
                tr.Commit();
            }
            // Nearest compares X and Y within the radius; if it finds nothing, the method returns
            // null and no tooltip is shown.
            ZCandidate? nearest = ElevationPick.Nearest(cands, at.X, at.Y, radius);
            return nearest == null ? null : ElevationPick.Format(nearest.Value.Z, decimals);
        }

        /// <summary>Điểm bắt được có thuộc Polyline3d hoặc điểm đo proxy hay không.</summary>
        private static bool SnappedOnZEntity(InputPointContext c)
        {
            FullSubentityPath[] keys = c.GetKeyPointEntities();
            if (keys == null) return false;
            RXClass poly3dCls  = RXObject.GetClass(typeof(Polyline3d));
            RXClass proxyCls   = RXObject.GetClass(typeof(ProxyEntity));
            // Every id in each path is tested, so a 3D polyline or proxy nested inside a block
            // reference also counts.
            foreach (FullSubentityPath sub in keys)
                foreach (ObjectId id in sub.GetObjectIds())
                    if (id.ObjectClass.IsDerivedFrom(poly3dCls) || id.ObjectClass.IsDerivedFrom(proxyCls))
                        return true;
            return false;
        }

        // ------------------------------------------------------------------ ứng viên theo loại entity

        internal static void Candidates(Entity e, Transaction tr, List<ZCandidate> into)
        {
            // The type tests run in a fixed order, and the first match returns. Anything
            // unmatched, including a polyline or point whose Z fails HasZ, falls through to the
            // measure-point check at the end.
            if (e is Polyline3d pl3)
            {
                foreach (ObjectId vid in pl3)
                {
                    PolylineVertex3d v = tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d;
                    // Spline control vertices are left out, so only vertices on the curve become
                    // candidates.
                    if (v != null && v.VertexType != Vertex3dType.ControlVertex)
                        into.Add(new ZCandidate(v.Position.X, v.Position.Y, v.Position.Z));
                }
                return;
            }
            // The single Elevation value gates all vertices, because they share it; the 2D
            // polyline branch below works the same way.
            if (e is Polyline poly && ElevationPick.HasZ(poly.Elevation))
            {
                for (int k = 0; k < poly.NumberOfVertices; k++)
                    into.Add(new ZCandidate(poly.GetPoint3dAt(k).X, poly.GetPoint3dAt(k).Y, poly.GetPoint3dAt(k).Z));
                return;
            }
            if (e is Polyline2d pl2 && ElevationPick.HasZ(pl2.Elevation))
            {
                foreach (ObjectId vid in pl2)
                {
                    Vertex2d v = tr.GetObject(vid, OpenMode.ForRead) as Vertex2d;
                    // VertexPosition gives each vertex in world coordinates, and spline control
                    // vertices are skipped as for 3D polylines.
                    if (v != null && v.VertexType != Vertex2dType.SplineControlVertex)
                        into.Add(new ZCandidate(pl2.VertexPosition(v).X, pl2.VertexPosition(v).Y, pl2.VertexPosition(v).Z));
                }
                return;
            }
            // Each endpoint is tested on its own Z, so a line adds zero, one or two candidates.
            if (e is Line ln)
            {
                if (ElevationPick.HasZ(ln.StartPoint.Z))
                    into.Add(new ZCandidate(ln.StartPoint.X, ln.StartPoint.Y, ln.StartPoint.Z));
                if (ElevationPick.HasZ(ln.EndPoint.Z))
                    into.Add(new ZCandidate(ln.EndPoint.X, ln.EndPoint.Y, ln.EndPoint.Z));
                return;
            }
            if (e is DBPoint dp && ElevationPick.HasZ(dp.Position.Z))
            {
                into.Add(new ZCandidate(dp.Position.X, dp.Position.Y, dp.Position.Z));
                return;
            }
            if (e is Face f)
            {
                for (short k = 0; k < 4; k++)
                {
                    Point3d p = f.GetVertexAt(k);
                    if (ElevationPick.HasZ(p.Z)) into.Add(new ZCandidate(p.X, p.Y, p.Z));
                }
                return;
            }
            // The candidate takes the insertion point's X and Y but its Z from BlockElevation, and
            // is added only when that call succeeds.
            if (e is BlockReference br)
            {
                double bz;
                if (PointCollector.BlockElevation(br, tr, out bz))
                    into.Add(new ZCandidate(br.Position.X, br.Position.Y, bz));
                return;
            }

            // Còn lại: điểm đo proxy.
            P3? mp = MeasurePoint(e);
            if (mp != null) into.Add(new ZCandidate(mp.Value.X, mp.Value.Y, mp.Value.Z));
        }

        // ------------------------------------------------------------------ máy đo proxy

        /// <summary>Vị trí có cao độ của điểm đo proxy ("PointMeasureObj") hoặc điểm đo
        /// gốc; null nếu không phải điểm đo hoặc không đọc được.</summary>
        // Cache theo ObjectId qua ProxyCache; sửa/xoá đối tượng → bỏ khỏi cache (xem Attach).
        internal static P3? MeasurePoint(Entity e)
        {
            ProxyEntity px = e as ProxyEntity;
            // A proxy qualifies only by its original class name "PointMeasureObj"; any other
            // entity must be database-resident and pass IsNativeMeasurePoint. Entities that do not
            // qualify return null before the cache is touched.
            if (!(px != null ? px.OriginalClassName == "PointMeasureObj" : !e.ObjectId.IsNull && PointCollector.IsNativeMeasurePoint(e.ObjectId))) return null;

            ObjectId id = e.ObjectId;
            P3? hit;
            // A cached null counts as a hit, so a known unreadable entity returns null without a
            // new read.
            if (!id.IsNull && ProxyCache.TryGetValue(id, out hit)) return hit;

            P3 mp;
            P3? v = PointCollector.TryMeasurePoint(e, out mp)
                ? (P3?)mp : null;
            // Entities without an ObjectId are read every time and are never cached.
            if (!id.IsNull) ProxyCache[id] = v;
            return v;
        }

        /// <summary>Ô bắt điểm quy ra đơn vị bản vẽ theo APERTURE, VIEWSIZE và SCREENSIZE.</summary>
        private static double ApertureWorld()
        {
            // Both values are converted with the invariant culture, so the result does not depend
            // on the user's number format.
            double aperture = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("APERTURE"),
                                               global::System.Globalization.CultureInfo.InvariantCulture);
            double viewSize = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"),
                                               global::System.Globalization.CultureInfo.InvariantCulture);
            object sOut = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
            // If SCREENSIZE does not unbox to a Point2d, the screen height passed to SnapTolerance
            // is zero.
            var ss = sOut as Point2d?;
            double screenH = ss != null ? ((Point2d)ss).Y : 0.0;
            // The aperture is raised to at least 3, so an APERTURE of 1 is treated as 3.
            return VertexCos.SnapTolerance(Math.Max(aperture, 3), viewSize, screenH);
        }
        /// <summary>
        /// Falls back to 3 decimals when reading the document's settings throws.
        /// </summary>
        private static int Decimals(Document doc)
        {
            try { return SettingsOf(doc).Decimals; }
            catch (Exception) { return 3; }
        }
    }

    // ------------------------------------------------------------------ bắt điểm điểm đo proxy

    /// <summary>Cho OSNAP bắt vào điểm đo proxy ("PointMeasureObj") tại đúng vị trí có cao độ.</summary>
    public sealed class MeasureSnapOverrule : OsnapOverrule
    {
        /// <summary>
        /// Null means the overrule is not registered, which makes Start and Stop safe to repeat.
        /// </summary>
        private static MeasureSnapOverrule _instance;

        public static void Start()
        {
            if (_instance != null) return;
            _instance = new MeasureSnapOverrule();
            // With a custom filter, IsApplicable decides for each proxy whether this overrule
            // handles it.
            _instance.SetCustomFilter();
            // Registered for every ProxyEntity and appended rather than put at the top; global
            // overruling is then switched on.
            Overrule.AddOverrule(RXObject.GetClass(typeof(ProxyEntity)), _instance, false);
            Overrule.Overruling = true;
        }

        public static void Stop()
        {
            if (_instance == null) return;
            Overrule.RemoveOverrule(RXObject.GetClass(typeof(ProxyEntity)), _instance);
            _instance = null;
        }

        /// <summary>
        /// An exception while reading the proxy counts as not applicable.
        /// </summary>
        public override bool IsApplicable(RXObject overruledSubject)
        {
            try
            {
                ProxyEntity pe = overruledSubject as ProxyEntity;
                return pe != null && pe.OriginalClassName == "PointMeasureObj";
            }
            catch (Exception) { return false; }
        }

        public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark,
            Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            // With no insertion matrix, the stored point is used unchanged through the identity
            // transform.
            Snap(entity, snapMode, snapPoints, geometryIds, Matrix3d.Identity);
        }

        public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark,
            Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d insertionMat)
        {
            // For a proxy inside a block, the insertion matrix maps the stored point into the
            // outer coordinate system.
            Snap(entity, snapMode, snapPoints, geometryIds, insertionMat);
        }

        private static void Snap(Entity entity, ObjectSnapModes mode, Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d xform)
        {
            try
            {
                // When none of the lowest four mode bits is set, no point is offered.
                if (((int)mode & 0xF) == 0) return;
                P3? mp = ElevationTip.MeasurePoint(entity);
                if (mp == null) return;
                P3 v = (P3)mp;
                // Uses the same cached MeasurePoint result as the tooltip, transformed by xform.
                snapPoints.Add(new Point3d(v.X, v.Y, v.Z).TransformBy(xform));
                // One geometry id per snap point keeps the two collections the same length.
                geometryIds.Add(0);
            }
            catch (Exception ex) { Log.Error("Bắt điểm điểm đo proxy", ex); }
        }
    }

    // ------------------------------------------------------------------ lệnh

    public class ElevationTipCommands
    {
        public const string Command = "ZALDELIA_GOIYZ";

        [CommandMethod(Command, CommandFlags.Modal)]
        public void Toggle()
        {
            CommandGuard.Run(Command, ed => {
                // The new state is the inverse of the current one, and Set both applies and saves
                // it, so the choice is still in force at the next Start.
                bool on = !ElevationTip.Enabled;
                ElevationTip.Set(on);
                ed.WriteMessage(on
                    ? "\n[ZALDELIA] Gợi ý cao độ: BẬT — trỏ / bắt điểm vào đỉnh đường 3D, POINT, điểm cos, điểm đo cũ thì hiện \"Z = …\" cạnh con trỏ; điểm đo proxy của phần mềm cũ bắt điểm được (End / Node / Ins) với đúng cao độ.\n"
                    : "\n[ZALDELIA] Gợi ý cao độ: TẮT (gõ ZALDELIA_GOIYZ để bật lại).\n");
            });
        }
    }
}
