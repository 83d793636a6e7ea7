// Stand-in for reading an existing PDF with Atalasoft.PdfDoc: the document's custom information
// fields (PDFsharp reads the file), the repair options the callers pass, and the imaging start.
using System;
using PdfSharp.Pdf.IO;

namespace Atalasoft.PdfDoc
{
    public class PdfDocument
    {
        public PdfDocument(string path) : this(path, null) { }

        // PDFsharp repairs what it can read by itself; the options are kept for the callers only.
        public PdfDocument(string path, Repair.RepairOptions options)
        {
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            Metadata = new PdfMetadata(doc.Info);
        }

        public PdfMetadata Metadata { get; }
    }

    public class PdfMetadata
    {
        readonly PdfSharp.Pdf.PdfDocumentInformation info;

        internal PdfMetadata(PdfSharp.Pdf.PdfDocumentInformation info) { this.info = info; }

        // Null when the document has no field of that name.
        public string GetCustomField(string name)
        {
            string key = "/" + name;
            return info.Elements.ContainsKey(key) ? info.Elements.GetString(key) : null;
        }
    }
}

namespace Atalasoft.PdfDoc.Repair
{
    public class RepairOptions
    {
        public Generating.Validation.Severity MaximumAllowableSeverity { get; set; }
        public StructureRepairOptions StructureOptions { get; } = new StructureRepairOptions();
    }

    public class StructureRepairOptions
    {
        public bool ForceRebuildCrossReferenceTable { get; set; }
    }
}

namespace Atalasoft.PdfDoc.Generating.Validation
{
    // The callers only cast a number to it.
    public enum Severity
    {
    }
}

namespace Atalasoft.Imaging
{
    // The callers make and dispose one image to start the imaging library; nothing to start here.
    public class AtalaImage : IDisposable
    {
        public void Dispose() { }
    }
}

// Namespaces that the report files import while using none of their names.
namespace Atalasoft.PdfDoc.Text { public static class Names { } }
namespace Atalasoft.PdfDoc.Fonts { public static class Names { } }
namespace Atalasoft.PdfDoc.Objects { public static class Names { } }
namespace Atalasoft.PdfDoc.Documents { public static class Names { } }
namespace Atalasoft.PdfDoc.Generating.Composition { public static class Names { } }
