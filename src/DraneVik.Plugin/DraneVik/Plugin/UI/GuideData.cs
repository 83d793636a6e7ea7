namespace DraneVik.Plugin.UI
{
    /// <summary>Loại khối trong thẻ Hướng dẫn.</summary>
    public enum GuideKind { Heading, Paragraph, Step, Tip, Warn, Text = Paragraph, Warning = Warn, Command }

    /// <summary>Một khối trong bài hướng dẫn.</summary>
    public sealed record GuideBlock(GuideKind Kind, string Text, string? Command = null, string? Action = null);
}
