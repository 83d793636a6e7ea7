/*
 * Checks the release feed for a newer version, downloads the installer, verifies it, keeps a
 * verified copy for reuse and launches it. Settings are stored through SettingsStore under one
 * key, and Change runs each edit under a shared lock. The flow is GetLatestAsync, then TryKept or
 * DownloadAsync, then RunInstaller. Both middle steps return a DownloadedSetup whose open
 * read-shared handle stops others from writing the checked file, and RunInstaller takes over
 * disposing it. UpdateSignature checks an ECDSA P-256 signature over the version and the file
 * hash, and any parse or crypto error counts as invalid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraneVik.Plugin.Core;

/// <summary>
/// Cập nhật qua GitHub Releases: kiểm tra bản mới (lỗi thì bỏ qua), tải bộ cài (kiểm SHA-256 + chữ ký),
/// chạy bộ cài. Dùng chung cho cập nhật thủ công và kiểm tra lúc khởi động.
/// </summary>
public static class Updater
{
    private static readonly object Gate = new();

    public sealed class Settings
    {
        public string Repo { get; set; } = "example-dev/cad-tools";
        public bool Notify { get; set; } = true;
        public DateTime LastCheck { get; set; }
        public string LatestKnown { get; set; } = "";
        public string SkippedVersion { get; set; } = "";
        /// <summary>Hoãn nhắc bằng hộp thoại tới thời điểm này.</summary>
        public DateTime SnoozeUntil { get; set; }
        /// <summary>Phiên bản chạy gần nhất (để hiện "Có gì mới" sau cập nhật).</summary>
        public string LastRunVersion { get; set; } = "";
        /// <summary>Bộ cài đã tải và qua kiểm chữ ký, giữ sẵn để dùng lại (cùng phiên bản).</summary>
        public KeptSetup? Kept { get; set; }
    }

    public sealed class KeptSetup
    {
        public string Version { get; set; } = "";
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    public static Settings LoadSettings() => SettingsStore.Load<Settings>("capnhat");
    public static void SaveSettings(Settings s) => SettingsStore.Save("capnhat", s);

    public static void Change(Action<Settings> edit)
    {
        lock (Gate) SettingsStore.Update("capnhat", edit, 3);
    }

    /// <summary>
    /// Kiểm tra nền lúc khởi động AutoCAD (tối đa một lần mỗi ngày, lỗi im lặng).
    /// Trả phiên bản mới nếu có, ngược lại null.
    /// </summary>
    public static async Task<Version?> CheckInBackgroundAsync()
    {
        var s = LoadSettings();
        try
        {
            // Comparing calendar dates limits the network call to once per local day; a thrown
            // error leaves LastCheck unchanged, so the next startup tries again.
            if (s.LastCheck.Date != DateTime.Today)
            {
                var latest = await GetLatestAsync();
                Change(x =>
                {
                    x.LastCheck = DateTime.Now;
                    // A null result means no published release, and it clears LatestKnown so the
                    // return below becomes null.
                    x.LatestKnown = latest?.Version.ToString() ?? "";
                });
                s = LoadSettings();
            }
        }
        catch (Exception ex)
        {
            Log.Info("Kiểm tra cập nhật nền không được (bỏ qua): " + ex.Message);
        }
        // This is also reached when the check was skipped or failed, so a LatestKnown stored on an
        // earlier day still counts if it is newer than the running version.
        return Version.TryParse(s.LatestKnown, out var v) && v > Current ? v : null;
    }

    /// <summary>Phiên bản plugin đang chạy.</summary>
    public static Version Current => new("2.19.1");

    private static HttpClient NewClient(TimeSpan timeout)
    {
        var h = new HttpClient { Timeout = timeout };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("ZALDELIA-Plugin/" + Current);
        h.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return h;
    }

    public static async Task<ReleaseInfo?> GetLatestAsync(CancellationToken ct = default)
    {
        var repo = LoadSettings().Repo;
        var url = "https://api.github.com/repos/" + repo + "/releases/latest";
        using var http = NewClient(TimeSpan.FromSeconds(20));
        using var resp = await http.GetAsync(url, ct);
        // A missing latest release comes back as 404 and means no update rather than an error;
        // other failures throw to the caller.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return ReleaseParser.Parse(doc.RootElement);
    }

    /// <summary>
    /// Pairs the installer path with a read-shared handle that blocks writers; disposing it
    /// releases the file, and RunInstaller disposes it on every path.
    /// </summary>
    public sealed class DownloadedSetup : IDisposable
    {
        public DownloadedSetup(string path, FileStream locked) { Path = path; Locked = locked; }
        public string Path { get; }
        internal FileStream Locked { get; }
        public void Dispose() => Locked.Dispose();
    }

    public static async Task<DownloadedSetup> DownloadAsync(ReleaseInfo info, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        // Chữ ký là bắt buộc: một bộ cài không có/đúng chữ ký KHÔNG bao giờ được cài (không tự chạy).
        if (info.SigUrl == null)
            throw new UserException($"Bản {info.Version} chưa có chữ ký số — plugin không tự cài. " +
                $"Tải bộ cài trực tiếp từ trang phát hành nếu anh/chị tin nguồn.");
        var root = Path.Combine(Path.GetTempPath(), "ZALDELIA-CapNhat");
        // Old attempt folders are cleared before a new random one is added under the same temp
        // root.
        CleanOldDownloads(root);
        // Thư mục NGẪU NHIÊN cho mỗi lần thử (CreateNew theo sau): kẻ cùng máy không đoán trước được đường dẫn.
        var dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // GetFileName drops any directory part of the setup name, so the file always lands inside
        // the new folder.
        var path = Path.Combine(dir, Path.GetFileName(info.SetupName));
        using var http = NewClient(TimeSpan.FromMinutes(10));
        string? signature, sha;
        try
        {
            using (var resp = await http.GetAsync(info.SetupUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // Content-Length wins over the release's size; when both are zero, progress is not
                // reported. For example, 8 MB of 40 MB reports 0.2.
                var total = resp.Content.Headers.ContentLength ?? info.SetupSize;
                using var src = await resp.Content.ReadAsStreamAsync(ct);
                using var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                long read = 0;
                int n;
                // Kết nối đứng giữa chừng phải thành lỗi sạch thay vì treo mãi — bộ cài dở sẽ bị xóa ở catch.
                while ((n = await StallGuard.ReadAsync(src, buf, StallGuard.DefaultLimit, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    read += n;
                    if (total > 0) progress?.Report((double)read / total);
                }
            }
            // Bắt buộc có chữ ký (đã kiểm ở trên). Thiếu chữ ký ⇒ ném lỗi ⇒ xóa bộ cài dở ở catch ⇒ KHÔNG cài.
            signature = await http.GetStringAsync(info.SigUrl, ct);
            // Mã SHA-256 công bố kèm bản phát hành (nếu có) dùng để phát hiện file tải về bị hỏng.
            sha = null;
            // Without a published checksum, sha stays null and only the signature check guards the
            // file.
            if (info.ShaUrl != null)
                sha = ReleaseParser.ParseSha(await http.GetStringAsync(info.ShaUrl, ct));
        }
        catch
        {
            // Any failure, including cancellation, removes the whole attempt folder before
            // rethrowing; a folder that cannot be removed is left for CleanOldDownloads.
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }

        // Giữ file mở (chỉ cho đọc chung) để không ai thay được bộ cài giữa lúc kiểm và lúc chạy.
        var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string actual;
        try
        {
            // Kiểm SHA-256 (mã kiểm lỗi/hỏng; nguồn gốc được xác định bởi chữ ký, kiểm ở dưới).
            actual = Convert.ToHexString(SHA256.HashData(locked)).ToLowerInvariant();
            // HashData reads the locked handle from start to end, so the hash covers the bytes
            // that will be launched. The checksum comparison runs only when one was published, but
            // the signature check runs every time.
            if (sha != null && !actual.Equals(sha, StringComparison.OrdinalIgnoreCase))
                throw new UserException("File tải về không khớp mã kiểm tra SHA-256 (hỏng hoặc bị thay đổi) — đã xóa, không cài.");
            // Chữ ký bắt buộc hợp lệ trên phiên bản + SHA-256 thực tế của file.
            if (!UpdateSignature.Verify(info.Version.ToString(), actual, signature!))
                throw new UserException("Chữ ký số của bộ cài không hợp lệ (không phải bộ cài ZALDELIA CAD chính thức, hoặc đã bị thay đổi) — đã xóa, không cài.");
            Log.Info($"Cập nhật: đã tải {info.SetupName} ({locked.Length:N0} byte), SHA-256 {actual}, chữ ký hợp lệ");
            // Giữ bộ cài cùng chữ ký/sha để lần sau dùng lại đúng thứ đã qua kiểm (cùng phiên bản).
            Change(s => s.Kept = new KeptSetup { Version = info.Version.ToString(), Path = path, Sha256 = actual, Signature = signature! });
            // The path, hash and signature were just recorded as Kept so TryKept can check them
            // again later; the caller now owns the open handle.
            return new DownloadedSetup(path, locked);
        }
        catch
        {
            // The handle must close before the file can be deleted; the emptied folder is left for
            // a later cleanup.
            locked.Dispose();
            try { File.Delete(path); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Lần trước đã tải bộ cài cho đúng phiên bản này: dùng lại nếu file còn khớp SHA-256 + chữ ký, khỏi tải lại.
    /// </summary>
    public static DownloadedSetup? TryKept(Version version)
    {
        var k = LoadSettings().Kept;
        // Only a kept installer with exactly this version string that is still on disk is
        // considered; otherwise null returns before anything is opened.
        if (k == null || k.Version != version.ToString() || !File.Exists(k.Path)) return null;
        FileStream? locked = null;
        try
        {
            locked = new FileStream(k.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The file is hashed and its signature checked again because it may have changed since
            // it was recorded, and it is opened first so the checked bytes stay fixed until
            // launch.
            var sha = Convert.ToHexString(SHA256.HashData(locked)).ToLowerInvariant();
            if (sha.Equals(k.Sha256, StringComparison.OrdinalIgnoreCase)
                && UpdateSignature.Verify(k.Version, sha, k.Signature))
            {
                Log.Info($"Cập nhật: dùng lại bộ cài đã tải {k.Path} (SHA-256 + chữ ký hợp lệ)");
                return new DownloadedSetup(k.Path, locked);
            }
            Log.Info("Cập nhật: bộ cài đã tải lần trước không còn khớp SHA-256 / chữ ký — tải lại");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Cập nhật: không đọc được bộ cài đã tải lần trước — tải lại: " + ex.Message);
        }
        // Every path that does not reuse the file closes the handle and returns null, so a fresh
        // download is needed.
        locked?.Dispose();
        return null;
    }

    /// <summary>
    /// Dọn thư mục bộ cài cũ (lần thử lỗi để lại, hoặc bản đã dùng xong) theo tuổi.
    /// </summary>
    private static void CleanOldDownloads(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            var kept = LoadSettings().Kept?.Path;
            var keptDir = kept?.Length > 0 ? Path.GetDirectoryName(kept) : null;
            foreach (var dir in Directory.GetDirectories(root))
            {
                // Xóa bộ cài tải về > 1 ngày — đủ để cài nay mai, chặn phình dần của các lần thử lỗi.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < TimeSpan.FromDays(1)) continue;
                // Thư mục của bộ cài đang giữ được để lại tới 14 ngày để dùng lại.
                if (keptDir != null && string.Equals(Path.GetFullPath(dir), Path.GetFullPath(keptDir), StringComparison.OrdinalIgnoreCase)
                    && DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < TimeSpan.FromDays(14)) continue;
                // For example, a folder last written 3 days ago is deleted unless it holds the
                // kept installer, which survives until 14 days; anything under 1 day old always
                // survives.
                try { Directory.Delete(dir, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* vẫn đang giữ → lần sau */ }
            }
        }
        catch (Exception ex)
        {
            // Cleanup problems are only logged, so they never stop the download that called this.
            Log.Info("Không dọn được thư mục tải cập nhật cũ: " + ex.Message);
        }
    }

    /// <summary>
    /// Chạy bộ cài qua shell (có thể xin nâng quyền UAC) rồi chờ tối đa 5 phút cho tới khi bộ cài ghi file
    /// đánh dấu đã khởi chạy. True = bộ cài đã khởi chạy thật; file bộ cài được giữ tới khi bộ cài thoát.
    /// </summary>
    public static bool RunInstaller(DownloadedSetup setup)
    {
        // The marker path is handed to the installer and sits beside the setup file, falling back
        // to the temp folder when the path has no directory.
        var done = Path.Combine(Path.GetDirectoryName(setup.Path) ?? Path.GetTempPath(), "started.flag");
        // A stale marker from an earlier launch is removed first; otherwise the loop below would
        // report success at once.
        try { File.Delete(done); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Process? p;
        try
        {
            // Shell execution allows an elevation prompt; the marker argument is quoted so a path
            // with spaces stays one argument.
            p = Process.Start(new ProcessStartInfo(setup.Path, $"\"/THGCAPNHAT={done}\"") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This native error code is the case logged as the user declining administrator
            // rights; it returns false instead of throwing.
            setup.Dispose(); // bộ cài chưa chạy được → buông file
            Log.Info("Cập nhật: người dùng không cho quyền quản trị — chưa cài");
            return false;
        }
        catch { setup.Dispose(); throw; }
        if (p == null) { setup.Dispose(); return false; }

        // Chờ bộ cài ghi file đánh dấu đã khởi chạy; thoát sớm / quá hạn thì không coi là đã chạy.
        var sw = Stopwatch.StartNew();
        var started = false;
        // Polls every 200 ms for up to five minutes; the marker counts as success even while the
        // installer is still running.
        while (sw.Elapsed < TimeSpan.FromMinutes(5))
        {
            if (File.Exists(done)) { started = true; break; }
            bool exited;
            try { exited = p.HasExited; } catch (InvalidOperationException) { exited = true; }
            if (exited)
            {
                Thread.Sleep(300); // khoảng trễ giữa lúc tiến trình thoát và lúc file đánh dấu hiện ra
                started = File.Exists(done);
                break;
            }
            Thread.Sleep(200);
        }
        // A timeout, or an early exit with no marker, ends here and releases both the file and the
        // process handle.
        if (!started)
        {
            Log.Info("Cập nhật: bộ cài chưa chạy được với quyền quản trị (từ chối UAC / thoát sớm / quá giờ) — không đóng AutoCAD");
            setup.Dispose();
            p.Dispose();
            return false;
        }

        // Bộ cài đã chạy: bỏ bản giữ sẵn, giữ file tới khi bộ cài thoát.
        Change(s => s.Kept = null);
        // The background task holds the file lock until the installer exits and then disposes
        // both, so this returns true without waiting.
        _ = Task.Run(() => { try { p.WaitForExit(); } catch (InvalidOperationException) { } finally { setup.Dispose(); p.Dispose(); } });
        return true;
    }
}

/// <summary>
/// Chữ ký số ECDSA P-256 cho luồng cập nhật. Thân được ký (UTF-8):
/// "ZALDELIA-UPDATE|1|&lt;phiên bản&gt;|&lt;sha256 hex chữ thường&gt;".
/// </summary>
public static class UpdateSignature
{
    /// <summary>Khóa công khai ECDSA P-256 (SubjectPublicKeyInfo, Base64).</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElB7EKxccHRQOouU/xOT7HdpLDEyWgg9UZ+FdZvWANXMn+eAmwtG6qoisiK7n3derG8Hlg5KwC3mqLWpXiTVYqQ==";

    /// <summary>Thân được ký: phiên bản + SHA-256 của bộ cài.</summary>
    public static byte[] Message(string version, string sha256Hex) =>
        System.Text.Encoding.UTF8.GetBytes($"ZALDELIA-UPDATE|1|{version.Trim()}|{sha256Hex.Trim().ToLowerInvariant()}");

    /// <summary>
    /// Chữ ký hợp lệ với thân phiên bản + sha256 này và khóa công khai (mặc định: khóa đóng gói trong plugin).
    /// </summary>
    public static bool Verify(string version, string sha256Hex, string signatureBase64, string? publicKeySpkiBase64 = null)
    {
        try
        {
            // The signature is trimmed, and Message trims the version and lowercases the hash, so
            // an upper-case stored hash still verifies; malformed Base64 or key data returns
            // false.
            var sig = Convert.FromBase64String(signatureBase64.Trim());
            using var ec = Compat.EcKeys.ImportP256Spki(Convert.FromBase64String(publicKeySpkiBase64 ?? PublicKey));
            return ec.VerifyData(Message(version, sha256Hex), sig, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
    }
}
