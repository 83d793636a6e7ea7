/*
 * Builds graphic overrides that paint surfaces with the document's solid fill pattern and draw
 * projection lines, both in the given color.
 */
using Autodesk.Revit.DB;
using System.Linq;

namespace TelmeZa
{
	public static class GetOGS19
    {
		public static OverrideGraphicSettings get_OGS(Document doc, Color color) {
            var ogs = new OverrideGraphicSettings();
            // First throws when the document has no solid fill pattern.
            var solidFill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().First(a => a.GetFillPattern().IsSolidFill);
            ogs.SetSurfaceForegroundPatternId(solidFill.Id);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetProjectionLineColor(color);
            return ogs;
        }
    }
}
