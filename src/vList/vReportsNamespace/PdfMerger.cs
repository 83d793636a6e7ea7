/*
 * Merge always throws, so any attempt to merge PDFs here fails with an exception.
 */
using System;

namespace vReportsNamespace
{
    public static class PdfMerger
    {
        public static string Merge(string[] pdfPaths)
        {
            throw new Exception("pdf merging is not supported in viking_vlist, only vlise.exe bc licensing requires an exe");
        }
    }
}
