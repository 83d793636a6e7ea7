/*
 * What the monitoring dialog was closed to do.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public enum MonitorAction
{
    Close,
    Insert
}
