/*
 * Base class that gives bulk operations a shared UnDo manager and a static event, which they raise
 * with an action name such as "bulkchange".
 */
namespace vListData;
public class UtilityFunctions {

    public static UnDo manager { get; set; } = new UnDo();

    public delegate void utilityFunctionsDelegate(string action);
    public static event utilityFunctionsDelegate events;

    internal static void utilityFunctionsEvent(string action) {
        events?.Invoke(action);
    }
}
