namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>What a layer group command does to its layers.</summary>
public enum LayerGroupAction
{
    On,
    Off,
    Freeze,
    Thaw,
    Lock,
    Unlock,
    Isolate,
    ShowAll,
}
