/*
 * Names extraction outcomes; an unassigned value defaults to CANCELLED (zero).
 */
namespace DesignAreaExtraction
{
    public enum ExtractionResultType
    {
        CANCELLED = 0,
        COMPLETED = 1,
        UNENCLOSED_REGION = 2,
        PENDING = 3,
        EXCESSIVE_ELEMENTS = 4,
    }
}
