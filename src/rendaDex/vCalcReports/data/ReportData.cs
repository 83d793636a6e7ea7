/*
 * Declares an internal ReportData class with no members.
 */
namespace vCalcReports.data {
    internal class ReportData {
    }
}
