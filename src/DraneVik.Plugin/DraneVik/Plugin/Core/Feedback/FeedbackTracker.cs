/*
 * Keeps the last command and last failure in static fields for the feedback form: callers report
 * starts and failures, and the form reads them.
 */
using System;

namespace DraneVik.Plugin.Core.Feedback;

// Ghi nhớ lệnh ZALDELIA gần nhất và lỗi gần nhất (giữ 30 phút) để đính kèm khi gửi góp ý.
public static class FeedbackTracker
{
    private static string _lastCommand = "";
    public static string LastCommand => _lastCommand;
    private static ErrorInfo? _lastError;
    /// <summary>
    /// An error older than 30 minutes reads as null but stays stored until ClearError or the next
    /// failure.
    /// </summary>
    public static ErrorInfo? LastError =>
        _lastError is { } e && DateTime.Now - e.At < TimeSpan.FromMinutes(30) ? e : null;

    public sealed record ErrorInfo(string Command, string Message, string Detail, DateTime At);

    // Bỏ qua ZALDELIA_GOPY để lệnh gửi góp ý không đè lên lệnh trước đó.
    public static void CommandStarted(string command)
    {
        // The prefix check ignores case, and the command is stored upper-cased.
        if (command.StartsWith("ZALDELIA", StringComparison.OrdinalIgnoreCase)
            && !command.Equals("ZALDELIA_GOPY", StringComparison.OrdinalIgnoreCase))
            _lastCommand = command.ToUpperInvariant();
    }

    public static void CommandFailed(string command, Exception ex) =>
        _lastError = new ErrorInfo(command.ToUpperInvariant(), ex.Message, ex.ToString(), DateTime.Now);

    public static void ClearError() => _lastError = null;
}
