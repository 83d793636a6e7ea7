namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kind of a single traverse.</summary>
public enum TraverseType
{
    /// <summary>Between known points with closing azimuths.</summary>
    Connecting,
    /// <summary>Back to its start.</summary>
    Closed,
    /// <summary>To a known point without a closing azimuth.</summary>
    ConnectingNoEndAzimuth,
    /// <summary>Open at its end.</summary>
    KhongChat,
    ThuanNghich = Connecting,
    ThanhPhan = Closed,
    UocLuongPhuongVi = ConnectingNoEndAzimuth,
}
