/*
 * The feedback records: one item sent from this machine (what the form filled in, the context it
 * picked up, and the queued drawing package), and one entry of "my feedback" as the server lists
 * it back, with the developer's replies.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Core.Feedback;

/// <summary>Một góp ý / báo lỗi gửi từ máy này.</summary>
public sealed class FeedbackItem
{
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
    public string MachineName { get; set; } = Environment.MachineName;
    /// <summary>"loi" (báo lỗi), "gopy" (góp ý) hoặc "ytuong" (ý tưởng).</summary>
    public string Kind { get; set; } = "gopy";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Command { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Version { get; set; } = "";
    public string AcadVersion { get; set; } = "";
    public string Drawing { get; set; } = "";
    public string Error { get; set; } = "";
    public string Log { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>Ảnh chụp / dán kèm (PNG, Base64).</summary>
    public List<string> Images { get; set; } = new();
    /// <summary>Gói bản vẽ trong hàng đợi (rỗng = không kèm).</summary>
    public string AttachmentZip { get; set; } = "";
    public string AttachmentName { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

/// <summary>Một góp ý đã gửi, như máy chủ trả về cho "Góp ý của tôi".</summary>
public sealed class MyFeedback
{
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Status { get; set; } = "";
    public bool Unread { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public List<MyFeedbackReply> Replies { get; set; } = new();
}

/// <summary>Một lời trong luồng góp ý: của người phát triển hoặc của người gửi.</summary>
public sealed class MyFeedbackReply
{
    public bool FromDeveloper { get; set; }
    public string Body { get; set; } = "";
    public DateTimeOffset At { get; set; }
}
