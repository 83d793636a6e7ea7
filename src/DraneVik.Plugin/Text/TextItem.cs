/*
 * Describes one scanned text (identity, kind, layer, style and raw string) plus a Write delegate
 * that stores a new raw string back into its source object.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Text
{
    // Một chữ tìm thấy khi quét bản vẽ: nội dung gốc và cách ghi lại đúng nguồn.
    public sealed class TextItem
    {
        public ObjectId Id { get; init; }
        public string Kind { get; init; } = "";
        public string Layer { get; init; } = "";
        public bool IsMText { get; init; }
        public ObjectId StyleId { get; init; }
        public string Raw { get; init; } = "";

        /// <summary>
        /// Defaults to doing nothing, so an item built without a writer changes nothing.
        /// </summary>
        internal Action<DBObject, string, ObjectId> Write { get; init; } = (_, _, _) => { };
    }
}
