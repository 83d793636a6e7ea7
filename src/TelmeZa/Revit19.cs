/*
 * Returns the id of an image type for a file path, reusing one whose Path matches exactly or else
 * creating one.
 */
using Autodesk.Revit.DB;

namespace TelmeZa
{
	public static class Revit19
    {

		public static ElementId getImageTypeId(Document doc, string imageFilePath) {
            ImageType t = null;
            foreach (ImageType it in new FilteredElementCollector(doc).OfClass(typeof(ImageType))) {
                if (it.Path == imageFilePath) {
                    t = it; break;
                }
            }
            if (t == null) {
                // Creating adds an element, so the document needs an open transaction.
                t = ImageType.Create(doc, imageFilePath);
            }
            return t.Id;
        }

    }
}
