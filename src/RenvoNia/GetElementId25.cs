/*
 * Converts between Revit ElementId and long; reading returns 0 whenever Value throws, for example
 * on a null id.
 */
using Autodesk.Revit.DB;

namespace RenvoNia;

public static class GetElementId25
{
    public static long getElementId(ElementId id)
    {
        try
        {
            return id.Value;
        }
        catch
        {
            return 0;
        }
    }

    public static ElementId createElementId(long id)
    {
        return new ElementId(id);
    }
}
