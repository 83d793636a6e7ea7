/*
 * Turns each selected screenshot row into its own "Pictures" page. The base64 image is decoded,
 * its name is drawn as a heading, and the picture is scaled to fit below it, centered horizontally
 * and registered with the document layout as an image resource. Rows that are unselected, empty,
 * undecodable or zero-sized are skipped, and any exception only drops that row.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;

namespace vReportsNamespace
{
    internal sealed class PicturesReport : CalcPdfLayoutPage
    {
        internal PicturesReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            vCalcDataReports.table.vikingScreenshots.read();
            if (vCalcDataReports.table.vikingScreenshots.dt == null || vCalcDataReports.table.vikingScreenshots.dt.Rows.Count == 0)
            {
                return;
            }

            int pageIndex = 0;
            foreach (DataRow row in vCalcDataReports.table.vikingScreenshots.dt.Rows)
            {
                // selected must convert to a number; a value of 0 skips the row.
                if (Convert.ToInt64(row["selected"]) == 0)
                {
                    continue;
                }

                string imageText = Convert.ToString(row["image"]);
                if (string.IsNullOrWhiteSpace(imageText))
                {
                    continue;
                }

                try
                {
                    // The decoded bytes serve twice: Image supplies the pixel size for layout, and
                    // the same bytes are registered as the resource.
                    byte[] imgBytes = Convert.FromBase64String(imageText);
                    using (MemoryStream ms = new MemoryStream(imgBytes))
                    using (Image img = Image.FromStream(ms))
                    {
                        if (img.Width <= 0 || img.Height <= 0)
                        {
                            continue;
                        }

                        double y;
                        PdfGeneratedPage page = BeginPage("Pictures", false, out y);

                        string title = Convert.ToString(row["name"]);
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            DrawSectionHeading(page, y, title);
                            y -= Math.Max(docLayout.Header2FontSize + 6, 16);
                        }

                        double w = contentWidth;
                        // The available height runs from y down to 20 units above the bottom
                        // margin.
                        double h = y - (BottomMargin + 20);
                        if (w <= 0 || h <= 0)
                        {
                            // The page is still closed here even though nothing was drawn on it.
                            EndPage(page);
                            continue;
                        }

                        // The picture is fitted whole with its aspect ratio kept and capped at
                        // 1.0, so it is never enlarged. For example, a 1000x500 image in 500 by
                        // 700 gives min(0.5, 1.4) = 0.5 and is drawn at 500x250.
                        double scale = Math.Min(w / img.Width, h / img.Height);
                        scale = Math.Min(scale, 1.0);

                        double drawWidth = img.Width * scale;
                        double drawHeight = img.Height * scale;
                        double x = LeftMargin + ((contentWidth - drawWidth) / 2.0);
                        // The bounds start drawHeight below y, so the picture sits directly under
                        // the heading.
                        double top = y - drawHeight;

                        // pageIndex advances only after a picture has been placed, giving keys
                        // Screenshot_0, Screenshot_1 and so on.
                        string resourceKey = docLayout.AddImageResource("Screenshot_" + pageIndex.ToString(), imgBytes);

                        page.DrawingList.Add(new PdfImageShape(resourceKey, new PdfBounds(x, top, drawWidth, drawHeight)));
                        EndPage(page);
                        pageIndex++;
                    }
                }
                catch
                {
                    // Skip invalid screenshot entries.
                }
            }
        }
    }
}
