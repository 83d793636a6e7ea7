/*
 * Shared base for bulk operations. utilityFunctionsEvent passes an action name such as bulkchange
 * to any subscribers of the static events field, and does nothing when there are none.
 */
namespace vListData
{
    public class UtilityFunctions
    {
        public delegate void utilityFunctionsDelegate(string action);

        public static event utilityFunctionsDelegate events;

        public static UnDo manager { get; set; } = new UnDo();

        //===========
        internal static void utilityFunctionsEvent(string action)
        {
            events?.Invoke(action);
        }
    }
}
