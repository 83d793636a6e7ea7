/*
 * Two enums: outlet type values, with none and not-set markers, and pipe processing states from
 * created to done.
 */
namespace RevitTraceInterface
{
    public enum eOutletTypes
    {
        NO_OUTLET,
        NOT_SET,
        POL,
        GOL,
        ISP,
        MECHTEE
    }
    public enum ePipeProcessingState
    {
        CREATED,
        HIGHLIGHTED,
        PROCESSING,
        PROCESSED,
        CANCELED,
        DONE,
    }
}
