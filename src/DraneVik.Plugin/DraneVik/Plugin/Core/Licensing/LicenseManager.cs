/*
 * Activates, renews, trials and deactivates a license against an online server, and keeps the
 * result in one shared JSON settings file, "kichhoat". Every read and write of that file goes
 * through a named mutex that spans processes, plus an in-process lock. Writes go through Update:
 * it reloads the file, applies the change to a copy, and merges it with what another process may
 * have written meanwhile. It then re-verifies the certificate, caches the result and raises
 * Changed. State caches the last verification and reloads it whenever the file's write time
 * changes or a valid certificate has passed its validity end.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Polyfills;

namespace DraneVik.Plugin.Core.Licensing;

/// <summary>
/// Client kích hoạt: gọi máy chủ, lưu chứng nhận vào kichhoat.json, xác minh chữ ký
/// bằng khóa công khai cố định.
/// </summary>
public static class LicenseManager
{
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzTL7GKnXkxN44VbeGPDd8D4zxeRu16dwPOfslFp5KdreqakU9L86jMzrpgyNlVEMBQewsiMoYxHn8Ct2xjmkZw==";
    /// <summary>
    /// Decoded once at type load; every verification passes these SPKI bytes rather than the Base64
    /// text.
    /// </summary>
    private static readonly byte[] PublicKeySpki = Convert.FromBase64String(PublicKey);
    /// <summary>
    /// Guards _state and _stateStamp inside this process; both State and Update take it before the
    /// file mutex, always in that order.
    /// </summary>
    private static readonly object Gate = new();
    private static CertCheck? _state;
    private static string? _machineId;
    /// <summary>
    /// Last-write time of the store file when _state was computed; a different time on disk means
    /// the cache is stale.
    /// </summary>
    private static DateTime _stateStamp;
    public static event Action? Changed;
    private const string StoreName = "kichhoat";
    /// <summary>Mã được lưu khi máy đang dùng thử.</summary>
    public const string TrialCode = "TRIAL";
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names for both request bodies and
    /// Reply parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Minimum gap between two writes of LastSeen, so a valid read writes the file at most once an
    /// hour.
    /// </summary>
    public static readonly TimeSpan LastSeenStep = TimeSpan.FromHours(1);

    /// <summary>
    /// Definitive is false when the server could not give an answer (network, timeout, undecided),
    /// so the caller may keep the old certificate and retry.
    /// </summary>
    public sealed record ServerResult(bool Ok, string? Message, bool Definitive);

    private sealed class Reply
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public SignedCertificate? Cert { get; set; }
    }

    /// <summary>
    /// The result is cached only when it is non-null, so a null result is computed again on the
    /// next access.
    /// </summary>
    public static string? MachineId => _machineId ??= ComputeMachineId();
    public static CertCheck State
    {
        get
        {
            lock (Gate)
            {
                var stamp = FileStamp();
                // Reloads on first use, when the file changed on disk, or when the cached
                // certificate was valid but UtcNow is now past its ValidUntil.
                if (_state is null || stamp != _stateStamp
                    || (_state.IsValid && DateTimeOffset.UtcNow > _state.Info.ValidUntil))
                    WithFileLock(() =>
                    {
                        var now = DateTimeOffset.UtcNow;
                        if (!SettingsStore.TryLoad<Store>(StoreName, out var file, 3))
                        {
                            // A failed load keeps any earlier cached result; only a cold cache
                            // verifies the file value that came back.
                            if (_state is null) _state = Verify(file, now);
                            // FileStamp never returns MaxValue, so this forces a fresh load on the
                            // next access.
                            _stateStamp = DateTime.MaxValue;
                            return;
                        }
                        var check = Verify(file, now);
                        // Only a valid certificate moves the last-seen mark forward.
                        if (check.IsValid) AdvanceLastSeen(now);
                        _state = check;
                        _stateStamp = FileStamp();
                    });
                return _state!;
            }
        }
    }

    private static DateTime FileStamp()
    {
        try
        {
            var path = SettingsStore.PathOf(StoreName);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch (Exception) { return DateTime.MinValue; }
    }

    public static bool IsActivated => State.IsValid;
    public static bool IsTrial => State is { IsValid: true, Info.Trial: true };
    public static string DeniedReason => LoadStore().Denied;
    public static string StoredCode => LoadStore().Code;
    public static (SignedCertificate? Cert, string Server) Credentials
    {
        // Trailing slashes are trimmed so callers can append paths that start with "/".
        get { var s = LoadStore(); return (s.Cert, s.Server.TrimEnd('/')); }
    }

    private static CertCheck Verify(Store s, DateTimeOffset now)
        => LicenseCertificate.Verify(s.Cert, PublicKeySpki, MachineId!, now, s.LastSeen);

    /// <summary>Chứng nhận hợp lệ với chính máy này (null nếu không) — dùng để chống lùi phiên bản khi ghi.</summary>
    private static LicenseInfo? ValidInfo(SignedCertificate cert, DateTimeOffset now)
    {
        // Passes the earliest possible last-seen value instead of the stored one, so only the
        // signature, machine and dates decide the result.
        var c = LicenseCertificate.Verify(cert, PublicKeySpki, MachineId!, now, DateTimeOffset.MinValue);
        return c is { IsValid: true } ? c.Info : null;
    }

    /// <summary>Đẩy mốc mới nhất quan sát được lên kichhoat.json.</summary>
    private static void AdvanceLastSeen(DateTimeOffset now)
    {
        // Reloads from disk so the write keeps any fields another process changed.
        var file = Migrate(SettingsStore.Load<Store>(StoreName));
        // With no certificate there is nothing to protect; an advance smaller than LastSeenStep is
        // skipped to limit writes.
        if (file.Cert is null || !ShouldAdvanceLastSeen(file.LastSeen, now)) return;
        file.LastSeen = now;
        SettingsStore.Save(StoreName, file);
    }

    /// <summary>Khóa liên tiến trình với tệp kichhoat.json: nhiều tiến trình cùng ghi không ghi đè nhau.</summary>
    private static bool Update(Action<Store> change, string? requestCode = null)
    {
        bool written = false;
        lock (Gate) WithFileLock(() =>
        {
            var now = DateTimeOffset.UtcNow;
            // A locked or unreadable file aborts the whole write and leaves the cache untouched;
            // the caller sees false.
            if (!SettingsStore.TryLoad<Store>(StoreName, out var file, 3))
            {
                Log.Info("Bỏ lần cập nhật kichhoat.json: tệp đang bị giữ / đọc lỗi — giữ nguyên kích hoạt cũ");
                return;
            }
            file = Migrate(file);
            // The change runs on a shallow copy, so the freshly read file stays intact for
            // MergeStore to compare against.
            var proposed = file.Clone();
            change(proposed);
            var merged = MergeStore(file, proposed, requestCode, c => ValidInfo(c, now));
            var check = Verify(merged, now);
            // Stamps LastSeen in the same write when the merged certificate is valid and an hour
            // has passed.
            if (check.IsValid && ShouldAdvanceLastSeen(merged.LastSeen, now))
                merged.LastSeen = now;
            SettingsStore.Save(StoreName, merged);
            _state = check; _stateStamp = FileStamp();
            written = true;
        });
        // Listeners are notified outside both locks; an exception thrown by a handler is logged
        // and does not turn a completed write into a failure.
        if (written)
        {
            try { Changed?.Invoke(); }
            catch (Exception ex) { Log.Error("Lỗi cập nhật trạng thái kích hoạt", ex); }
        }
        return written;
    }

    private static string? ComputeMachineId()
    {
        string? raw = null;
        try
        {
            // Reads the 64-bit registry view so a 32-bit process sees the same MachineGuid as a
            // 64-bit one.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) { Log.Error("Không đọc được MachineGuid", ex); }
        // raw rỗng ⇒ chuỗi "name:máy" khác với MachineGuid nên không bao giờ va nhau.
        return LicenseCertificate.HashMachine(string.IsNullOrWhiteSpace(raw) ? "name:" + Environment.MachineName : raw);
    }

    /// <summary>Hỏi máy chủ; null khi không hỏi được (giữ offline theo chứng nhận cũ).</summary>
    private static Task<(Reply?, string)> PostAsync(string path, object body, CancellationToken ct)
        => PostViaAsync(ServerRoots.For(LoadStore().Server), path, body, ct);

    /// <summary>POST lần lượt trên từng máy chủ gốc.</summary>
    private static Task<(Reply?, string)> PostViaAsync(IReadOnlyList<string> roots, string path, object body, CancellationToken ct)
        => ServerRoots.TryEach(roots, path, root => PostOnceAsync(root, path, body, ct));

    internal static async Task<(bool Ok, string? Error, string? Message, string? Problem)> ProbeAsync(IReadOnlyList<string> roots, string path, object body)
    {
        // No cancellation token is passed, so a probe ends only when every root has answered,
        // failed or timed out.
        var (reply, problem) = await PostViaAsync(roots, path, body, default);
        // Ok is true only when a parsed reply has Ok set.
        return (reply?.Ok is true, reply?.Error, reply?.Message, problem);
    }

    /// <summary>
    /// Returns the reply or an error message, whether the next root should be tried, and a short
    /// detail text.
    /// </summary>
    private static async Task<((Reply?, string), bool fallback, string detail)> PostOnceAsync(string root, string path, object body, CancellationToken ct)
    {
        try
        {
            // A new client per request with a 20-second timeout; when the timeout expires it
            // surfaces as a cancellation that the caller did not ask for.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZALDELIA-Plugin/2.19.1");
            using var resp = await http.PostAsJsonAsync(root + path, body, Json, ct);
            Reply? reply = null;
            // A body that is not JSON, or has the wrong content type, leaves reply null instead of
            // throwing.
            try { reply = await resp.Content.ReadFromJsonAsync<Reply>(Json, ct); }
            catch (JsonException) { }
            catch (NotSupportedException) { }
            int status = (int)resp.StatusCode;
            // A reply counts as an answer only if it states success or carries an error code;
            // anything else is handled by HTTP status.
            bool replied = reply is not null && (reply.Ok || reply.Error is not null);
            bool fallback = ServerRoots.ShouldFallBack(network: false, status, replied, reply?.Error);
            if (!replied)
                return ((null, $"Máy chủ kích hoạt trả lời lỗi ({status})."),
                        fallback, $"HTTP {status}");
            // Máy chủ báo lỗi "server" ⇒ chuyển sang gốc kế tiếp như lỗi mạng.
            if (reply!.Error == "server")
                return ((null, reply.Message), true, "lỗi máy chủ: " + reply.Message);
            // A real answer, whether success or rejection, stops the search through the roots.
            return ((reply, null), false, "");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation caused by the caller's token is not caught here and propagates to the
            // caller.
            return ((null, "Máy chủ kích hoạt không trả lời (quá thời gian chờ)."), true, "quá thời gian chờ");
        }
        catch (HttpRequestException ex)
        {
            return ((null, "Không kết nối được máy chủ kích hoạt — kiểm tra mạng Internet. (" + ex.Message + ")"), true, ex.Message);
        }
    }

    /// <summary>
    /// The same machine hash and name are sent with activate, check and trial requests.
    /// </summary>
    private static object Body(string code) => new { code, machineId = MachineId!, machineName = Environment.MachineName,
                                                      version = "2.19.1" };

    public static async Task<ServerResult> ActivateAsync(string code, CancellationToken ct = default)
    {
        var (reply, problem) = await PostAsync("/api/activate", Body(code.Trim()), ct);
        // Not definitive: nothing was stored, and the existing certificate stays in use.
        if (reply is null) return new ServerResult(false, problem, false);
        if (!reply.Ok || reply.Cert is null)
            return new ServerResult(false, reply.Message ?? "Không kích hoạt được.", true);

        // The code is taken from the signed payload when it can be parsed; otherwise the entered
        // code is trimmed and upper-cased, so " abc " is stored as "ABC".
        var info = LicenseCertificate.Parse(Convert.FromBase64String(reply.Cert.Payload));
        if (!Update(s =>
        {
            s.Code = info?.Code ?? code.Trim().ToUpperInvariant();
            s.Cert = reply.Cert; s.LastCheck = DateTimeOffset.UtcNow; s.Denied = "";
        }))
            return new ServerResult(false, "Không lưu được kích hoạt: tệp "
                + SettingsStore.PathOf(StoreName) + " đang bị chương trình khác giữ (diệt virus, sao lưu...). Thử lại sau ít giây.", false);
        // Update has already re-verified the certificate, so this reads the new state, for example
        // ClockRollback when the clock is behind the last-seen mark.
        if (!State.IsValid)
        {
            Log.Error($"Chứng nhận kích hoạt không hợp lệ: {State.Status}");
            return new ServerResult(false, State.Status == CertStatus.ClockRollback
                ? "Đồng hồ máy tính đang sai (lùi ngày). Chỉnh lại ngày giờ Windows rồi thử lại."
                : "Chứng nhận máy chủ gửi về không hợp lệ (" + State.Status + ").", true);
        }
        Log.Info($"Kích hoạt: mã {State.Info!.Code}, hạn chứng nhận {State.Info.ValidUntil:yyyy-MM-dd}");
        return new ServerResult(true, "Đã kích hoạt.", true);
    }

    public static async Task<ServerResult> CheckAsync(CancellationToken ct = default)
    {
        var code = StoredCode;
        if (code.Length == 0) return new ServerResult(false, "Chưa nhập mã kích hoạt.", true);

        // A stored trial renews through the trial endpoint with an empty code instead of being
        // checked as a purchased code.
        bool trial = code == TrialCode;
        var (reply, problem) = await PostAsync(trial ? "/api/trial" : "/api/check", Body(trial ? "" : code), ct);
        if (reply is null)
        {
            // Offline: only LastCheck moves forward, so the daily background check does not repeat
            // today, and the old certificate keeps working.
            Update(s => s.LastCheck = DateTimeOffset.UtcNow);
            return new ServerResult(false, problem, Definitive: false);        // offline: giữ chứng nhận cũ
        }
        if (!reply.Ok || reply.Cert is null)
        {
            if (!ServerRoots.IsDefinitiveDenial(reply.Error))
            {
                // Máy chủ chưa kết luận ⇒ giữ chứng nhận cũ lẫn dấu Denied, báo lỗi tạm và cho thử lại sau.
                Log.Info("Kiểm tra kích hoạt: máy chủ chưa kết luận (" + (reply.Error ?? "không mã lỗi") + ") — " + reply.Message + "; giữ chứng nhận đang có");
                Update(s => s.LastCheck = DateTimeOffset.UtcNow);
                return new ServerResult(false, reply.Message ?? "Máy chủ kích hoạt chưa trả lời được, thử lại sau.", Definitive: false);
            }
            // Máy chủ nói rõ không còn hiệu lực — đây mới là lúc thu hồi thật.
            Log.Info($"Kiểm tra kích hoạt: máy chủ từ chối ({reply.Error}) — {reply.Message}");
            // Passing the code makes MergeStore skip the removal if another process has meanwhile
            // stored a different code.
            Update(s => { s.Cert = null; s.LastCheck = DateTimeOffset.UtcNow; s.Denied = reply.Message ?? "Máy chủ từ chối."; }, code);
            return new ServerResult(false, reply.Message ?? "Máy chủ từ chối.", true);
        }
        // Also guarded by the code; MergeStore keeps the file's certificate if it is valid and
        // issued later for the same code.
        Update(s => { s.Cert = reply.Cert; s.LastCheck = DateTimeOffset.UtcNow; s.Denied = ""; }, code);
        return new ServerResult(State.IsValid, State.IsValid ? "Đã gia hạn." : "Chứng nhận không hợp lệ (" + State.Status + ").", true);
    }

    /// <summary>Kiểm tra nền mỗi ngày một lần.</summary>
    public static async Task CheckInBackgroundAsync()
    {
        try
        {
            var file = LoadStore();
            // Example: LastCheck earlier today and a valid state returns at once; a stored code
            // with an invalid state is checked again on the same day.
            if (file.LastCheck.ToLocalTime().Date == DateTime.Today && !(file.Code.Length > 0 && !State.IsValid))
                return;
            // With no code stored, the background check asks for a trial instead.
            var result = file.Code.Length == 0 ? await StartTrialAsync() : await CheckAsync();
            if (!result.Ok && !result.Definitive)
                Log.Info("Kiểm tra kích hoạt nền không được (dùng offline): " + result.Message);
        }
        catch (Exception ex) { Log.Error("Kiểm tra kích hoạt nền lỗi", ex); }
    }

    /// <summary>Xin dùng thử 1 lần/máy. Lỗi mạng ⇒ để chưa nhập mã; máy chủ từ chối ⇒ ghi lý do.</summary>
    public static async Task<ServerResult> StartTrialAsync(CancellationToken ct = default)
    {
        var (reply, problem) = await PostAsync("/api/trial", Body(""), ct);
        if (reply is null)
        {
            // Lỗi mạng: giữ nguyên chứng nhận, trả về thông điệp lỗi kết nối.
            Update(s => s.LastCheck = DateTimeOffset.UtcNow);               // chỉ nhường lượt kiểm tra lại
            return new ServerResult(false, problem, false);
        }
        if (!reply.Ok || reply.Cert is null)
        {
            if (!ServerRoots.IsDefinitiveDenial(reply.Error))
            {
                // Máy chủ chưa kết luận ⇒ KHÔNG ghi Denied, chỉ nhường lượt kiểm tra lại lần sau.
                Log.Info("Xin dùng thử: máy chủ chưa kết luận (" + (reply.Error ?? "không mã lỗi") + ") — " + reply.Message);
                Update(s => s.LastCheck = DateTimeOffset.UtcNow);
                return new ServerResult(false, reply.Message ?? "Máy chủ kích hoạt chưa trả lời được, thử lại sau.", Definitive: false);
            }
            // An empty request code means the denial is written only while no code is stored, so
            // it cannot overwrite a purchased activation.
            Update(s => { s.LastCheck = DateTimeOffset.UtcNow; s.Denied = reply.Message ?? "Máy chủ không cấp dùng thử."; }, requestCode: "");
            return new ServerResult(false, reply.Message ?? "Máy chủ không cấp dùng thử.", true);
        }
        Update(s =>
        {
            // A purchased code already stored is never replaced by the trial; the write still goes
            // ahead with only timestamps merged.
            if (s.Code.Length > 0 && s.Code != TrialCode) return;
            s.Code = TrialCode; s.Cert = reply.Cert; s.LastCheck = DateTimeOffset.UtcNow; s.Denied = "";
        });
        Log.Info("Dùng thử: " + Describe());
        return new ServerResult(true, "Đang dùng thử.", true);
    }

    public static async Task<ServerResult> DeactivateAsync(CancellationToken ct = default)
    {
        var code = StoredCode;
        // With no stored code the server is not contacted and only the local data is cleared.
        var (reply, problem) = code.Length == 0 ? (null, null)
            : await PostAsync("/api/deactivate", new { code, machineId = MachineId! }, ct);
        // Only an unreachable server stops the local removal.
        if (code.Length > 0 && reply is null)
            return new ServerResult(false, problem ?? "Không hủy được.", false);

        // Guarded by the code read above, so a code activated by another process in the meantime
        // is not erased.
        if (!Update(s => { s.Code = ""; s.Cert = null; s.Denied = ""; }, requestCode: code))
            return new ServerResult(false, "Chưa xóa được chứng nhận trên máy: tệp "
                + SettingsStore.PathOf(StoreName) + " đang bị chương trình khác giữ. Thử lại sau ít giây.", false);
        Log.Info("Đã hủy kích hoạt mã " + code + " trên máy này");
        return new ServerResult(true, "Đã hủy kích hoạt trên máy này.", true);
    }

    public static string Describe()
    {
        var check = State;
        if (check.IsValid)
        {
            var info = check.Info!;
            if (info.Trial)
            {
                // The trial end falls back to ValidUntil when the certificate carries no separate
                // TrialEnds.
                int left = info.TrialDaysLeft(DateTimeOffset.UtcNow);
                return $"Đang dùng thử, còn {left} ngày (đến {(info.TrialEnds ?? info.ValidUntil).ToLocalTime():dd/MM/yyyy}).";
            }
            // Empty holder and unit parts are dropped, so no stray separator appears.
            var who = string.Join(" — ", new[] { info.Holder, info.Unit }.Where(x => x.Length > 0));
            return $"Đã kích hoạt ({info.Code}" + (who.Length > 0 ? ", " + who : "") + "), "
                 + (info.Expires is { } d ? $"hạn đến {d:dd/MM/yyyy}" : "vĩnh viễn") + ".";
        }
        return check.Status switch
        {
            CertStatus.Expired => "Hết hạn dùng offline — cần kết nối mạng để kiểm tra lại kích hoạt.",
            CertStatus.ClockRollback => "Đồng hồ máy tính bị lùi ngày — chỉnh lại ngày giờ Windows.",
            CertStatus.WrongMachine => "Chứng nhận kích hoạt thuộc máy khác — nhập mã để kích hoạt máy này.",
            _ => DeniedReason.Length > 0 ? "Chưa kích hoạt: " + DeniedReason : "Chưa kích hoạt.",
        };
    }

    /// <summary>
    /// Example: stored 10:00, now 10:59 gives false and 11:00 gives true; a clock set back gives a
    /// negative gap and never advances.
    /// </summary>
    public static bool ShouldAdvanceLastSeen(DateTimeOffset stored, DateTimeOffset now) => now - stored >= LastSeenStep;

    /// <summary>Gộp tệp vừa đọc với thay đổi mong muốn dưới khóa liên tiến trình.</summary>
    public static Store MergeStore(Store file, Store proposed, string? requestCode, Func<SignedCertificate, LicenseInfo?> validInfo)
    {
        var merged = proposed.Clone();
        merged.LastSeen = Max(file.LastSeen, proposed.LastSeen);
        merged.LastCheck = Max(file.LastCheck, proposed.LastCheck);
        // When a request code is given and the file now holds a different code (compared ignoring
        // case), the file keeps its code, certificate and denial; only the timestamps merge.
        if (requestCode is not null && !string.Equals(file.Code, requestCode, StringComparison.OrdinalIgnoreCase))
        {
            merged.Code = file.Code;
            merged.Cert = file.Cert;
            merged.Denied = file.Denied;
            return merged;
        }
        // Two different certificates that are both valid on this machine for the same code: the
        // one issued later wins. Example: file issued on day 5 and proposal on day 3 keeps the
        // file's certificate.
        if (file.Cert is not null && proposed.Cert is not null && !SameCert(file.Cert, proposed.Cert))
        {
            var fileInfo = validInfo(file.Cert);
            var proposedInfo = validInfo(proposed.Cert);
            if (fileInfo is not null && proposedInfo is not null
                && string.Equals(fileInfo.Code, proposedInfo.Code, StringComparison.OrdinalIgnoreCase)
                && fileInfo.Issued > proposedInfo.Issued)
                merged.Cert = file.Cert;
        }
        return merged;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
    /// <summary>
    /// Certificates are the same only when both payload and signature text match exactly.
    /// </summary>
    private static bool SameCert(SignedCertificate a, SignedCertificate b) => a.Payload == b.Payload && a.Sig == b.Sig;

    /// <summary>
    /// Created lazily once per process; a null value means no mutex could be made.
    /// </summary>
    private static readonly Lazy<Mutex?> FileMutex = new(CreateMutex);

    private static Mutex? CreateMutex()
    {
        var path = SettingsStore.PathOf(StoreName).ToLowerInvariant();
        // The name uses the first 16 hex characters of the SHA-256 of the lower-cased path, so
        // every process that uses the same file shares one mutex.
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))).Substring(0, 16);
        // Tries the machine-wide Global namespace first and falls back to the session Local one
        // when that is refused.
        foreach (var scope in new[] { "Global", "Local" })
        {
            try { return new Mutex(false, scope + @"\THGCAD_kichhoat_" + tag); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
            { Log.Info($"Không tạo được khóa {scope}\\ cho kichhoat.json: {ex.Message}"); }
        }
        return null;
    }

    internal static T WithFileLock<T>(Func<T> body)
    {
        var mutex = FileMutex.Value;
        bool held = false;
        if (mutex is not null)
        {
            try
            {
                // After 5 seconds the body runs without the lock rather than blocking the caller.
                held = mutex.WaitOne(TimeSpan.FromSeconds(5));
                if (!held) Log.Info("Chờ khóa kichhoat.json quá 5 giây — đọc/ghi không khóa");
            }
            catch (AbandonedMutexException) { held = true; }
        }
        // The mutex is released only when this call actually acquired it.
        try { return body(); }
        finally { if (held) mutex!.ReleaseMutex(); }
    }

    internal static void WithFileLock(Action body) => WithFileLock(() => { body(); return true; });

    private static Store LoadStore() => WithFileLock(() =>
    {
        // The load result is not checked; whatever value comes out is used.
        SettingsStore.TryLoad<Store>(StoreName, out var file, 3);
        return Migrate(file);
    });

    public static Store Migrate(Store s)
    {
        // Changes the instance in place and returns the same object.
        s.Server = ServerRoots.Normalize(s.Server);
        return s;
    }

    public sealed class Store
    {
        public string Server { get; set; } = "https://license.example/active";
        /// <summary>
        /// An empty string means no code is entered; TrialCode marks a trial.
        /// </summary>
        public string Code { get; set; } = "";
        public SignedCertificate? Cert { get; set; }
        public DateTimeOffset LastCheck { get; set; }
        public string Denied { get; set; } = "";
        public DateTimeOffset LastSeen { get; set; }
        /// <summary>
        /// A shallow copy: Cert is shared by reference, so changes must assign a new certificate
        /// rather than mutate it.
        /// </summary>
        public Store Clone() => (Store)MemberwiseClone();
    }
}
