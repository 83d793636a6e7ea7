/*
 * Chooses the paper printer from the names on offer, falling back step by step when the saved
 * choice is gone.
 */
namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// Chọn máy in giấy từ danh sách máy in hiện có.
/// </summary>
public static class PaperPrinterChoice
{
    /// <summary>Máy in mặc định của Windows.</summary>
    public const string WindowsDefault = "Default Windows System Printer.pc3";

    /// <summary>
    /// <paramref name="saved"/> nếu còn tên trong <paramref name="paperPrinters"/>
    /// (so không phân biệt hoa-thường), ngược lại máy in mặc định của Windows, ngược
    /// lại phần tử đầu danh sách. Danh sách rỗng trả null.
    /// </summary>
    public static string? Resolve(string? saved, IReadOnlyList<string> paperPrinters)
    {
        // Surrounding spaces are ignored; a null or blank choice goes straight to the fallbacks.
        var want = saved?.Trim() ?? "";
        if (want.Length > 0)
        {
            var hit = paperPrinters.FirstOrDefault(p =>
                p.Equals(want, StringComparison.OrdinalIgnoreCase));
            // Returns the list's own spelling of the name.
            if (hit is not null) return hit;
        }
        // An empty list gives null.
        return paperPrinters.FirstOrDefault(p =>
                   p.Equals(WindowsDefault, StringComparison.OrdinalIgnoreCase))
               ?? paperPrinters.FirstOrDefault();
    }
}
