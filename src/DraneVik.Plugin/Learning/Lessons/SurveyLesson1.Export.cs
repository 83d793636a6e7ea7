/*
 * The control-point file the learner exported for the total station: the newest text file beside
 * the demo drawing, written since the demo was made, that is not one of the lesson's given files
 * and reads as a control-point list.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Learning.Lessons;

public sealed partial class SurveyLesson1
{
    /// <summary>Đường dẫn tệp danh mục mốc đã xuất, hoặc null.</summary>
    static string? ExportedFile(Database db)
    {
        string? folder = Path.GetDirectoryName(db.Filename);
        if (string.IsNullOrEmpty(folder)) folder = DemoDrawingBuilder.DefaultFolder;
        if (!Directory.Exists(folder)) return null;
        string baseName = Path.GetFileNameWithoutExtension(db.Filename);
        DateTime since = DemoDrawingBuilder.ReadInfo(db)?.CreatedAt ?? DateTime.MinValue;
        string[] given = { baseName + ".txt", baseName + " Moc.txt", baseName + " Diem chi tiet.txt" };
        return Directory.GetFiles(folder)
            .Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            .Where(f => !given.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase) && File.GetLastWriteTime(f) >= since)
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault(f =>
            {
                try { return ControlPointFile.Read(f).Points.Count > 0; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return false; }
            });
    }
}
