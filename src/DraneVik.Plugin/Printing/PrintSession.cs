/*
 * Lazily creates and caches the printing settings and profile store for the whole process;
 * Profiles reads Settings, so settings always load first.
 */
namespace DraneVik.Plugin.Features.Printing;

using Core;
using Logic;

/// <summary>Cấu hình và kho hồ sơ dùng chung cho lĩnh vực In ấn.</summary>
public static class PrintSession
{
    private const string SettingsName = "printing-panel";

    private static PrintPanelSettings? _settings;

    private static ProfileStore? _profiles;

    public static PrintPanelSettings Settings => _settings ??= SettingsStore.Load<PrintPanelSettings>(SettingsName);

    /// <summary>
    /// The shared folder is read only when the store is first built, so a later change takes effect
    /// after ReloadProfiles clears the cache.
    /// </summary>
    public static ProfileStore Profiles =>
        _profiles ??= new ProfileStore(
            Path.Combine(SettingsStore.Folder, "profiles.json"),
            Settings.SharedProfileFolder);

    public static void SaveSettings() => SettingsStore.Save(SettingsName, Settings);

    /// <summary>Làm mới kho hồ sơ (ví dụ sau khi đổi thư mục dùng chung).</summary>
    public static void ReloadProfiles() => _profiles = null;

    public static ScanOptions ScanOptions() => new(
        Rules: Settings.Rules,
        IncludeModel: Settings.IncludeModel,
        IncludeLayouts: Settings.IncludeLayouts,
        Order: Settings.Order);
}
