/*
 * Builds text keys for drawing objects so that objects with equal keys can be treated as
 * duplicates. A DupKey starts with a kind name, and each fluent call appends one '|'-separated
 * part. Strings are length-prefixed, lengths and positions are rounded with the instance
 * tolerance, and directions and scales are rounded at a fixed 1e-6. Unordered pairs and attribute
 * sets are sorted first, so their order does not change the key. DuplicateSettings carries a
 * tolerance with the same 0.001 default that DupKey falls back to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    public sealed class DuplicateSettings
    {
        public double Tol { get; set; } = 0.001;   // cạnh ô khóa không gian (mm), > 0
    }

    /// <summary>
    /// Dựng khóa trùng dạng chuỗi từ các thành phần hình học/thuộc tính, làm tròn
    /// theo dung sai. Tham số là chuỗi phẳng/bộ sưu tập — không chạm thực thể
    /// AutoCAD, test thuần được.
    /// </summary>
    public sealed class DupKey
    {
        private readonly double _tol;
        private readonly System.Text.StringBuilder _sb = new();

        public DupKey(string kind, double tol)
        {
            // A zero or negative tolerance is replaced by 0.001.
            _tol = tol > 0 ? tol : 0.001;
            _sb.Append(kind);
        }

        /// Chuỗi kèm ĐỘ DÀI — ký tự '|' trong chuỗi không làm lẫn khóa.
        public DupKey S(string s)
        {
            // With the length prefix, S("a|b") appends "|3:a|b" while S("a").S("b") appends
            // "|1:a|1:b", so the two cannot collide. Null is written as an empty string.
            _sb.Append('|').Append((s ?? "").Length).Append(':').Append(s);
            return this;
        }

        /// Chiều dài/khoảng cách — cấp dung sai.
        public DupKey L(double v)
        {
            // Only L and the position helpers built on it use the instance tolerance, so changing
            // it coarsens positions but not N values.
            _sb.Append('|').Append(DuplicateKeys.Round(v, _tol));
            return this;
        }

        /// Pháp tuyến/tỉ lệ/bán kính — cấp 1e-6 (mịn).
        public DupKey N(double v)
        {
            _sb.Append('|').Append(DuplicateKeys.Round(v, 1e-6));
            return this;
        }

        /// Góc XOAY (rad), chuẩn hóa qua DuplicateKeys.Angle.
        public DupKey A(double rad)
        {
            _sb.Append('|').Append(DuplicateKeys.Angle(rad));
            return this;
        }

        /// Tọa độ đặt — 3 cấp L.
        public DupKey P(double x, double y, double z) => L(x).L(y).L(z);

        public DupKey P(P3 p) => L(p.X).L(p.Y).L(p.Z);

        /// Huớng 3D — 3 cấp N.
        public DupKey V(double x, double y, double z) => N(x).N(y).N(z);

        /// Đoạn vô hướng — đảo nguồn/đích vẫn là trùng.
        public DupKey Unordered(P3 a, P3 b)
        {
            string ka = DuplicateKeys.PointKey(a, _tol), kb = DuplicateKeys.PointKey(b, _tol);
            // The two point keys are ordered ordinally before joining, so a segment and its
            // reversal produce the same text.
            _sb.Append('|').Append(string.CompareOrdinal(ka, kb) <= 0 ? ka + "/" + kb : kb + "/" + ka);
            return this;
        }

        public DupKey Poly(IReadOnlyList<P3> pts, IReadOnlyList<double> bulges, bool closed)
        {
            _sb.Append('|').Append(DuplicateKeys.Polyline(pts, bulges, closed, _tol));
            return this;
        }

        /// Combo nhiều thuộc tính bao BẰNG '{}' (không nuốt '|' phân cách).
        public DupKey Set(IEnumerable<string> parts)
        {
            // Parts are sorted ordinally and each is wrapped in braces, so the same attributes in
            // any order give one key.
            _sb.Append("|{").Append(string.Join("}{", parts.OrderBy(p => p, StringComparer.Ordinal))).Append('}');
            return this;
        }

        /// <summary>
        /// Calls made after ToString keep appending to the same builder.
        /// </summary>
        public override string ToString() => _sb.ToString();
    }
}
