/*
 * Holds the title string that FrameTopics passes to the frame-and-grid help topic.
 */
namespace DraneVik.Plugin.Features.Survey;

/// <summary>Hướng dẫn từng bước cho cửa sổ Lưới &amp; khung.</summary>
public static partial class SurveyGuide
{
    public const string FrameTopic = "Lưới & khung bản đồ để in: cửa sổ từng bước";
}
