/*
 * Keeps surface definitions in the drawing, each as JSON split into text entries of an Xrecord
 * inside a named dictionary under the drawing's named-objects dictionary, keyed by the name
 * cleaned with DwgJsonStore.SafeKey. List rebuilds and deserializes every record. Save and Delete
 * first collect each stored key with the name read back from its JSON through Entries, and let
 * SurfaceStoreKey choose the key to write, the key to erase or the clashing name. The chosen
 * surface name is stored separately through DwgJsonStore, and the static Reported set limits
 * warnings to one per drawing and key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Lưu trữ các đại diện đã lưu trong bản vẽ AutoCAD bằng đối tượng Xrecord trong từ điển 
    /// được đặt tên là "ZALDELIA_LOTHIEN_BEMAT", với mỗi đại diện được chia thành nhiều thành phần 
    /// và đặt tên khóa là tên đại diện (đã được làm sạch ký tự).
    /// </summary>
    public static class SurfaceStore
    {
        /// <summary>
        /// Dictionary name under the named-objects dictionary that holds one Xrecord per surface;
        /// Save creates it on first use, while List and Delete treat its absence as no surfaces.
        /// </summary>
        private const string DictName = "ZALDELIA_LOTHIEN_BEMAT";
        /// <summary>
        /// Số ký tự tối đa của mỗi khối (240), dùng để chia chuỗi JSON của đại diện
        /// thành nhiều mục văn bản mã 1 khi lưu vào Xrecord
        /// để tránh giới hạn kích thước.
        /// </summary>
        private const int Chunk = 240;

        /// <summary>
        /// List all saved surfaces in the drawing, sorted by name. A record that fails
        /// to deserialize is skipped with a one-time
        /// warning instead of aborting the whole list.
        /// </summary>
        public static List<SurfaceDefinition> List(Database db)
        {
            var list = new List<SurfaceDefinition>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(DictName))
                {
                    var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in dict)
                    {
                        // Entries that are not Xrecords are passed over rather than failing the
                        // whole list.
                        var xr = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                        if (xr == null) continue;
                        using (var data = xr.Data)
                        {
                            if (data == null) continue;
                            var sb = new StringBuilder();
                            // Only text-coded entries are joined, in stored order, so the chunks
                            // that Save wrote rebuild the original JSON string.
                            foreach (TypedValue tv in data) if (tv.TypeCode == (int)DxfCode.Text) sb.Append((string)tv.Value);
                            try
                            {
                                // A payload of JSON null deserializes to null and is skipped
                                // silently, without the warning given to malformed JSON.
                                var one = JsonSerializer.Deserialize<SurfaceDefinition>(sb.ToString());
                                if (one != null) list.Add(one);
                            }
                            catch (JsonException ex)
                            {
                                // The guard key joins the drawing file name and the entry key, so
                                // a damaged record is warned about once per process; later calls
                                // to List skip it quietly.
                                if (Reported.Add(db.Filename + "|" + entry.Key))
                                {
                                    Log.Error($"Định nghĩa bề mặt \"{entry.Key}\" trong bản vẽ bị hỏng — bỏ qua", ex);
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                                        .WriteMessage($"\n[ZALDELIA] Định nghĩa bề mặt \"{entry.Key}\" lưu trong bản vẽ bị hỏng, không đọc được — tạo lại bề mặt này (ZALDELIA Bản đồ → Bản đồ → Bề mặt & đồng mức → Tạo bề mặt).\n");
                                }
                            }
                        }
                    }
                }
                tr.Commit();
                // Sorting goes through SurfaceNameComparer rather than the storage key order,
                // because several names can share one cleaned key.
                return list.OrderBy(d => d.Name, SurfaceNameComparer.Instance).ToList();
            }
        }

        /// <summary>
        /// Đọc tên bề mặt mà người dùng đã chọn cho mỗi bản vẽ
        /// </summary>
        public static string? LoadSelected(Database db) =>
            DwgJsonStore.List<SelectedRecord>(db, SelectedDict).FirstOrDefault()?.Name is { Length: > 0 } name ? name : null;

        /// <summary>
        /// Lưu tên bề mặt được chọn
        /// </summary>
        public static void SaveSelected(Database db, string? name)
        {
            // Returning early on an unchanged name avoids writing to the drawing. Because a null
            // or empty name also returns early, a selection can never be cleared this way.
            if (string.IsNullOrEmpty(name) || LoadSelected(db) == name) return;
            DwgJsonStore.Save(db, SelectedDict, SelectedKey, new SelectedRecord { Name = name });
        }

        /// <summary>
        /// Shape of the JSON stored for the selected surface under SelectedKey in SelectedDict.
        /// </summary>
        public sealed class SelectedRecord
        {
            public string Name { get; set; } = "";
        }

        private const string SelectedDict = "ZALDELIA_LOTHIEN_BEMAT_CHON";
        private const string SelectedKey = "chon";

        /// <summary>
        /// Save (or replace) a surface. <paramref name="oldName"/> removes the previous record
        /// when the surface was renamed.
        /// The storage key is the name cleaned of illegal key characters, so two names differing
        /// only in those characters map to one record — refuse that rather than overwrite silently.
        /// </summary>
        public static void Save(Database db, SurfaceDefinition def, string? oldName = null)
        {
            // Serializing happens before the transaction opens, so a serialization failure leaves
            // the drawing untouched.
            var json = JsonSerializer.Serialize(def);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dict;
                if (nod.Contains(DictName))
                {
                    dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
                }
                else
                {
                    // The named-objects dictionary is opened for write only when the surface
                    // dictionary must be created.
                    nod.UpgradeOpen();
                    dict = new DBDictionary();
                    nod.SetAt(DictName, dict);
                    tr.AddNewlyCreatedDBObject(dict, true);
                }

                // ForSave works from every stored key paired with the name read from its JSON, so
                // a clash is found even when two names differ only in characters that SafeKey
                // replaces.
                var plan = SurfaceStoreKey.ForSave(Entries(tr, dict), def.Name, oldName, DwgJsonStore.SafeKey);
                // Throwing here leaves the transaction uncommitted, so disposing it rolls back
                // both the erase and a dictionary just created.
                if (plan.Conflict != null)
                    throw new UserException($"Tên bề mặt \"{def.Name}\" trùng chỗ lưu với bề mặt \"{plan.Conflict}\" đã có (ký tự < > / \\ \" : ; ? * | , = ` được đổi thành \"_\") — đặt tên khác.");
                // On a rename, the old record is erased before the new one is written. A key that
                // is already gone is ignored.
                if (plan.EraseKey is { } eraseKey && dict.Contains(eraseKey))
                    (tr.GetObject(dict.GetAt(eraseKey), OpenMode.ForWrite)).Erase();

                // Example: a 500-character JSON becomes three text entries of 240, 240 and 20
                // characters (pos 0, 240, 480), which List joins back in order.
                using (var data = new ResultBuffer())
                {
                    // Each entry: [code 1, content] holding at most Chunk characters of the JSON.
                    for (int pos = 0; pos < json.Length; pos += Chunk)
                        data.Add(new TypedValue((int)DxfCode.Text, json.Substring(pos, System.Math.Min(Chunk, json.Length - pos))));

                    // An existing record keeps its Xrecord object and only has its data replaced.
                    if (dict.Contains(plan.Key))
                    {
                        ((Xrecord)tr.GetObject(dict.GetAt(plan.Key), OpenMode.ForWrite)).Data = data;
                    }
                    else
                    {
                        var xr = new Xrecord { Data = data };
                        dict.SetAt(plan.Key, xr);
                        tr.AddNewlyCreatedDBObject(xr, true);
                    }
                    // Committing inside the using block means the data is assigned before the
                    // buffer is disposed.
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Does nothing if the dictionary or the name is missing, and still commits.
        /// </summary>
        public static void Delete(Database db, string name)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(DictName))
                {
                    var dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
                    // Delete by resolving the KEY for this exact name, not by recomputing keys:
                    // SafeKey is many-to-one, so a recomputed key can erase a same-keyed record.
                    var key = SurfaceStoreKey.ForDelete(Entries(tr, dict), name, DwgJsonStore.SafeKey);
                    // A null key means no stored record carries this exact name, so nothing is
                    // erased.
                    if (key != null && dict.Contains(key))
                        (tr.GetObject(dict.GetAt(key), OpenMode.ForWrite)).Erase();
                }
                tr.Commit();
            }
        }
        #region Helpers

        /// <summary>
        /// Static and shared by every drawing opened in the process. Entries are never removed, so
        /// a record stays silenced until the process ends.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Every dictionary entry is listed, even unreadable ones, so that key planning still knows
        /// which keys are taken.
        /// </summary>
        private static List<SurfaceStoreKey.Entry> Entries(Transaction tr, DBDictionary dict)
        {
            var list = new List<SurfaceStoreKey.Entry>();
            foreach (DBDictionaryEntry entry in dict)
            {
                // Stays null when the entry is not an Xrecord, has no data, or its JSON gives no
                // string Name.
                string? setName = null;
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is Xrecord xr)
                    using (var data = xr.Data)
                    {
                        if (data != null)
                        {
                            var sb = new StringBuilder();
                            foreach (TypedValue tv in data) if (tv.TypeCode == (int)DxfCode.Text) sb.Append((string)tv.Value);
                            setName = NameOf(sb.ToString());
                        }
                    }
                list.Add(new SurfaceStoreKey.Entry(entry.Key, setName));
            }
            return list;
        }

        /// <summary>
        /// Read the <c>Name</c> property out of a saved surface-definition JSON, or <c>null</c> when 
        /// the payload is unreadable.
        /// </summary>
        /// <param name="json">The JSON payload stored in the Xrecord.</param>
        /// <returns>The surface name, or <c>null</c> if it can't be determined.</returns>
        private static string? NameOf(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // The payload must be a JSON object with a string Name. For example, {"Name":5} or
                // a JSON array both return null.
                return doc.RootElement.ValueKind == JsonValueKind.Object
                       && doc.RootElement.TryGetProperty("Name", out var n)
                       && n.ValueKind == JsonValueKind.String
                    ? n.GetString()
                    : null;
            }
            catch (JsonException) { return null; }
        }
        #endregion
    }
}
