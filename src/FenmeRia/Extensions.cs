/*
 * Three static helpers for Revit documents: find or create an image type by file path, collect the
 * ids an independent tag refers to within its own document, and build graphic overrides that paint
 * surfaces with a solid fill and a given color. They share no state.
 */
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB.Electrical;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenmeRia;

public class ReviUtils {
    /// <summary>
    /// Scans every image type and reuses the first whose Path matches exactly. Otherwise it imports
    /// the file at resolution 72, which changes the document and so needs an open transaction.
    /// </summary>
    public static ElementId getImageTypeId(ExternalCommandData commandData, string imageFilePath)
    {
        Document doc = commandData.Application.ActiveUIDocument.Document;
        ImageType existingImageType = null;
        foreach (ImageType imageType in new FilteredElementCollector(doc).OfClass(typeof(ImageType))) {
            if (imageType.Path == imageFilePath) {
                existingImageType = imageType;
                break;
            }
        }
        if (existingImageType == null) {
            ImageTypeOptions imageTypeOptions = new ImageTypeOptions(imageFilePath, false, ImageTypeSource.Import);
            imageTypeOptions.Resolution = 72;
            existingImageType = ImageType.Create(doc, imageTypeOptions);
        }
        return existingImageType.Id;
    }
}

public class IndependantTagUtil {
    public static List<ElementId> get_TaggedLocalElementId(Document doc, IndependentTag t) {
        var ids = new List<ElementId>();
        foreach (
            ElementId i in t.GetTaggedLocalElementIds())
        {
            // Ids with negative values, such as the invalid id -1, are dropped.
            if(i != null && i.Value >= 0) ids.Add(i);
        }
        foreach (var i in t.GetTaggedElementIds())
        {
            // Host ids below one are skipped; a linked id names an element of the linked document, not of doc, so it is left out.
            if(i.HostElementId.Value > 0) ids.Add(i.HostElementId);
        }
        // Distinct drops an id gathered by both loops.
        return ids.Distinct().ToList();
    }
}

public class OGSUtil {
    public static OverrideGraphicSettings get_OGS(Document doc, Color color) {
        OverrideGraphicSettings ogs = new OverrideGraphicSettings();
        FilteredElementCollector collector = new FilteredElementCollector(doc);
        // First throws if the document holds no solid fill pattern.
        FillPatternElement solidFill = collector.OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().First(a => a.GetFillPattern().IsSolidFill);

        ogs.SetSurfaceForegroundPatternId(solidFill.Id);
        ogs.SetSurfaceForegroundPatternColor(color);
        ogs.SetProjectionLineColor(color);

        return ogs;
    }
}
