/*
 * Turns selected object ids into the two lists the matcher needs. Targets come from POINT entities
 * and, optionally, cos block references; labels come from TEXT and MTEXT whose content parses as
 * an elevation. Each item's index is the list count when it is added, so it always equals its
 * position and matches the indices CosTextMatch reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    // Selection -> match data: cos targets (POINT and cos blocks) and readable
    // elevation texts.
    public static class CosTextReader
    {
        public sealed class Data
        {
            public List<(ObjectId Id, CosTarget Target)> Targets { get; } = new List<(ObjectId Id, CosTarget Target)>();
            public List<(ObjectId Id, ElevTextBox Label)> Labels { get; } = new List<(ObjectId Id, ElevTextBox Label)>();

            /// <summary>
            /// This takes the upper middle for an even count; heights 1, 2, 3 and 4 give 3. With no
            /// labels it falls back to 1.
            /// </summary>
            public double MedianHeight => Labels.Count == 0 ? 1
                : Labels.Select(l => l.Item2.Height).OrderBy(x => x).ElementAt(Labels.Count / 2);
        }

        public static Data Read(Transaction tr, IEnumerable<ObjectId> ids, bool includeCosBlocks)
        {
            Data data = new Data();
            foreach (ObjectId id in ids)
            {
                DBObject o = tr.GetObject(id, OpenMode.ForRead);
                // Points and cos blocks are tested first, so only other entities reach Label; a
                // non-cos block reference ends up there too and yields null.
                if (o is DBPoint pt)
                    data.Targets.Add((id, new CosTarget(data.Targets.Count, pt.Position.X, pt.Position.Y, pt.Position.Z)));
                else if (o is BlockReference br && includeCosBlocks && CosPointBlock.IsCos(br, tr))
                    data.Targets.Add((id, new CosTarget(data.Targets.Count, br.Position.X, br.Position.Y, br.Position.Z)));
                else if (o is Entity e && Label(e, data.Labels.Count) is ElevTextBox l)
                    data.Labels.Add((id, l));
            }
            return data;
        }

        /// <summary>
        /// Keeps the same index-equals-position rule for targets added outside Read.
        /// </summary>
        public static void AddTarget(Data d, ObjectId id, double x, double y, double z)
            => d.Targets.Add((id, new CosTarget(d.Targets.Count, x, y, z)));

        public static ElevTextBox? Label(Entity e, int index)
        {
            switch (e)
            {
                case DBText t when CosTextMatch.TryParseLoose(t.TextString, out double v, out int dec):
                    // Left-justified text is anchored at Position; any other justification uses
                    // AlignmentPoint, the point the text is aligned to.
                    Point3d p = t.Justify == AttachmentPoint.BaseLeft ? t.Position : t.AlignmentPoint;
                    // A height of zero or less is replaced by 1, so later size calculations never
                    // get zero.
                    return new ElevTextBox(index, p.X, p.Y, t.Height > 0 ? t.Height : 1, t.Rotation, v, dec);
                case MText t when CosTextMatch.TryParseLoose(t.Text, out double v, out int dec):
                    return new ElevTextBox(index, t.Location.X, t.Location.Y,
                        t.TextHeight > 0 ? t.TextHeight : 1, t.Rotation, v, dec);
            }
            // Other entity types, and text that does not parse as an elevation, are not labels.
            return null;
        }
    }
}
