/*
 * Immutable description of one lesson step: its command, instruction and hint texts, reference
 * topic, and citation.
 */
namespace DraneVik.Plugin.Features.Learning.Logic;

public sealed record LessonStep(
    string Key,
    string Title,
    string Command,
    string Instruction,
    string DialogHint = "",
    string RefTopic = "",
    int RefStep = -1,
    string Cite = "",
    bool Optional = false);
