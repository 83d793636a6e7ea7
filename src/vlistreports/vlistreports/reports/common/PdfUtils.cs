/*
 * Registers images and fonts as resources of Atalasoft generated PDF documents and relays render
 * progress to listeners through the static Event. The logo is stored under the fixed name in
 * logoName, and its pixel size is kept in logoWidth and logoHeight for later layout. Hanger images
 * are keyed by their file path. Font resource names are cached across documents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.ResourceHandling;
using BelsaVia;

namespace vListReports.reports.common
{

  public static class PdfUtils
  {
    private static readonly Dictionary<string, string> fontNameToResourceName = new Dictionary<string, string>();
    public static double logoWidth = 0;
    public static double logoHeight = 0;
    public static string logoName = "logo";
    public delegate void reportDelegate(string action, string msg);
    public static event reportDelegate Event;

    public static void SetLogo(PdfGeneratedDocument pdf, byte[] img)
    {

      try
      {
        // The image is decoded before the null check, so a null array throws here and reaches the
        // catch.
        System.Drawing.Image tstimage = System.Drawing.Image.FromStream(new MemoryStream(img));

        if (img != null)
        {
          // Only the first logo is added to a given document. A later call takes its size from the
          // new image and then disposes that image.
          bool added = !pdf.Resources.Images.Contains(logoName);
          if (added)
          {
            pdf.Resources.Images.AddImage(logoName, tstimage);
          }

          logoWidth = tstimage.Width;
          logoHeight = tstimage.Height;
          if (!added) tstimage.Dispose();
        }
      }
      catch
      {
        // A logoWidth of 0 marks that no usable logo was loaded. logoHeight is left unchanged.
        logoWidth = 0;
      }
    }

    public static string GetResourceName(string fontName, GlobalResources resources)
    {
      // The cache is shared by all documents; a cached name is reused only when the given
      // resources already hold that font.
      string resourceName; if (fontNameToResourceName.TryGetValue(fontName, out resourceName) && resources.Fonts.Contains(resourceName)) return resourceName;
      // A name that is new to these resources replaces the cached entry for this font.
      resourceName = resources.Fonts.AddFromFontName(fontName);
      fontNameToResourceName[fontName] = resourceName;
      return resourceName;
    }

    internal static void SetHanger(PdfGeneratedDocument pdf, string pngPath)
    {
      try
      {
        // Each guard, and any load error, returns silently without adding a resource.
        if (pdf == null) return;
        if (string.IsNullOrEmpty(pngPath)) return;
        if (!File.Exists(pngPath)) return;
        if (pdf.Resources.Images.Contains(pngPath))
        {
          return;
        }
        System.Drawing.Image image = System.Drawing.Image.FromFile(pngPath);
        if (image != null)
        {
          pdf.Resources.Images.AddImage(pngPath, image);
        }
      }
      catch
      {
      }
    }

    public static void progressHandler(object sender, RenderProgressEventArgs e = null)
    {
      try
      {
        // Without event args, the sender itself is the message text. With them the message reads,
        // for example, "Page 3 of 10".
        var msg = (e == null) ? (string)sender : "Page " + e.Progress + " of " + e.Total;
        Event?.Invoke("progress", msg);
      }
      catch
      {
      }

    }



  }

}
