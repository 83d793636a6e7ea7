/*
 * Keeps the link between a drawing point and its source record in the entity's extended data under
 * the App name. The stored fields are book id, setup index, target name, the entity's own handle
 * and state. Write stores the fields and recolours the point. Read parses them back in the same
 * order. SetState and Clear build on Write and Paint. Storing the handle lets IsCopy detect points
 * duplicated from a linked original.
 */
using DraneVik.Plugin.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Survey {

    public sealed record SourceLinkData(string BookId, int Setup, string Target, string Handle, SourceState State);

    public static class SourceLink {

        public const string App = "ZALDELIA_NGUONDO";
        public const string NoHeightLayer = "TD-DIEM_COS_THIEUH";
        public const short MovedColor = 6;

        /// <summary>
        /// The application name must be registered in the drawing before any entity can carry
        /// extended data under it.
        /// </summary>
        public static void EnsureRegApp(Database db, Transaction tr) => Xd.EnsureApp(db, tr, App);

        /// <summary>
        /// Returns null when the entity has no data for App, or has fewer than six values, or a
        /// field has the wrong type. Value 0 is the application name, and values 1 to 5 follow
        /// Write's order.
        /// </summary>
        public static SourceLinkData? Read(Entity e) {
            using var rb = e.GetXDataForApplication(App);
            if (rb is null) return null;
            var tv = rb.AsArray();
            if (tv.Length < 6) return null;
            try {
                return new SourceLinkData((string)tv[1].Value, Convert.ToInt32(tv[2].Value), (string)tv[3].Value, (string)tv[4].Value, (SourceState)Convert.ToInt32(tv[5].Value));
            } catch (System.InvalidCastException) { return null; }
        }

        /// <summary>
        /// Setup and state are stored as 16-bit integers (code 1070), so setup must fit in a short.
        /// The current handle is saved so that a later copy can be told apart.
        /// </summary>
        public static void Write(Entity e, string bookId, int setup, string target, SourceState state) {
            Xd.Set(e,
                new TypedValue(1001, App),
                new TypedValue(1000, bookId),
                new TypedValue(1070, (short)setup),
                new TypedValue(1000, target),
                new TypedValue(1000, e.Handle.ToString()),
                new TypedValue(1070, (short)state));
            Paint(e, state);
        }

        public static void SetState(Entity e, SourceLinkData link, SourceState state) {
            // Skipping an unchanged state avoids rewriting the data and repainting the entity.
            if (link.State == state) return;
            Write(e, link.BookId, link.Setup, link.Target, state);
        }

        /// <summary>Gỡ nguồn đo: điểm sẽ không còn được tính lại theo máy.</summary>
        public static void Clear(Entity e) {
            // Writes the application name with no fields after it. It then paints as Measured,
            // which takes away a hand-moved colour.
            Xd.Set(e, new TypedValue(1001, App));
            Paint(e, SourceState.Measured);
        }

        /// <summary>Điểm do Copy sao sang mang mã của bản gốc — nhận ra bằng mã một điểm chỉ còn một.</summary>
        public static bool IsCopy(Entity e, SourceLinkData link) => !string.Equals(link.Handle, e.Handle.ToString(), System.StringComparison.OrdinalIgnoreCase);

        static void Paint(Entity e, SourceState state) {
            // Colour is changed only on a transition into or out of the hand-moved state. Any
            // point that is exactly ACI 6 counts as moved, so a non-moved point coloured 6 is
            // reset to ByLayer (index 256).
            bool moved = e.Color.ColorMethod == ColorMethod.ByAci && e.Color.ColorIndex == MovedColor;
            if (state == SourceState.MovedByHand && !moved) e.Color = Color.FromColorIndex(ColorMethod.ByAci, MovedColor);
            else if (state != SourceState.MovedByHand && moved) e.Color = Color.FromColorIndex(ColorMethod.ByLayer, (short)256);
        }
    }
}
