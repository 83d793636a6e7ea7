using System;
using System.Collections.Generic;
using System.IO;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling;
using BelsaVia;
using Image = System.Drawing.Image;
namespace vReportsNamespace
{
    /// <summary>
    /// Static helpers that register images and fonts as resources on a generated PDF and pull
    /// embedded list data back out of a PDF.
    /// </summary>
    static class PdfUtils
    {
        /// <summary>
        /// Cache for the current document's resources, so a font name maps to the resource name added
        /// the first time it was seen.
        /// </summary>
        static readonly Dictionary<string, string> fontNameToResourceName = new Dictionary<string, string>();
        static GlobalResources cachedResources;

        public static double logoWidth = 0;
        public static double logoHeight = 0;
        public static string logoName = "logo";
        /// <summary>
        /// Records the logo's pixel size for layout; on any failure logoWidth is reset to 0 so
        /// callers can treat the logo as absent.
        /// </summary>
        public static void SetLogo(PdfGeneratedDocument pdf, byte [] img)
        {
            try
            {
                var image = Image.FromStream(new MemoryStream(img));
                if (img != null)
                    pdf.Resources.Images.AddImage(logoName, image);
                logoWidth = image.Width;
                logoHeight = image.Height;
            }
            catch
            {
                logoWidth = 0;
            }
        }


        public static string GetResourceName(string fontName, GlobalResources resources)
        {
            string resourceName;
            if (!ReferenceEquals(cachedResources, resources))
            {
                fontNameToResourceName.Clear();
                cachedResources = resources;
            }
            if (fontNameToResourceName.TryGetValue(fontName, out resourceName))
                return resourceName;

            // Only reached on a cache miss, so each font name is added to the resources once per
            // document.
            resourceName = resources.Fonts.AddFromFontName(fontName);
            fontNameToResourceName.Add(fontName, resourceName);
            return resourceName;
        }

        /// <summary>
        /// The file path itself is used as the image resource name, so callers look the image up by
        /// the same path.
        /// </summary>
        internal static void SetHanger(PdfGeneratedDocument pdf, string v)
        {
            try
            {
                var image = Image.FromFile(v);
                if (image != null)
                    pdf.Resources.Images.AddImage(v, image);
            }
            catch
            {
                // A missing or unreadable hanger image leaves the logo state untouched.
            }

        }

        /// <summary>
        /// Returns 0 and swaps pdfName for the written .vlist path on success; returns 1 and leaves
        /// pdfName unchanged when the PDF has no "vList" field.
        /// </summary>
        public static int extractVlist(ref string pdfName)
        {
            FileInfo fi = new FileInfo(pdfName);

            // must be open vlist pdf.
            // replace with vlist data    
            string vlistName = pdfName.Substring(0, pdfName.Length - fi.Extension.Length) + ".vlist"; ;

            PdfDocument pdfVikingDoc = new PdfDocument(pdfName);
            var vListValue = pdfVikingDoc.Metadata.GetCustomField("vList");
            if (vListValue == null)
            {
                log.fatal(log.eApp.currentApp, "Failed to open PDF. The PDF must be created by vList.", true);
                return 1;
            }
            else
            {
                // The custom field holds the list file as Base64; malformed text throws
                // FormatException here.
                var bytes = Convert.FromBase64String(vListValue);
                File.WriteAllBytes(vlistName, bytes);
                pdfName = vlistName;

            }
            return 0;
        }


    }
}
