// The fonts that PDFsharp draws the text with. On Windows PDFsharp takes the named font (Calibri,
// Arial) from the Windows fonts; elsewhere every family falls back to a sans-serif face found among
// the system's fonts (DejaVu Sans or Liberation Sans), regular, bold, italic or both.
using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace Atalasoft.PdfDoc.Generating
{
    sealed class SystemFonts : IFontResolver
    {
        static readonly string[] folders = { "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/truetype/liberation", "/usr/share/fonts/liberation" };

        static readonly string[][] faces =
        {
            new[] { "DejaVuSans.ttf", "LiberationSans-Regular.ttf" },
            new[] { "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf" },
            new[] { "DejaVuSans-Oblique.ttf", "LiberationSans-Italic.ttf" },
            new[] { "DejaVuSans-BoldOblique.ttf", "LiberationSans-BoldItalic.ttf" },
        };

        static readonly object gate = new object();

        internal static void Install()
        {
            lock (gate)
            {
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                if (GlobalFontSettings.FallbackFontResolver == null)
                    GlobalFontSettings.FallbackFontResolver = new SystemFonts();
            }
        }

        static string Find(int face) =>
            faces[face].SelectMany(name => folders.Select(folder => Path.Combine(folder, name))).FirstOrDefault(File.Exists);

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            int face = (bold ? 1 : 0) + (italic ? 2 : 0);
            if (Find(face) != null)
                return new FontResolverInfo(face.ToString());
            if (Find(0) == null)
                throw new InvalidOperationException("No font to draw text with: install fonts-dejavu-core or fonts-liberation.");
            return new FontResolverInfo("0", bold, italic);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Find(int.Parse(faceName)));
    }
}
