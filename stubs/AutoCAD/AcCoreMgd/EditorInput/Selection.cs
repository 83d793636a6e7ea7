// Stand-in for AutoCAD's selection sets and selection filters. A filter is a list of DXF group
// codes and values (0 = type, 8 = layer, 2 = block name, 1 = text, with * and ? wildcards and
// comma lists), joined by the <AND <OR <NOT <XOR operators.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }

        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod => SelectionMethod.PickPoint;
    }

    public enum SelectionMethod { NonGraphical, PickPoint, Crossing, Fence, SubEntity, Unavailable }

    public class SelectionSet : IEnumerable
    {
        private readonly List<ObjectId> _ids;

        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.Distinct().ToList(); }

        public int Count => _ids.Count;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator GetEnumerator() => _ids.Select(id => new SelectedObject(id)).ToList().GetEnumerator();

        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
    }

    public class SelectionFilter
    {
        private readonly TypedValue[] _values;

        public SelectionFilter(TypedValue[] value) { _values = value ?? Array.Empty<TypedValue>(); }

        public TypedValue[] GetFilter() => (TypedValue[])_values.Clone();

        internal bool Matches(DBObject obj)
        {
            var i = 0;
            return Group(obj, ref i, "AND", null);
        }

        /// <summary>Evaluates items until the closing operator of the group.</summary>
        private bool Group(DBObject obj, ref int i, string op, string closing)
        {
            var results = new List<bool>();
            while (i < _values.Length)
            {
                var v = _values[i++];
                var text = Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "";
                if (v.TypeCode == -4)
                {
                    var t = text.ToUpperInvariant();
                    if (t.StartsWith("<", StringComparison.Ordinal)) { results.Add(Group(obj, ref i, t.Substring(1), t.Substring(1) + ">")); continue; }
                    if (t == closing) break;
                    continue;
                }
                results.Add(Test(obj, v.TypeCode, text));
            }
            return op switch
            {
                "OR" => results.Any(r => r),
                "NOT" => !results.All(r => r),
                "XOR" => results.Count(r => r) == 1,
                _ => results.All(r => r)
            };
        }

        private static bool Test(DBObject obj, int code, string pattern)
        {
            switch (code)
            {
                case 0: return Like(obj.GetRXClass().DxfName, pattern);
                case 8: return obj is Entity e && Like(e.Layer, pattern);
                case 2: return obj is BlockReference br && Like(br.Name, pattern);
                case 1: return obj is DBText t && Like(t.TextString, pattern) || obj is MText m && Like(m.Contents, pattern);
                case 62: return obj is Entity c && c.ColorIndex.ToString(CultureInfo.InvariantCulture) == pattern;
                case 67: return true;
                case 410: return true;
                case 1001: return obj.GetXDataForApplication(pattern) != null;
                case 70: return obj is Polyline pl && ((pl.Closed ? 1 : 0) & int.Parse(pattern, CultureInfo.InvariantCulture)) != 0 || !(obj is Polyline);
                default: return true;
            }
        }

        /// <summary>AutoCAD wildcard test: comma-separated patterns, * and ? and a leading ~ for not.</summary>
        private static bool Like(string value, string pattern)
        {
            foreach (var p in pattern.Split(','))
            {
                var neg = p.StartsWith("~", StringComparison.Ordinal);
                var body = neg ? p.Substring(1) : p;
                var rx = "^" + Regex.Escape(body).Replace("\\*", ".*").Replace("\\?", ".").Replace("\\#", "[0-9]").Replace("@", "[A-Za-z]") + "$";
                var hit = Regex.IsMatch(value ?? "", rx, RegexOptions.IgnoreCase);
                if (hit != neg) return true;
            }
            return false;
        }
    }
}
