using System.Collections.Generic;

namespace FenmeRia
{
    /// <summary>
    /// Desktop stub for element id handling — element ids are not available outside Revit.
    /// </summary>
    public static class GetElementId
    {
        /// <summary>
        /// Always returns 0 whatever is passed, so callers must not treat 0 as a real element.
        /// </summary>
        public static long getElementId(object id)
        {
            return 0;
        }

        public static long createElementId(int id) => 0;
        public static long createElementId(long id) => 0;

        /// <summary>
        /// Returns null rather than an empty list; callers that iterate must check for null first.
        /// </summary>
        public static List<long> getDependentElements(object e)
        {
            // Desktop stub — dependent element resolution requires an active Revit instance.
            return null;
        }
    }
}
