/*
 * Merges whole PDF files into one, each file a bookmark, and reports per file: a file that is
 * missing, not a PDF or unreadable is left out and noted instead of stopping the merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf.IO;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Một tệp đưa vào ghép, với tên mục lục của nó.</summary>
public sealed record PdfMergeInput(string Path, string Bookmark);

/// <summary>Ghép có mục lục không, tiêu đề và tác giả của tệp ghép.</summary>
public sealed record PdfMergeOptions(bool Bookmarks, string Title, string Author);

public sealed record PdfMergeEntry(string Path, bool Ok, int Pages, string Message);

public sealed record PdfMergeReport(string Output, int TotalPages, IReadOnlyList<PdfMergeEntry> Entries);

public static class PdfMerger
{
    public static PdfMergeReport Merge(IReadOnlyList<PdfMergeInput> inputs, string output, PdfMergeOptions options,
        PdfPasswordProvider? passwordProvider)
    {
        var entries = new List<PdfMergeEntry>();
        var good = new List<PdfMergeInput>();
        foreach (PdfMergeInput input in inputs)
        {
            try
            {
                if (!LongPath.FileExists(input.Path)) { entries.Add(new(input.Path, false, 0, "không thấy tệp")); continue; }
                if (!PdfTools.LooksLikePdf(input.Path)) { entries.Add(new(input.Path, false, 0, "không phải tệp PDF")); continue; }
                using var doc = PdfTools.OpenImport(input.Path, passwordProvider);
                entries.Add(new(input.Path, true, doc.PageCount, ""));
                good.Add(input);
            }
            catch (Exception ex) { entries.Add(new(input.Path, false, 0, PdfTools.FailureReason(ex, input.Path))); }
        }
        PdfTools.Merge(good.Select(g => g.Path).ToList(), output,
            options.Bookmarks ? good.Select(g => g.Bookmark).ToList() : null,
            new PdfTools.DocInfo(options.Title, options.Author));
        return new PdfMergeReport(output, entries.Sum(e => e.Pages), entries);
    }
}
