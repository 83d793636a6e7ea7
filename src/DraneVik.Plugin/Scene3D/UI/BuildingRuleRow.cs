/*
 * Holds one building-rule table row; floors and height stay raw text.
 */
namespace DraneVik.Plugin.Features.Scene3D.UI;

/// <summary>Một dòng bảng quy tắc nhà: từ khoá, số tầng và chiều cao.</summary>
public sealed class BuildingRuleRow {
    public string Keyword { get; set; } = "";
    public string Floors { get; set; } = "";
    public string Height { get; set; } = "";
}
