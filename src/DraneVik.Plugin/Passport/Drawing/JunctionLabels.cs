/*
 * Groups the four label strings shown for one junction on a sheet.
 */
namespace DraneVik.Plugin.Features.Passport.Drawing
{
    public sealed record JunctionLabels(string OldName, string NewName, string SetCode, string SheetNo);
}
