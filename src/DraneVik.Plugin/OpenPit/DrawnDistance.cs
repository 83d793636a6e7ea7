/*
 * How the distance between neighbouring drawn sections is taken (ZALDELIA_LT_KLMCVE).
 */
namespace DraneVik.Plugin.Features.OpenPit;

public enum DrawnDistance
{
    /// <summary>Đều theo bước <see cref="DrawnSettings.Step"/>.</summary>
    Even,
    /// <summary>Nhập tay từng cặp.</summary>
    Manual,
    /// <summary>Theo lý trình tuyến của hệ tuyến.</summary>
    SectionSet
}
