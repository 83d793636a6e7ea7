/*
 * The feedback commands: ZALDELIA_GOPY opens the feedback form and ZALDELIA_GOPY_CUATOI the list of
 * feedback sent from this machine. StartupFlush sends, in the background, what earlier sends left
 * in the outbox.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Core.Feedback;

public class FeedbackCommands
{
    [CommandMethod("ZALDELIA_GOPY")]
    public void SendCommand() => CommandGuard.Run("ZALDELIA_GOPY", _ => FeedbackWindow.Open());

    [CommandMethod("ZALDELIA_GOPY_CUATOI")]
    public void MineCommand() => CommandGuard.Run("ZALDELIA_GOPY_CUATOI", _ => MyFeedbackWindow.Open());

    /// <summary>Gửi lại hàng đợi góp ý ở luồng nền lúc khởi động (lỗi chỉ ghi nhật ký).</summary>
    public static void StartupFlush()
    {
        if (FeedbackClient.PendingCount == 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var sent = await FeedbackClient.FlushOutboxAsync();
                if (sent > 0) Log.Info($"Đã gửi {sent} mục góp ý tồn trong hàng đợi.");
            }
            catch (System.Exception ex) { Log.Error("Gửi hàng đợi góp ý lỗi", ex); }
        });
    }
}
