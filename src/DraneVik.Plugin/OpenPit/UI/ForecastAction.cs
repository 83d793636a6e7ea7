/*
 * What the forecast dialog was closed for besides closing.
 */
namespace DraneVik.Plugin.Features.OpenPit.UI;

public enum ForecastAction
{
    Delete,
    Insert
}
