namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>How the length down a shaft is measured.</summary>
public enum ShaftLengthMode
{
    TapeSteel,
    Edm,
}
