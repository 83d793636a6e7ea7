namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>How a design surface joins the terrain; the order follows the dialog lists.</summary>
public enum ComposeMode
{
    /// <summary>Keep the lower surface (pit).</summary>
    Cut,
    /// <summary>Keep the higher surface (dump).</summary>
    Fill,
    /// <summary>The design replaces the terrain inside its own area.</summary>
    Both,
    /// <summary>Folding bench levels upward: the upper envelope.</summary>
    Envelope = Fill,
    /// <summary>Folding bench levels downward: the lower surface.</summary>
    Subtractive = Cut,
}
