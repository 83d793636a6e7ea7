/*
 * Each call returns a fresh array of wrapping column indexes; 10 is the full pipe table's
 * Components column.
 */
using Atalasoft.PdfDoc.Generating;

namespace vReportsNamespace
{
    static class PipeReportColumnHelper
    {
        internal static int[] GetSimpleWrappedColumnIndexes()
        {
            return new[] { 7 };
        }

        internal static int[] GetFullWrappedColumnIndexes()
        {
            return new[] { 10 };
        }
    }
}
