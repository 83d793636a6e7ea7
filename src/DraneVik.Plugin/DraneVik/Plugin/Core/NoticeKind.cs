/*
 * How a newer version is announced at start-up (UpdateNotice.Decide): not at all, by the update
 * dialog, or only by the status-bar tray icon while the user's snooze lasts.
 */
namespace DraneVik.Plugin.Core;

public enum NoticeKind
{
    None,
    Dialog,
    Tray
}
