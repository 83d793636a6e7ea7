namespace FenmeRia
{
    /// <summary>
    /// How a retained pipe length is rounded; the values key the rounding steps of the vList
    /// settings.
    /// </summary>
    public enum tLengthRetained
    {
        roundToNone,
        roundToNearestHalf,
        roundToNearestWhole
    }
}
