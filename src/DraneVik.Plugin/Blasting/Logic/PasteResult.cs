using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Blasting.Logic
{
    /// <summary>
    /// Kết quả dán bảng lỗ khoan từ Excel/Word
    /// </summary>
    public sealed record PasteResult(
        List<BlastHoleRec> Holes,
        List<HoleField> Fields,
        List<string> Errors,
        bool HasHeader);
}
