/*
 * Keeps the support profile catalogue in the "tiet-dien-lo" settings file through SettingsStore.
 * On first use it seeds the catalogue with ProfileCatalog.Defaults. Any file older than version 5
 * is upgraded step by step, topped up with missing defaults, sorted and written back at once, so
 * each stored file is upgraded only once.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport;

/// <summary>Lưu danh mục tiết diện lò (<c>tiet-dien-lo.json</c>) — chỉnh được, thêm dòng mới được.</summary>
public static class ProfileStore
{
    const string FileName = "tiet-dien-lo";

    public static List<SupportProfile> Load()
    {
        var file = SettingsStore.Load<CatalogFile>(FileName);
        // Null rows and rows with a blank Code are dropped, so later Code comparisons never meet a
        // null.
        file.Profiles = (file.Profiles ?? [])
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Code)).ToList();
        // An empty list after filtering, including one where every row had a blank code, is
        // replaced by the defaults and saved.
        if (file.Profiles.Count == 0)               // lần đầu: giá trị vẽ lò thật
        {
            var def = ProfileCatalog.Defaults();
            Save(def);
            return def;
        }
        // bản 1,2 và thấp hơn lưu Overlap 300 / Embed 200: trước kia plugin tự cộng 50 đầu,
        // nên bản vẽ canh đúng 350 / 250; điểm chỉ xuất hiện từ bản 1,3 (đối chiếu bản vẽ mẫu)
        if (file.Version < 5)
        {
            // The upgrade steps run one after another, so a version 2 file goes through all three.
            // Only values exactly equal to 300 or 200 are rewritten, so values the user has edited
            // by hand are left alone.
            if (file.Version < 3)
                foreach (var p in file.Profiles)
                {
                    if (Math.Abs(p.Overlap - 300) < 1e-6) p.Overlap = 350;
                    if (Math.Abs(p.Embed - 200) < 1e-6) p.Embed = 250;
                }
            if (file.Version < 4)               // tách EmbedBeam/BeamSteel + dòng vì đặt vào lò xà nâng
                file.Profiles = ProfileCatalog.Migrate4(file.Profiles);
            if (file.Version < 5)               // VC-9.4: bề rộng 3300 → 3270, R nóc / R vai 1650 → 1635
            {
                foreach (var p in file.Profiles.Where(p =>
                             p.Code.Equals("VC-9.4", StringComparison.OrdinalIgnoreCase) &&
                             Math.Abs(p.Width - 3300) < 1e-6 && Math.Abs(p.CrownRadius - 1650) < 1e-6 && Math.Abs(p.ShoulderRadius - 1650) < 1e-6))
                { p.Width = 3270; p.CrownRadius = 1635; p.ShoulderRadius = 1635; }
            }
            // Default rows whose code is missing are appended, matched without regard to case, so
            // older files gain any newly added defaults. Existing rows with the same code are kept
            // unchanged.
            file.Profiles.AddRange(ProfileCatalog.Defaults()
                .Where(d => file.Profiles.All(p => !p.Code.Equals(d.Code, StringComparison.OrdinalIgnoreCase))));
            file.Profiles = ProfileCatalog.Sorted(file.Profiles);
            Save(file.Profiles);
        }
        return file.Profiles;
    }

    /// <summary>
    /// Save always writes Version 5. Raising this number needs a matching upgrade step in Load, or
    /// the new step will never run on files that are already stored.
    /// </summary>
    public static void Save(List<SupportProfile> profiles)
        => SettingsStore.Save(FileName, new CatalogFile { Version = 5, Profiles = profiles });

    public sealed class CatalogFile
    {
        public int Version { get; set; }
        public List<SupportProfile> Profiles { get; set; } = [];
    }
}
