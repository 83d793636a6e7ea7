/*
 * JSON records kept in the drawing: one named dictionary (under the named-objects dictionary) per
 * kind of record, one Xrecord per key, the JSON split into text entries (code 1) of at most 240
 * characters, as SurfaceStore keeps surfaces. Keys are names with the characters a dictionary key
 * cannot hold replaced by "_" (SafeKey). A record that cannot be read is skipped and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Core;

public static class DwgJsonStore
{
    private const int Chunk = 240;
    private static readonly char[] Illegal = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

    /// <summary>Tên dùng được làm khóa từ điển: ký tự &lt; &gt; / \ " : ; ? * | , = ` đổi thành "_".</summary>
    public static string SafeKey(string name)
    {
        var s = (name ?? "").Trim();
        if (s.Length == 0) return "_";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(Array.IndexOf(Illegal, c) >= 0 || char.IsControl(c) ? '_' : c);
        return sb.ToString();
    }

    /// <summary>Ghi (hoặc thay) bản ghi <paramref name="key"/>; <paramref name="oldKey"/> khác khóa thì xóa bản ghi cũ (đổi tên).</summary>
    public static void Save<T>(Database db, string dict, string key, T value, string? oldKey = null)
    {
        var json = JsonSerializer.Serialize(value);
        using var tr = db.TransactionManager.StartTransaction();
        var d = Dictionary(tr, db, dict, true)!;
        if (oldKey != null && !string.Equals(oldKey, key, StringComparison.OrdinalIgnoreCase) && d.Contains(oldKey))
            tr.GetObject(d.GetAt(oldKey), OpenMode.ForWrite).Erase();
        var data = new ResultBuffer();
        for (int pos = 0; pos < json.Length; pos += Chunk)
            data.Add(new TypedValue((int)DxfCode.Text, json.Substring(pos, Math.Min(Chunk, json.Length - pos))));
        if (d.Contains(key) && tr.GetObject(d.GetAt(key), OpenMode.ForWrite) is Xrecord old)
            old.Data = data;
        else
        {
            var xr = new Xrecord { Data = data };
            d.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
        tr.Commit();
    }

    /// <summary>Mọi bản ghi đọc được trong từ điển, theo thứ tự lưu.</summary>
    public static List<T> List<T>(Database db, string dict)
    {
        var list = new List<T>();
        using var tr = db.TransactionManager.StartTransaction();
        var d = Dictionary(tr, db, dict, false);
        if (d != null)
            foreach (DBDictionaryEntry e in d)
                if (Read<T>(tr, e.Value, dict + "/" + e.Key) is { } one) list.Add(one);
        tr.Commit();
        return list;
    }

    /// <summary>Bản ghi theo khóa, hoặc null khi không có / không đọc được.</summary>
    public static T? Get<T>(Database db, string dict, string key) where T : class
    {
        using var tr = db.TransactionManager.StartTransaction();
        var d = Dictionary(tr, db, dict, false);
        var value = d != null && d.Contains(key) ? Read<T>(tr, d.GetAt(key), dict + "/" + key) : null;
        tr.Commit();
        return value;
    }

    /// <summary>Xóa bản ghi; không có thì thôi.</summary>
    public static void Delete(Database db, string dict, string key)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var d = Dictionary(tr, db, dict, false);
        if (d != null && d.Contains(key)) tr.GetObject(d.GetAt(key), OpenMode.ForWrite).Erase();
        tr.Commit();
    }

    /// <summary>Bản vẽ có ít nhất một bản ghi trong từ điển này.</summary>
    public static bool Has(Database db, string dict)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var d = Dictionary(tr, db, dict, false);
        var has = d != null && d.Count > 0;
        tr.Commit();
        return has;
    }

    private static DBDictionary? Dictionary(Transaction tr, Database db, string name, bool create)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(name)) return (DBDictionary)tr.GetObject(nod.GetAt(name), create ? OpenMode.ForWrite : OpenMode.ForRead);
        if (!create) return null;
        nod.UpgradeOpen();
        var d = new DBDictionary();
        nod.SetAt(name, d);
        tr.AddNewlyCreatedDBObject(d, true);
        return d;
    }

    private static T? Read<T>(Transaction tr, ObjectId id, string where)
    {
        if (!(tr.GetObject(id, OpenMode.ForRead) is Xrecord xr) || xr.Data == null) return default;
        var sb = new StringBuilder();
        foreach (TypedValue tv in xr.Data)
            if (tv.TypeCode == (int)DxfCode.Text) sb.Append((string)tv.Value);
        try { return JsonSerializer.Deserialize<T>(sb.ToString()); }
        catch (JsonException ex)
        {
            Log.Error("Bản ghi hỏng trong bản vẽ: " + where, ex);
            return default;
        }
    }
}
