/*
 * Registers one shared overrule on block references so that matching references offer their
 * insertion point as a snap point. Start and Stop add and remove that single instance,
 * IsApplicable decides which references it handles, and both snap callbacks pass into Snap.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using Exception = System.Exception;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Overrule bắt điểm chèn (insertion point) của block điểm cos.</summary>
    public sealed class CosOsnapOverrule : OsnapOverrule
    {
        /// <summary>
        /// Mask tested against the requested snap modes; any shared bit makes Snap add the point.
        /// </summary>
        internal const ObjectSnapModes PointModes = (ObjectSnapModes)15;

        /// <summary>
        /// Non-null exactly while registered, so repeated Start or Stop calls do nothing.
        /// </summary>
        private static CosOsnapOverrule _instance;

        public static void Start()
        {
            if (_instance != null) return;
            _instance = new CosOsnapOverrule();
            // The custom filter makes AutoCAD call IsApplicable before using this overrule on a
            // reference.
            _instance.SetCustomFilter();
            Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), _instance, false);
            Overrule.Overruling = true;
        }

        public static void Stop()
        {
            if (_instance == null) return;
            Overrule.RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), _instance);
            _instance = null;
        }

        public override bool IsApplicable(RXObject overruledSubject)
        {
            try
            {
                // Non-block subjects give null, which never matches the name.
                return (overruledSubject as BlockReference)?.Name == "ZALDELIA_DIEMCOS";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool IsContentSnappable(Entity entity) => false;

        /// <summary>
        /// Top-level references use the identity matrix, so Position is returned unchanged.
        /// </summary>
        public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark,
            Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform,
            Point3dCollection snapPoints, IntegerCollection geometryIds)
            => Snap(entity, snapMode, snapPoints, geometryIds, Matrix3d.Identity);

        /// <summary>
        /// For nested references, insertionMat carries the point into the outer block's
        /// coordinates.
        /// </summary>
        public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark,
            Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform,
            Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d insertionMat)
            => Snap(entity, snapMode, snapPoints, geometryIds, insertionMat);

        private static void Snap(Entity entity, ObjectSnapModes mode,
            Point3dCollection snapPoints, IntegerCollection geometryIds, Matrix3d xform)
        {
            try
            {
                if ((mode & PointModes) == 0 || !(entity is BlockReference br)) return;
                snapPoints.Add(br.Position.TransformBy(xform));
                // Adding one id per point keeps both collections the same length.
                geometryIds.Add(0);
            }
            catch (Exception ex)
            {
                Log.Error("Bắt điểm điểm cos", ex);
            }
        }
    }
}
