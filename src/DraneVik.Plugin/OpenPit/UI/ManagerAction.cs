/*
 * What the section-set manager dialog was closed for; SectionSetCommands carries it out.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum ManagerAction
{
    Close,
    Surfaces,
    NewAxis,
    DrawSections,
    PlanOnSection,
    Volume,
    Guide,
    NewLoose,
    RenameSet,
    DeleteSet,
    EditSet,
    ZoomLine,
    AddLine,
    DeleteLine,
    RenameLine,
    Renumber,
    Reverse,
    UpdateStale,
    ZoomSections,
    ParamTable
}
