/*
 * Declares outlet kinds with explicit values 0 to 5, and pipe processing states numbered 0 to 5 in
 * declaration order.
 */
namespace RevitTraceInterface
{
    public enum eOutletTypes { NO_OUTLET = 0, NOT_SET = 1, POL = 2, GOL = 3, ISP = 4, MECHTEE = 5 };
    public enum ePipeProcessingState { CREATED, HIGHLIGHTED, PROCESSING, PROCESSED, CANCELED, DONE };
}
