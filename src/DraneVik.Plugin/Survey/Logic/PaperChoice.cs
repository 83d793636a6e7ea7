/*
 * Describes a paper size in mm; Text adds the orientation only for standard sizes.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Khổ giấy in (mm) hoặc kích thước bất kỳ tự nhập</summary>
public sealed record PaperChoice(string Name, double W, double H, bool Portrait, bool Custom = false)
{
    public string Text => Custom ? Name : Name + " " + (Portrait ? "dọc" : "ngang");
}
