namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>A problem found in the analysis samples: the sheet line (0 when it belongs to no line),
/// the message, and whether it is an error (the sample is not used) or only a warning.</summary>
public sealed record SampleProblem(int Line, string Message, bool Error)
{
    public override string ToString() => Line > 0 ? $"dòng {Line}: {Message}" : Message;
}
