/*
 * Lists the result codes a design area extraction can report, including cancellation and
 * unenclosed regions.
 */
namespace DesignAreaExtraction {
#region Results - protocol return codes
    public enum ExtractionResultType { CANCELLED, COMPLETED, UNENCLOSED_REGION, PENDING, EXCESSIVE_ELEMENTS }
#endregion
}
