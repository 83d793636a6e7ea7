namespace ZaldeTia.UtilitiesLibrary.xTagSlope;
public enum SlopeTagType
{
    /// <summary> e.g. "1/2" in/10ft" </summary>
    INCH_PER_TEN_HALF_ACC,
    /// <summary>
    /// Same unit as the first member but rounded to a quarter inch; the next member rounds to an
    /// eighth.
    /// </summary>
    INCH_PER_TEN_QUARTER_ACC,
    INCH_PER_TEN_EIGHTH_ACC,
    /// <summary> e.g. "20 mm/m" or "2%" if using slope percentage </summary>
    MM_PER_METER
}
