/*
 * Declares an internal ReportData class whose only member is an empty parameterless constructor.
 */
namespace vCalcReports.data {
    internal class ReportData {
        public ReportData() { }
    }
}
