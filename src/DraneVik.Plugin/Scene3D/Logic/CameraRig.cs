/*
 * Builds preset cameras for a site model in two ways. Auto takes the site's bounding box and aims
 * four raised views from the diagonal bearings and one top view at a shared target. Their
 * distances scale with the box's horizontal diagonal. FromViewPoint turns one user viewpoint into
 * an eye-level camera, taking heights from the terrain model and mapping its plan position through
 * the scene origin.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>Bộ camera tự sinh: 4 góc chim bay + "Nhìn từ trên", và camera từ điểm nhìn người dùng.
    /// Khoảng cách sinh tỉ lệ với kích thước hiện trường.</summary>
    public static class CameraRig
    {
        /// <summary>Góc ngẩng (độ) của các camera chim bay.</summary>
        public const double BirdPitch = 35.0;
        /// <summary>Tiêu cự (mm) của các camera chim bay.</summary>
        public const double BirdLens = 35.0;
        public const double TopLens = 50.0;

        /// <summary>Sinh bộ camera toàn cảnh từ khung hiện trường (thế giới); điểm nhắm đặt ở
        /// 30% chiều cao khung tính từ z0.</summary>
        public static List<SceneCamera> Auto(double x0, double y0, double x1, double y1, double z0, double z1)
        {
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            double cz = z0 + (z1 - z0) * 0.30;
            // The floor of 10 keeps distances positive for a zero-size or very small box.
            double diag = Math.Max(10, Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)));
            double birdPitchDeg = BirdPitch * System.Math.PI / 180.0;
            double horiz = 0.9 * diag / (2 * Math.Tan(Math.Atan(0.5142857142857142)));
            var cams = new List<SceneCamera>();
            foreach (var (label, bearingDeg, tag) in new[]
            {
                ("Chim bay Đông Nam", 135.0, "dong_nam"), ("Chim bay Tây Nam", 225.0, "tay_nam"),
                ("Chim bay Tây Bắc", 315.0, "tay_bac"), ("Chim bay Đông Bắc", 45.0, "dong_bac"),
            })
            {
                double b = bearingDeg * Math.PI / 180.0;
                double pitchRad = birdPitchDeg;
                // The camera sits horiz from the target along a 35° slope: r is the ground offset
                // and horiz·sin(35°) is the rise. Bearings run clockwise from +Y, so 135° gives
                // sin > 0 and cos < 0, which places the camera east and south of the centre.
                double r = horiz * Math.Cos(pitchRad);
                cams.Add(new SceneCamera(label, cx + r * Math.Sin(b), cy + r * Math.Cos(b), cz + horiz * Math.Sin(pitchRad),
                    cx, cy, cz, BirdLens, "camera:auto:" + tag));
            }
            double topAltitude = diag / (2 * Math.Tan(Math.Atan(0.36))) * 1.05;
            // Altitude is measured above the box top z1. The 0.01 shift in Y keeps the view
            // direction from being exactly vertical.
            cams.Add(new SceneCamera("Nhìn từ trên", cx, cy - 0.01, z1 + topAltitude, cx, cy, cz, TopLens, "camera:auto:tren"));
            return cams;
        }

        /// <summary>Điểm nhìn người dùng → camera: vị trí tại Z địa hình cộng độ cao mắt;
        /// trả null nếu không nội suy được Z tại vị trí.</summary>
        public static SceneCamera FromViewPoint(ViewPoint v, TinModel tin, SceneOrigin origin)
        {
            // A viewer position where the terrain has no height yields no camera.
            if (!tin.TryGetZ(v.X, v.Y, out double z)) return null;
            // If the target has no terrain height, it takes the viewer's ground height, which
            // gives a level line of sight.
            double tz = tin.TryGetZ(v.TX, v.TY, out double tz2) ? tz2 : z;
            var pos = origin.Local(v.X, v.Y);
            var tgt = origin.Local(v.TX, v.TY);
            // Zero or negative eye heights become 0.5.
            double eye = Math.Max(0.5, v.EyeHeight);
            string name = string.IsNullOrWhiteSpace(v.Name) ? "Điểm nhìn" : v.Name.Trim();
            // Lens values of 1 or less fall back to BirdLens. For eye heights under 10, the target
            // is raised 1.6 above its ground height.
            return new SceneCamera(name, pos.Item1, pos.Item2, z + eye, tgt.Item1, tgt.Item2, tz + (eye < 10 ? 1.6 : 0), v.Lens > 1 ? v.Lens : BirdLens, SceneUids.ForView(name));
        }
    }
}
