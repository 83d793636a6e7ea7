/*
 * Makes sure a PDF plotter offers a paper size given in millimetres, adding it when it is missing.
 * Ensure first looks the size up by its canonical name on the custom device. Only when it is not
 * found does it find the printer config and description folders from AutoCAD preferences, read the
 * sizes already in the PMP file, append the new one, and write both the PMP and a copy of the
 * standard PC3 that points at it. After writing, it refreshes AutoCAD's plotter list and calls
 * PlotService.ForgetMedia for the device, then looks the size up again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.PlottingServices;
using DocApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>
/// Khổ tùy ý. Chép máy in DWG To PDF thành "ZALDELIA PDF.pc3" có <c>user_defined_model_pathname</c>
/// trỏ tới "ZALDELIA PDF.pmp" (thư mục mô tả máy in) chứa các khổ đã thêm; ghi thẳng file rồi nạp lại
/// danh sách máy in.
/// </summary>
internal static class CustomPaperDevice
{
    public const string Device = "ZALDELIA PDF.pc3";
    private const string PmpName = "ZALDELIA PDF.pmp";
    private const string Source = "DWG To PDF.pc3";
    /// <summary>
    /// Caps the sizes kept in the PMP; the oldest entries, at the front of the list, are dropped
    /// first.
    /// </summary>
    private const int MaxSizes = 40;

    /// <summary>Bảo đảm khổ <paramref name="wMm"/>×<paramref name="hMm"/> (mm) tồn tại; trả về mục media đã khớp.</summary>
    public static MediaInfo Ensure(double wMm, double hMm)
    {
        // Rounding to two decimals keeps the canonical name stable for near-equal requests, so
        // 420.004 and 419.996 both become 420.00.
        wMm = Math.Round(wMm, 2); hMm = Math.Round(hMm, 2);
        // Only the larger side is checked, so orientation does not matter; the 1e-6 slack still
        // accepts exactly 5080 after rounding.
        if (Math.Max(wMm, hMm) > 5080 + 1e-6)
            throw new UserException($"Khổ {wMm:0} × {hMm:0} mm vượt giới hạn máy in PDF ({5080d:0} mm) — chọn tỷ lệ nhỏ hơn hoặc vùng nhỏ hơn.");

        string canonical = PlotConfigFile.CanonicalName(wMm, hMm);
        // Find also yields null when GetMedia throws UserException, so that case falls through to
        // creating the device.
        MediaInfo? existing = Find(canonical);
        if (existing != null) return existing;

        string configDir = Folder("PrinterConfigPath"), descDir = Folder("PrinterDescPath");
        string pc3 = Path.Combine(configDir, Source), ours = Path.Combine(configDir, Device);
        string pmp = Path.Combine(descDir, PmpName);
        if (!File.Exists(pc3)) throw new UserException($"Không thấy máy in \"{Source}\" trong {configDir} — không tạo được khổ giấy tùy ý.");

        try
        {
            // With no PMP yet the list starts empty, so the first call writes a file with one
            // size.
            List<(double W, double H)> sizes = File.Exists(pmp)
                ? PlotConfigFile.ReadSizes(PlotConfigFile.Decode(File.ReadAllBytes(pmp)))
                : [];
            // Removing a matching size before appending moves a repeated size to the end, so
            // trimming never drops the newest request.
            sizes.RemoveAll(s => Math.Abs(s.W - wMm) < 0.005 && Math.Abs(s.H - hMm) < 0.005);
            sizes.Add((wMm, hMm));
            // For example, with 41 entries RemoveRange(0, 1) drops only the oldest size.
            if (sizes.Count > MaxSizes) sizes.RemoveRange(0, sizes.Count - MaxSizes);

            // trỏ Page Setup "Custom…" vào PMP của ta; đường dẫn có ký tự ngoài ASCII thì chỉ ghi tên file
            string refName = pmp.All(c => c < 128) ? pmp : PmpName;
            // The PC3 text is always rebuilt from the standard device, changed in this one meta
            // field only, and then overwrites ours.
            string pc3Text = PlotConfigFile.SetMeta(PlotConfigFile.Decode(File.ReadAllBytes(pc3)), "user_defined_model_pathname", refName);

            Directory.CreateDirectory(descDir);
            // The PMP is built from the meta block of the already edited PC3 text plus the full
            // size list.
            File.WriteAllBytes(pmp, PlotConfigFile.Encode(PlotConfigFile.BuildPmp(PlotConfigFile.MetaBlock(pc3Text), sizes)));
            File.WriteAllBytes(ours, PlotConfigFile.Encode(pc3Text));
            Log.Info($"Máy in {Device}: thêm khổ {wMm:0.##} × {hMm:0.##} mm ({sizes.Count} khổ) — {ours}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { throw new UserException($"Không ghi được máy in {Device} ({ex.Message})."); }

        PlotConfigManager.RefreshList(RefreshCode.All);
        PlotService.ForgetMedia(Device);
        // A size still missing after the refresh is reported as an error instead of returning
        // null.
        return Find(canonical) ?? throw new UserException($"Máy in {Device} không nhận khổ {wMm:0} × {hMm:0} mm — xem nhật ký ZALDELIA.");
    }

    private static MediaInfo? Find(string canonical)
    {
        try { return PlotService.GetMedia(Device).FirstOrDefault(m => m.CanonicalName == canonical); }
        catch (UserException) { return null; }
    }

    private static string Folder(string prop)
    {
        // Preferences is reached by late-bound reflection: first its Files object, then the named
        // path property on it.
        object files = DocApp.Preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null,
            DocApp.Preferences, null)!;
        // The value is a semicolon list; each entry is trimmed and has environment variables
        // expanded, and empty entries are dropped.
        var paths = ((string)files.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, files, null)!)
            .Split(';').Select(d => Environment.ExpandEnvironmentVariables(d.Trim())).Where(d => d.Length > 0).ToList();
        // Takes the first folder that exists, else the first one listed, else raises an error.
        return paths.FirstOrDefault(Directory.Exists) ?? paths.FirstOrDefault()
            ?? throw new UserException("AutoCAD chưa đặt thư mục máy in (Options → Files → Printer Support File Path).");
    }
}
