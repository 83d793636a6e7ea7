using System;
using Autodesk.Revit.DB;
using BelsaVia;
using FenmeRia;
using RevitNameSpaceUT;
using xUtiltiesLibrary.Forms;

namespace SymbolManager
{
    /// <summary>
    /// Gives every counted sprinkler its legend row's symbol: the row's image as the sprinkler's
    /// "Image", and its orientation and connection in "Orientation/Connection", which the legend
    /// schedule sorts by. Sprinklers without those parameters are logged and skipped.
    /// </summary>
    public class applySymbolsToRevit
    {
        public applySymbolsToRevit()
        {
            Document doc = RevitUT.revitInfo.doc;
            var xWindow = RevitUT.xWindow as xSymbolManager;
            double total = 0, count = 0;
            foreach (var ls in LegendItem.Sprinklers.Values) total += ls.Qty;

            using (var tx = new Transaction(doc, "Apply Sprinkler Symbols"))
            {
                tx.Start();
                foreach (var ls in LegendItem.Sprinklers.Values)
                {
                    if (ls.Qty == 0) continue;
                    ElementId imageId = ReviUtils.getImageTypeId(RevitUT.revitInfo.commandData, ls.ImageFilePath);
                    foreach (long id in ls.ElementIds)
                    {
                        Element sprinkler = doc.GetElement(GetElementId.createElementId(id));
                        if (sprinkler == null) continue;
                        Parameter image = sprinkler.LookupParameter("Image");
                        Parameter orientation = sprinkler.LookupParameter("Orientation/Connection");
                        if (image == null || orientation == null)
                            log.warn(log.eApp.SymbolManager, "applySymbolsToRevit: Image or Orientation/Connection parameter not found on element id=" + id);
                        image?.Set(imageId);
                        orientation?.Set(ls.sOrientation + "/" + ls.sConnectionType);
                        xWindow?.progress((int)(count++ / total * 100));
                    }
                }
                tx.Commit();
            }
            xWindow?.progress(-1);
            LegendItem.save();
        }
    }
}
