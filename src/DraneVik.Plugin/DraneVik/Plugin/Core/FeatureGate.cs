/*
 * Which commands and features this install has released. The lists are a per-user setting
 * ("tinh-nang"): Locked holds commands not yet released (their buttons show but are disabled, and
 * the commands stop with MessageFor), Closed holds feature keys that stay off. Both start empty.
 * DevMode (the setting, or ZALDELIA_DEV=1) lets developer overrides such as a test feedback server
 * take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Core;

public static class FeatureGate
{
    public sealed class Settings
    {
        public List<string> Locked { get; set; } = new();
        public List<string> Closed { get; set; } = new();
        public bool DevMode { get; set; }
    }

    private const string StoreName = "tinh-nang";

    private static Settings? _cache;
    private static DateTime _stamp;

    /// <summary>Đọc lại khi tệp cấu hình đổi.</summary>
    private static Settings Current
    {
        get
        {
            var path = SettingsStore.PathOf(StoreName);
            var stamp = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (_cache == null || stamp != _stamp) { _cache = SettingsStore.Load<Settings>(StoreName); _stamp = stamp; }
            return _cache;
        }
    }

    /// <summary>Lệnh chưa phát hành (không phân biệt hoa thường, bỏ tiền tố - _ .).</summary>
    public static bool CommandLocked(string command)
    {
        var c = (command ?? "").TrimStart('-', '_', '.');
        return Current.Locked.Any(l => string.Equals(l, c, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Tính năng đang mở (mặc định mở; chỉ đóng khi có trong danh sách Closed).</summary>
    public static bool FeatureOpen(string feature) =>
        !Current.Closed.Any(f => string.Equals(f, feature, StringComparison.OrdinalIgnoreCase));

    public static string MessageFor(string command) =>
        $"Lệnh {command} chưa phát hành trong bản {PluginCommands.Version} — sẽ mở ở bản sau.";

    public static bool DevMode => Current.DevMode || Environment.GetEnvironmentVariable("ZALDELIA_DEV") == "1";
}
