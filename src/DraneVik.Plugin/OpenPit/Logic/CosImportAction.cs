namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>What an imported spot height does to the drawing.</summary>
public enum CosImportAction
{
    Insert,
    UpdateZ,
    Skip,
}
