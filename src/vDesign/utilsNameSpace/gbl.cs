/*
 * Holds a shared, writable array of seven family category names.
 */
namespace utilsNameSpace
{
    public static class gbl
    {
        public static string[] families = new[] { "Standard Coverage - Standard Response", "Standard Coverage - Quick Response", "Extended Coverage", "Storage", "Special", "Residential", "Dry Barrel" };
    }
}
