namespace DraneVik.Plugin.Features.Geology;

public static partial class GeologySectionService
{
}
