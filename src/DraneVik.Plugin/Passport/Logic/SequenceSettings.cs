/*
 * Holds the options for one run; an empty string leaves the matching template text as it is,
 * except an empty SetCode, which removes the sample code.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Thông số một lần đổi bộ bản vẽ mẫu.</summary>
public sealed class SequenceSettings
{
    public string NewName { get; set; } = "";
    public string OldName { get; set; } = "";
    public string SetCode { get; set; } = "";
    public string BeamSteel { get; set; } = "";          // bỏ trống = giữ CBII-22
    public int FirstSheet { get; set; }
    public int FirstSection { get; set; }
    public List<int> Sheets { get; set; } = [];          // của cả bộ, 1..6
    public bool FromJunction { get; set; }
}
