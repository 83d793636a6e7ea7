using System.Collections.Generic;

namespace DraneVik.Plugin.Core
{
    /// <summary>
    /// Một mục Điều mới: id, phiên bản bắt đầu hiện, tiêu đề, lời dẫn, các ý chính, biểu tượng,
    /// lệnh để thử, chủ đề hướng dẫn (nếu có) và phiên bản cuối còn hiện (nếu có).
    /// </summary>
    public sealed record SpotlightItem(
        string Id,
        string FromVersion,
        string Title,
        string Lead,
        IReadOnlyList<string> Points,
        string Icon,
        string TryCommand,
        string? GuideTopic = null,
        string? UntilVersion = null);
}
