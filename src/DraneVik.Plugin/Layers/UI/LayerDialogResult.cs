using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Layers.UI
{
    /// <summary>
    /// Kết quả hộp thoại Chuẩn hóa layer: ánh xạ từ→đến, có áp kiểu hay không,
    /// có nhớ làm ánh xạ dài hạn hay không.
    /// </summary>
    public sealed record LayerDialogResult(
        Dictionary<string, string> Mapping,
        bool ApplyStyle,
        bool SaveMapping);
}
