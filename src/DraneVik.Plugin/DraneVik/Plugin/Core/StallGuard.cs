/*
 * Bounds one Stream.ReadAsync with a time limit by racing it against a delay, both on a token
 * linked to the caller's. If the read finishes first, the delay is cancelled and the byte count is
 * returned. If the delay wins, the read is cancelled, the stream is disposed and an error is
 * thrown, so the stream cannot be read again after a timeout.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DraneVik.Plugin.Core
{
    /// <summary>
    /// Canh “mạng đóng băng”: một lần đọc từ nguồn không xong trong thời hạn cho trước thì ngừng hẳn,
    /// đóng nguồn và báo lỗi cho người dùng thay vì để thanh tiến trình đứng mãi.
    /// </summary>
    public static class StallGuard
    {
        /// <summary>Thời hạn mặc định cho một lần đọc.</summary>
        public static readonly TimeSpan DefaultLimit = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The seconds are formatted with no decimals: 60 s gives "60", 90.4 s gives "90".
        /// </summary>
        public static string StallMessage(TimeSpan limit) => $"Mạng ngừng truyền dữ liệu quá {limit.TotalSeconds:0} giây — tải lại sau.";

        /// <summary>Đọc một lần vào <paramref name="buffer"/>; quá <paramref name="limit"/> thì đóng nguồn và báo lỗi.</summary>
        public static async Task<int> ReadAsync(Stream src, byte[] buffer, TimeSpan limit, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // A linked source lets this method cancel its own delay and read without cancelling
            // the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var read = src.ReadAsync(buffer, 0, buffer.Length, cts.Token);
            // A read that faults also wins the race, and its exception is rethrown by the await
            // below.
            if (await Task.WhenAny(read, Task.Delay(limit, cts.Token)).ConfigureAwait(false) == read)
            {
                cts.Cancel();                                                      // hủy Delay đang chờ
                return await read.ConfigureAwait(false);
            }

            cts.Cancel();                                                          // hết hạn → hủy lần đọc
            // Observes a later fault of the abandoned read, so it does not surface as an
            // unobserved task exception.
            read.ContinueWith(static t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

            // Đóng nguồn để lần đọc đang treo không giữ kết nối.
            try { src.Dispose(); } catch (Exception) { /* best-effort */ }

            // Người dùng tự hủy thì báo hủy, không báo mạng ngừng.
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            // A UserException, so UiGuard logs it as Info and shows only the message.
            throw new UserException(StallMessage(limit));
        }
    }
}
