using Autodesk.Revit.DB;

namespace DalmeTec;

public static class GetElementId26
{
    /// <summary>
    ///     Get the unique ID value of the passed ElementId.
    /// </summary>
    /// <param name="id">ElementId from which we want to return the unique ID.</param>
    /// <returns>The unique ID of the passed ElementId.</returns>
    public static long getElementId(ElementId id)
    {
        // Any exception thrown while reading the value, including a null id, is caught.
        try
        {
            return id.Value;
        }
        catch
        {
            // Zero is returned as the fallback, so callers cannot tell it apart from a real id of
            // zero.
            return 0;
        }
    }

    /// <summary>
    ///     This function returns an ElementId.
    ///     This type of function is required because no method to set the 'Value' exists.
    ///     No implicit conversion exists between 'long' and 'ElementId'.
    /// </summary>
    /// <param name="id">ID value for the ElementId to be created.</param>
    /// <returns>An ElementId with the ID value passed.</returns>
    public static ElementId createElementId(long id)
    {
        // The id is passed through unchanged with no range check.
        return new ElementId(id);
    }
}
