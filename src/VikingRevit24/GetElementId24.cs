/*
 * Converts between Revit element ids and long values, falling back to the IntegerValue property
 * through reflection when reading Value throws, and returning 0 if that property is missing.
 */
using System.Reflection;
using Autodesk.Revit.DB;

namespace VikingRevit24
{
    public static class GetElementId24
    {
        public static long getElementId(ElementId id)
        {
            try
            {
                return id.Value;
            }
            catch
            {
                PropertyInfo propertyInfo = typeof(ElementId).GetProperty("IntegerValue");
                if (propertyInfo != null)
                {
                    return (int)propertyInfo.GetValue(id);
                }
                return 0;
            }
        }

        public static ElementId createElementId(long id)
        {
            return new ElementId(id);
        }
    }
}
