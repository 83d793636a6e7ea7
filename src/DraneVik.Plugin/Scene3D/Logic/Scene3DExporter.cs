/*
 * Writes a scene document into a package folder as a geometry file and a metadata file, and turns
 * access problems into plain-language IOExceptions. FolderFor builds the package path from a
 * user-typed name. Write creates the folder and checks that existing targets can be overwritten.
 * It then writes both files under temporary names, swaps each into place and removes any leftover
 * temporaries. The metadata is written second because it records the geometry's byte length.
 */
using System;
using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>the two files handed over to the scene viewer — glb geometry +
/// its sidecar metadata.</summary>
public sealed record Scene3DFiles(string Folder, string GlbPath, string JsonPath,
                                  long GlbBytes, long JsonBytes);

public static class Scene3DExporter
{
    public const string GlbName = "scene.glb";
    public const string JsonName = "scene.json";

    /// <summary>the export folder is a scene <b>package</b>, not a scattered
    /// output folder: one folder per exported scene, suffixed so a Windows user
    /// can tell it is the viewer's bundle (glb + json) at a glance —
    /// "Plaza.zaldelia3d" is one scene, not a pile of files.</summary>
    public const string FolderExtension = ".zaldelia3d";

    /// <summary>the scene folder for <paramref name="name"/> under
    /// <paramref name="parent"/>: <c>parent/name.zaldelia3d</c>, tolerant of a name
    /// already suffixed or padded. Total — never throws for a bad name.</summary>
    public static string FolderFor(string parent, string name)
    {
        // Each invalid file-name character becomes '_' before trimming, e.g. "Plaza:1. " becomes
        // "Plaza_1." and then "Plaza_1"; a null name counts as empty.
        var clean = new string((name ?? "").Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray())
            .Trim().TrimEnd('.'); // a trailing dot makes a folder Windows can't open
        // Only an empty, blank or all-dot name reaches this fallback, since invalid characters are
        // replaced rather than removed.
        if (clean.Length == 0) clean = "phoi-canh";
        // Stripping an existing suffix, matched ignoring case, keeps "Plaza.zaldelia3d" from
        // becoming "Plaza.zaldelia3d.zaldelia3d".
        if (clean.EndsWith(FolderExtension, StringComparison.OrdinalIgnoreCase))
            clean = clean.Substring(0, clean.Length - FolderExtension.Length);
        return Path.Combine(parent, clean + FolderExtension);
    }

    /// <summary>Writes <see cref="GlbName"/> + <see cref="JsonName"/> into
    /// <paramref name="folder"/> (created if needed), only touching the existing
    /// files once both replacements are fully written — a half-built export never
    /// lands over a good scene.</summary>
    public static Scene3DFiles Write(SceneDoc doc, string folder)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Chưa chọn thư mục xuất.", nameof(folder));

        // GetFullPath collapses "." / ".." so what we hand the viewer — and print
        // in every error — is a path the user recognises.
        folder = Path.GetFullPath(folder);

        // can't create ⇒ say so before any file I/O, so a read-only folder never
        // reaches the "plugin lỗi" path
        try { Directory.CreateDirectory(folder); }
        catch (UnauthorizedAccessException e)
        { throw new IOException($"Không tạo được thư mục \"{folder}\": không có quyền ghi vào chỗ này — chọn thư mục khác (vd Documents hoặc cạnh bản vẽ).", e); }
        catch (Exception e) when (e is IOException or NotSupportedException)
        { throw new IOException($"Không tạo được thư mục \"{folder}\": {e.Message}", e); }

        var glb = Path.Combine(folder, GlbName);
        var json = Path.Combine(folder, JsonName);

        // A locked or read-only existing target would otherwise fail deep inside
        // File.Replace; report it in plain words before anything is written.
        EnsureWritable(glb);
        // Both targets are checked before either file is written, so a locked scene.json stops the
        // export while scene.glb is still untouched.
        EnsureWritable(json);

        // Eight hex characters from a new GUID make this run's temporary names, such as
        // scene.glb.3f9a0c1e.tmp, unlikely to clash with leftovers from another run.
        var nonce = Guid.NewGuid().ToString("N").Substring(0, 8);
        var tmpGlb = Path.Combine(folder, GlbName + "." + nonce + ".tmp");
        var tmpJson = Path.Combine(folder, JsonName + "." + nonce + ".tmp");

        try
        {
            // geometry first: scene.json records the glb's byte length
            try
            {
                GltfWriter.Write(doc, tmpGlb);
                // The size is taken from the temporary glb, which is the file later moved into
                // place, so the recorded length matches the final scene.glb; the json names the
                // glb by its final name.
                SceneJsonWriter.Write(doc, tmpJson, GlbName, new FileInfo(tmpGlb).Length);
            }
            // a mid-write I/O / permission failure is still a file-access miss, not a plugin crash
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { throw new IOException($"Không ghi được vào thư mục \"{folder}\" (thư mục chỉ đọc, đầy đĩa hoặc không có quyền): {e.Message}", e); }
            // Each swap goes through Replace, so a lock that appears after the early check still
            // gets the close-the-file message.
            Replace(tmpGlb, glb);
            Replace(tmpJson, json);
        }
        finally
        {
            // After successful swaps the temporaries no longer exist and these calls do nothing;
            // after a failure they remove whatever was left behind.
            TryDelete(tmpGlb);
            TryDelete(tmpJson);
        }

        return new Scene3DFiles(folder, glb, json, new FileInfo(glb).Length, new FileInfo(json).Length);
    }

    /// <summary>Fails early, in plain words, when an existing target is read-only
    /// or held open by another program.</summary>
    private static void EnsureWritable(string path)
    {
        if (!File.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            throw new IOException($"Không ghi được tệp \"{Path.GetFileName(path)}\" ({path}): tệp chỉ đọc — bỏ tick Read-only trong Properties của tệp rồi xuất lại.");
        // Opening for read-write with no sharing fails while any other process holds the file
        // open; the handle is closed at once.
        try { using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new IOException(Locked(path, "đang mở ở chương trình khác"), e); }
    }

    /// <summary>a locked target throws out of File.Replace as IOException — turn it into the same
    /// "close it" advice EnsureWritable gives.</summary>
    private static void Replace(string tmp, string dest)
    {
        // File.Replace needs an existing destination, so a first export moves the temporary file
        // instead; ignoreMetadataErrors lets the swap proceed when attributes or access lists
        // can't be carried over.
        try { if (File.Exists(dest)) File.Replace(tmp, dest, null, ignoreMetadataErrors: true); else File.Move(tmp, dest); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new IOException(Locked(dest, "đang mở ở chương trình khác"), e); }
    }

    private static string Locked(string path, string why)
        => $"Không ghi được tệp \"{Path.GetFileName(path)}\" ({path}): tệp {why}. Đóng tệp (vd trong Blender / trình xem 3D) rồi xuất lại.";

    private static void TryDelete(string path)
    {
        // Delete failures are swallowed so cleanup in the finally block never hides the error that
        // triggered it.
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
