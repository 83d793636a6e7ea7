/*
 * Sends feedback items, thread replies, read marks and drawing packages to a list of server roots,
 * signing each request with the machine certificate, and lists the feedback sent from this
 * machine. Every network call goes through ServerRoots.TryEach, with a lambda that returns the
 * result, a flag saying whether to move on to the next root, and an error text. Failed sends are
 * written as JSON (plus a zip copy) into three folders: the outbox itself, its att subfolder and
 * its reply subfolder. FlushOutboxAsync later replays them in that order, oldest file first, and
 * deletes each file once it is sent, rejected or too old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraneVik.Plugin.Core.Licensing;

namespace DraneVik.Plugin.Core.Feedback;

/// <summary>
/// Gửi góp ý, trả lời và đánh dấu đã đọc về máy chủ, xác thực bằng chứng chỉ của máy.
///
/// Không gửi được vì mất mạng hay máy chủ lỗi thì lưu vào hàng đợi feedback-outbox để gửi lại sau;
/// gói bản vẽ chờ tải lên nằm ở feedback-outbox\att\&lt;id&gt;.zip (giữ 7 ngày).
/// </summary>
public static class FeedbackClient
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read,
    /// so anonymous bodies such as item.MachineName go out as "machineName".
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Gói bản vẽ chờ tải lên giữ tối đa 7 ngày trong hàng đợi.</summary>
    static readonly TimeSpan AttachmentKeep = TimeSpan.FromDays(7);

    /// <summary>
    /// The att and reply queues are subfolders of this folder; Count and Oldest list only the top
    /// directory, so their JSON files are never read as feedback items.
    /// </summary>
    public static string OutboxFolder =>
        Path.Combine(SettingsStore.Folder, "feedback-outbox");

    static string AttachmentFolder => Path.Combine(OutboxFolder, "att");

    static string ReplyFolder => Path.Combine(OutboxFolder, "reply");

    /// <summary>Chứng chỉ + danh sách máy chủ: ở dev mode lấy máy chủ từ ZALDELIA_FEEDBACK_SERVER nếu có.</summary>
    static (SignedCertificate? Cert, IReadOnlyList<string> Roots) Credentials()
    {
        // Called afresh on every send, so an activation or licence change takes effect at the next
        // request without any restart.
        var (cert, server) = LicenseManager.Credentials;
        string? env = FeatureGate.DevMode
            ? Environment.GetEnvironmentVariable("ZALDELIA_FEEDBACK_SERVER")
            : null;
        IReadOnlyList<string> roots;
        // A dev-mode override replaces the whole root list with a single server; trimming the
        // trailing slash keeps root + "/api/..." from producing a double slash, e.g. " srv/ "
        // becomes "srv".
        if (!string.IsNullOrWhiteSpace(env))
            roots = [env.Trim().TrimEnd('/')];
        else
            roots = ServerRoots.For(server);
        return (cert, roots);
    }

    /// <summary>
    /// A new client is built per attempt because each call needs its own timeout: 30 s for replies
    /// and lists, 60 s for feedback, 60 min for uploads.
    /// </summary>
    static HttpClient NewHttp(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZALDELIA-Plugin/2.19.1");
        return http;
    }

    /// <summary>Gửi một góp ý; máy chưa kích hoạt thì không gửi.</summary>
    public static async Task<SendResult> SendAsync(FeedbackItem item, CancellationToken ct = default)
    {
        // Without a certificate nothing is sent; Retry is false, so FlushOutboxAsync has to check
        // the licence itself to avoid dropping the item.
        var (cert, roots) = Credentials();
        if (cert is null)
            return new SendResult(false, 0, "Máy này chưa kích hoạt (hoặc hết dùng thử) nên chưa gửi được góp ý.", false);
        // The certificate and machine id travel inside the JSON body, next to the item fields.
        var body = new
        {
            cert,
            machineId = LicenseManager.MachineId,
            item.MachineName,
            item.ClientId,
            item.Kind,
            item.Title,
            item.Body,
            item.Command,
            item.Domain,
            item.Version,
            item.AcadVersion,
            item.Drawing,
            item.Error,
            item.Log,
            item.Phone,
            item.Images,
        };
        return await PostAsync(roots, "/api/feedback", body, TimeSpan.FromSeconds(60), ct);
    }

    /// <summary>
    /// Gửi theo danh sách máy chủ; lỗi mạng hay quá thời gian chờ thì thử máy kế.
    /// </summary>
    static async Task<SendResult> PostAsync(
        IReadOnlyList<string> roots, string path, object body, TimeSpan timeout, CancellationToken ct)
    {
        return await ServerRoots.TryEach(roots, path, async root =>
        {
            try
            {
                using var http = NewHttp(timeout);
                // A network or timeout failure returns fallback = true so the next root is tried;
                // an HTTP answer is judged by ReadResult.
                using var resp = await http.PostAsJsonAsync(root + path, body, Json, ct);
                return await ReadResult(resp, ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (new SendResult(false, 0, "Máy chủ không trả lời (quá thời gian chờ).", Retry: true, Network: true), true, "quá thời gian chờ");
            }
            catch (HttpRequestException ex)
            {
                return (new SendResult(false, 0, "Không kết nối được máy chủ — kiểm tra mạng Internet. (" + ex.Message + ")", Retry: true, Network: true), true, ex.Message);
            }
        });
    }

    /// <returns>(kết quả, có nên thử máy khác không, lỗi ghi gắn vào dự phòng)</returns>
    static async Task<(SendResult Result, bool Fallback, string? LastError)> ReadResult(
        HttpResponseMessage resp, CancellationToken ct)
    {
        // A body that is not JSON (for example a proxy error page) leaves reply null, and the
        // status code alone decides the outcome.
        Reply? reply = null;
        try { reply = await resp.Content.ReadFromJsonAsync<Reply>(Json, ct); }
        catch (JsonException) { }
        catch (NotSupportedException) { }

        int status = (int)resp.StatusCode;
        // The third argument says whether the body came from this API, i.e. it parsed and carries
        // Ok or Error, so ShouldFallBack can tell a real server answer from a foreign one.
        bool fallback = ServerRoots.ShouldFallBack(false, status, reply != null && (reply.Ok || reply.Error != null), reply?.Error);
        // Example: status 404 with error "x" gives "HTTP 404 x"; status 503 with no JSON body
        // gives "HTTP 503".
        string last = $"HTTP {status}{(reply?.Error is { } er ? " " + er : "")}";

        // Success is judged only by the body's Ok field; a 2xx status without it still counts as a
        // failure.
        if (reply is { Ok: true })
            return (new SendResult(true, reply.Id, "Đã gửi.", false), false, "");
        // 429 means the daily quota is used up: Limited makes the queue stop, and fallback is
        // false because another root would count against the same quota.
        if (status == 429)
            return (new SendResult(false, 0, reply?.Message
                ?? "Hôm nay máy này đã gửi đủ số góp ý cho phép, mai gửi tiếp.", false, Limited: true), false, last);
        // 5xx/408: hàng đợi giữ lại thử sau
        bool retry = status >= 500 || status == 408;
        // Example: 503 with no body gives Retry = true and the message "Máy chủ trả lời lỗi
        // (503)."; a 400 gives Retry = false, so the queue drops the item as rejected.
        return (new SendResult(false, 0, reply?.Message ?? $"Máy chủ trả lời lỗi ({status}).", Retry: retry), fallback, last);
    }

    /// <summary>
    /// Tải gói bản vẽ lên theo id góp ý đã có (PUT, có báo tiến độ).
    /// Đứt giữa chừng thì không thử máy khác.
    /// </summary>
    public static async Task<SendResult> UploadAttachmentAsync(
        long id, string zipPath, string drawingName, IProgress<long>? progress, CancellationToken ct = default)
    {
        var (cert, roots) = Credentials();
        if (cert is null)
            return new SendResult(false, 0, "Máy này chưa kích hoạt (hoặc hết dùng thử) nên chưa gửi được bản vẽ.", false);

        return await ServerRoots.TryEach(roots, $"/api/feedback/{id}/attachment", async root =>
        {
            try
            {
                // One hour, because a large package on a slow line can take that long; progress
                // reporting covers the wait in the UI.
                using var http = NewHttp(TimeSpan.FromMinutes(60));
                // The package is opened again on every attempt, so each root gets the stream from
                // its start.
                using var fs = FeedbackPackage.OpenShared(zipPath);
                using var content = new ProgressContent(fs, progress, ct);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");

                using var req = new HttpRequestMessage(HttpMethod.Put, $"{root}/api/feedback/{id}/attachment");
                req.Content = content;
                req.Headers.Add("X-ZALDELIA-Machine", LicenseManager.MachineId);
                // The body is the raw zip, so the certificate goes in a header as payload and
                // signature joined with a dot.
                req.Headers.Add("X-ZALDELIA-Cert", $"{cert.Payload}.{cert.Sig}");
                // Escaped because header values must be ASCII and drawing names may contain
                // Vietnamese letters.
                req.Headers.Add("X-ZALDELIA-Drawing", Uri.EscapeDataString(drawingName));

                using var resp = await http.SendAsync(req, ct);
                SendResult res;
                bool fallback;
                string? fb;
                (res, fallback, fb) = await ReadResult(resp, ct);
                // The upload reply may carry no id, so on success the feedback id is set into the
                // result; callers and logs then see which item the package belongs to.
                return (res.Ok ? res with { Id = id } : res, fallback, fb);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (new SendResult(false, 0, "Máy chủ không trả lời (quá thời gian chờ).", Retry: true, Network: true), true, "quá thời gian chờ");
            }
            catch (HttpRequestException ex)
            {
                return (new SendResult(false, 0, "Không kết nối được máy chủ — kiểm tra mạng Internet. (" + ex.Message + ")", Retry: true, Network: true), true, ex.Message);
            }
            catch (IOException ex) when (!ct.IsCancellationRequested)
            {
                // đứt giữa chừng: mất mạng hoặc máy chủ ngắt kết nối giữa lúc tải lên
                return (new SendResult(false, 0, $"Tải lên bị đứt giữa chừng ({ex.Message}).", Retry: true, Network: true), false, ex.Message);
            }
        });
    }

    /// <summary>Gói bản vẽ chưa tải lên được (mất mạng) chờ gửi tiếp, tối đa giữ 7 ngày.</summary>
    public static void EnqueueAttachment(long id, string zipPath, string drawingName)
    {
        // Both files are named by the server-assigned feedback id, so queuing the same id again
        // overwrites the older pair instead of adding a duplicate.
        Directory.CreateDirectory(AttachmentFolder);
        string dest = Path.Combine(AttachmentFolder, id + ".zip");
        File.Copy(zipPath, dest, overwrite: true);
        // A new PendingAttachment stamps CreatedAt now, so the 7-day limit in FlushOutboxAsync
        // counts from this call.
        SettingsStore.WriteText(
            Path.Combine(AttachmentFolder, id + ".json"),
            JsonSerializer.Serialize(new PendingAttachment { Id = id, Drawing = drawingName }, Json));
        Log.Info($"Gói bản vẽ góp ý #{id} chưa tải lên được, lưu hàng đợi ({FeedbackPackage.Size(new FileInfo(dest).Length)}).");
    }

    /// <summary>Kết quả gửi: Retry = lỗi máy chủ, thử lại sau; Limited = hết lượt; Network = lỗi mạng.</summary>
    public sealed record SendResult(
        bool Ok,
        long Id,
        string Message,
        bool Retry,
        bool Limited = false,
        bool Network = false);

    /// <summary>Nội dung HTTP đọc từ luồng tệp, báo số byte đã gửi.</summary>
    sealed class ProgressContent(Stream source, IProgress<long>? progress, CancellationToken ct) : HttpContent
    {
        /// <summary>
        /// Copies in 64 KB blocks and reports the running total, e.g. a 150 KB file reports 65536,
        /// 131072, then 153600.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        {
            var buf = new byte[64 * 1024];
            long sent = 0;
            int n;
            while ((n = await source.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                await stream.WriteAsync(buf, 0, n, ct);
                sent += n;
                progress?.Report(sent);
            }
        }

        /// <summary>
        /// Giving the file length lets the request carry a Content-Length header rather than
        /// chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }
    }

    /// <summary>
    /// Common answer to feedback, reply, read and upload calls; Message is shown to the user, while
    /// Error goes to the log and to the fallback decision.
    /// </summary>
    sealed class Reply
    {
        public bool Ok { get; set; }
        public long Id { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>Câu trả lời /mine = danh sách góp ý.</summary>
    sealed class MineReply
    {
        public bool Ok { get; set; }
        public List<MyFeedback> Feedback { get; set; } = [];
        public string? Message { get; set; }
    }

    /// <summary>Gói bản vẽ ở hàng đợi: id góp ý cần tải lên + tên bản vẽ.</summary>
    sealed class PendingAttachment
    {
        public long Id { get; set; }
        public string Drawing { get; set; } = "";
        /// <summary>
        /// Read back from the queued JSON; the initializer only applies when the object is first
        /// made in EnqueueAttachment.
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    }

    /// <summary>Trả lời trong luồng góp ý.</summary>
    public static async Task<SendResult> ReplyAsync(
        long feedbackId, string body, string clientId, CancellationToken ct = default)
    {
        var (cert, roots) = Credentials();
        if (cert is null)
            return new SendResult(false, 0, "Máy này chưa kích hoạt (hoặc hết dùng thử) nên chưa gửi được.", false);
        // Replies use the caller's clientId, which is also the queue file name, so a retried reply
        // keeps the same identity.
        return await PostAsync(roots, $"/api/feedback/{feedbackId}/reply",
            new { cert, machineId = LicenseManager.MachineId, body, clientId },
            TimeSpan.FromSeconds(30), ct);
    }

    /// <summary>Đánh dấu đã đọc luồng góp ý.</summary>
    public static async Task<SendResult> MarkReadAsync(long feedbackId, CancellationToken ct = default)
    {
        var (cert, roots) = Credentials();
        if (cert is null)
            return new SendResult(false, 0, "", false);
        return await PostAsync(roots, $"/api/feedback/{feedbackId}/read",
            new { cert, machineId = LicenseManager.MachineId }, TimeSpan.FromSeconds(30), ct);
    }

    /// <summary>Trả lời chờ gửi (mất mạng) — giữ nguyên ClientId để server khử trùng.</summary>
    public static void EnqueueReply(long feedbackId, string body, string clientId)
    {
        Directory.CreateDirectory(ReplyFolder);
        // Named by clientId, so enqueueing the same reply twice overwrites the file instead of
        // queuing it twice.
        SettingsStore.WriteText(
            Path.Combine(ReplyFolder, clientId + ".json"),
            JsonSerializer.Serialize(new PendingReply { FeedbackId = feedbackId, Body = body, ClientId = clientId }, Json));
        Log.Info($"Trả lời góp ý #{feedbackId} chưa gửi được, lưu hàng đợi: {clientId}");
    }

    /// <summary>Hàng đợi trả lời của người gửi.</summary>
    sealed class PendingReply
    {
        public long FeedbackId { get; set; }
        public string Body { get; set; } = "";
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    }

    /// <summary>Danh sách góp ý đã gửi từ máy này.</summary>
    public static async Task<(List<MyFeedback>? Feedback, string? Error)> FetchMineAsync(CancellationToken ct = default)
    {
        var (cert, roots) = Credentials();
        if (cert is null)
            return (null, "Máy này chưa kích hoạt (hoặc hết dùng thử) nên chưa xem được góp ý đã gửi.");

        // Same root-by-root pattern as PostAsync, but the result is the list, or null plus a
        // message to show.
        return await ServerRoots.TryEach<(List<MyFeedback>? Feedback, string? Error)>(roots, "/api/feedback/mine", async root =>
        {
            try
            {
                using var http = NewHttp(TimeSpan.FromSeconds(30));
                using var resp = await http.PostAsJsonAsync(root + "/api/feedback/mine",
                    new { cert, machineId = LicenseManager.MachineId }, Json, ct);
                MineReply? reply = null;
                try { reply = await resp.Content.ReadFromJsonAsync<MineReply>(Json, ct); }
                catch (JsonException) { }
                catch (NotSupportedException) { }
                int status = (int)resp.StatusCode;
                // On success the error is the empty string, not null.
                if (reply is { Ok: true })
                    return ((reply.Feedback, ""), false, "");
                // Fallback depends only on whether any JSON came back, not on its content, unlike
                // ReadResult.
                return ((null, reply?.Message ?? $"Máy chủ trả lời lỗi ({status})."),
                    ServerRoots.ShouldFallBack(false, status, reply is not null, null), $"HTTP {status}");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (((List<MyFeedback>?)null, "Máy chủ không trả lời (quá thời gian chờ)."), true, "quá thời gian chờ");
            }
            catch (HttpRequestException ex)
            {
                return (((List<MyFeedback>?)null, "Không kết nối được máy chủ — kiểm tra mạng Internet."), true, ex.Message);
            }
        });
    }

    /// <summary>Góp ý chưa gửi được: lưu vào hàng đợi, kèm bản sao gói bản vẽ nếu có.</summary>
    public static void Enqueue(FeedbackItem item, string? zipPath = null)
    {
        Directory.CreateDirectory(OutboxFolder);
        // A package path that no longer exists is ignored, and the item is queued without an
        // attachment.
        if (zipPath != null && File.Exists(zipPath))
        {
            string dest = Path.Combine(OutboxFolder, item.ClientId + ".zip");
            File.Copy(zipPath, dest, overwrite: true);
            // Points the queued item at the outbox copy, so DropItem later deletes that copy and
            // not the user's original.
            item.AttachmentZip = dest;
        }
        SettingsStore.WriteText(
            Path.Combine(OutboxFolder, item.ClientId + ".json"),
            JsonSerializer.Serialize(item, Json));
        Log.Info("Góp ý chưa gửi được, lưu hàng đợi: " + item.ClientId + " (" + item.Title + ")"
            + (item.AttachmentZip.Length > 0 ? " kèm bản vẽ" : ""));
    }

    /// <summary>Số mục đang chờ trong cả ba hàng đợi.</summary>
    public static int PendingCount =>
        Count(OutboxFolder) + Count(AttachmentFolder) + Count(ReplyFolder);

    static int Count(string dir)
    {
        if (!Directory.Exists(dir))
            return 0;
        // Counts JSON files only; a leftover zip without its JSON does not count as pending.
        return Directory.GetFiles(dir, "*.json").Length;
    }

    static IEnumerable<string> Oldest(string dir)
    {
        if (!Directory.Exists(dir))
            return Array.Empty<string>();
        // Oldest first by file creation time, so items are sent in roughly the order they failed.
        return Directory.GetFiles(dir, "*.json").OrderBy(f => File.GetCreationTimeUtc(f));
    }

    /// <summary>
    /// Gửi lại các hàng đợi (góp ý, gói bản vẽ, trả lời), cũ nhất trước.
    /// Lỗi mạng thì dừng, để lần sau; trả về số mục đã gửi được.
    /// </summary>
    public static async Task<int> FlushOutboxAsync(CancellationToken ct = default)
    {
        int sent = 0;
        bool stop = false;

        foreach (string file in Oldest(OutboxFolder))
        {
            FeedbackItem? item;
            try
            {
                // An unreadable or corrupt file is deleted and skipped, so a single bad file
                // cannot block the rest of the queue on every run.
                item = JsonSerializer.Deserialize<FeedbackItem>(File.ReadAllText(file), Json);
            }
            catch (Exception ex)
            {
                Log.Error("Bỏ góp ý hỏng trong hàng đợi " + file, ex);
                TryDelete(file);
                continue;
            }
            if (item is null)
            {
                TryDelete(file);
                continue;
            }
            // Items older than 60 days are dropped together with their zip copy, without any
            // attempt to send them.
            if (DateTimeOffset.Now - item.CreatedAt > TimeSpan.FromDays(60))
            {
                Log.Info("Bỏ góp ý quá 60 ngày chưa gửi được: " + item.ClientId);
                DropItem(file, item);
                continue;
            }

            var res = await SendAsync(item, ct);
            if (res.Ok)
            {
                sent++;
                Log.Info($"Đã gửi góp ý từ hàng đợi: #{res.Id} ({item.Title})");
                // The package can only be uploaded once the server has assigned an id, so it moves
                // to the att queue under res.Id; this must happen before DropItem deletes the
                // outbox copy.
                if (item.AttachmentZip.Length > 0 && File.Exists(item.AttachmentZip))
                {
                    try
                    {
                        EnqueueAttachment(res.Id, item.AttachmentZip, item.AttachmentName);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Không chuyển được gói bản vẽ sang hàng đợi tải lên", ex);
                    }
                }
                DropItem(file, item);
            }
            else if (res.Network || res.Limited || LicenseManager.Credentials.Item1 is null)
            {
                // A network error, quota limit or missing licence would fail for every remaining
                // item too, so the whole flush stops here, including the attachment and reply
                // queues.
                Log.Info("Hàng đợi góp ý: chưa gửi được, thử lại lần sau — " + res.Message);
                stop = true;
                break;
            }
            else if (res.Retry)
            {
                // A server error on one item leaves its file in place for the next flush and moves
                // on to the next item.
                Log.Info("Hàng đợi góp ý: máy chủ lỗi với " + item.ClientId + ", giữ lại thử sau — " + res.Message);
            }
            else
            {
                // Any other failure is a definite rejection, so sending it again is useless; the
                // item and its zip are removed.
                Log.Info("Máy chủ từ chối góp ý trong hàng đợi (" + item.ClientId + "): " + res.Message);
                DropItem(file, item);
            }
        }
        if (stop)
            return sent;

        foreach (string file in Oldest(AttachmentFolder))
        {
            // The zip sits beside its JSON under the same id name, so the path comes from swapping
            // the extension.
            string zip = Path.ChangeExtension(file, ".zip");
            PendingAttachment? pending = null;
            try
            {
                pending = JsonSerializer.Deserialize<PendingAttachment>(File.ReadAllText(file), Json);
            }
            catch (Exception ex)
            {
                Log.Error("Bỏ gói bản vẽ hỏng trong hàng đợi " + file, ex);
            }
            // A corrupt JSON, a missing zip or an entry older than AttachmentKeep removes both
            // files; the age message is logged only when the JSON could be read.
            if (pending is null || !File.Exists(zip) || DateTimeOffset.Now - pending.CreatedAt > AttachmentKeep)
            {
                if (pending is not null)
                    Log.Info($"Bỏ gói bản vẽ góp ý #{pending.Id} (quá {AttachmentKeep.TotalDays:0} ngày chưa tải lên được).");
                TryDelete(file);
                TryDelete(zip);
                continue;
            }

            // No progress reporter is passed: queued uploads run in the background.
            var res = await UploadAttachmentAsync(pending.Id, zip, pending.Drawing, null, ct);
            if (res.Ok)
            {
                sent++;
                Log.Info($"Đã tải gói bản vẽ góp ý #{pending.Id} từ hàng đợi.");
            }
            else if (res.Network || res.Retry)
            {
                Log.Info($"Hàng đợi gói bản vẽ: chưa tải được #{pending.Id}, thử lại lần sau — {res.Message}");
                // A network error ends the whole flush, so replies wait too; a server error keeps
                // this package and goes on to the next.
                if (res.Network)
                    return sent;
                continue;
            }
            else
            {
                Log.Info($"Máy chủ từ chối gói bản vẽ góp ý #{pending.Id}: {res.Message}");
            }
            // Reached after a success or a rejection; in both cases the package leaves the queue.
            TryDelete(file);
            TryDelete(zip);
        }

        foreach (string file in Oldest(ReplyFolder))
        {
            PendingReply? pending = null;
            try
            {
                pending = JsonSerializer.Deserialize<PendingReply>(File.ReadAllText(file), Json);
            }
            catch (Exception ex)
            {
                Log.Error("Bỏ tin trả lời hỏng trong hàng đợi " + file, ex);
            }
            // Replies expire after 60 days, like feedback items; corrupt files are deleted.
            if (pending is null || DateTimeOffset.Now - pending.CreatedAt > TimeSpan.FromDays(60))
            {
                TryDelete(file);
                continue;
            }

            var res = await ReplyAsync(pending.FeedbackId, pending.Body, pending.ClientId, ct);
            if (res.Ok)
            {
                sent++;
                Log.Info($"Đã gửi trả lời góp ý #{pending.FeedbackId} từ hàng đợi.");
            }
            else if (res.Network || res.Limited)
            {
                // Network or quota failure: return at once, keeping this reply and all later ones.
                return sent;
            }
            else if (res.Retry)
            {
                // A server error keeps the file for the next flush.
                continue;
            }
            else
            {
                Log.Info($"Máy chủ từ chối trả lời góp ý #{pending.FeedbackId}: {res.Message}");
            }
            TryDelete(file);
        }
        return sent;
    }

    /// <summary>
    /// Deletes the queue JSON and, if the item had one, its package copy in the outbox.
    /// </summary>
    static void DropItem(string file, FeedbackItem item)
    {
        TryDelete(file);
        if (item.AttachmentZip.Length > 0)
            TryDelete(item.AttachmentZip);
    }

    /// <summary>
    /// Failures are only logged, so a locked file never aborts a flush; a JSON file that could not
    /// be deleted is read again on the next run.
    /// </summary>
    static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
                File.Delete(file);
        }
        catch (Exception ex)
        {
            Log.Error("Không xóa được " + file, ex);
        }
    }
}
