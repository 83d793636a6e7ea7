/*
 * Returns the id of an image type for a file path. It reuses the first image type in the document
 * with a matching path and otherwise creates a linked one.
 */
namespace WelroBex
{
    using Autodesk.Revit.DB;

    using ADB = Autodesk.Revit.DB;

    public static class Revit21
    {
        public static ElementId getImageTypeId(Document doc, string imageFilePath)
        {
            var images = new FilteredElementCollector(doc).OfClass(typeof(ImageType));
            ImageType viewportImage = null;
            foreach (ImageType existingImType in images)
            {
                // Uses plain string equality, so a path differing only in case gets a new image
                // type.
                if (existingImType.Path == imageFilePath)
                {
                    viewportImage = existingImType;
                    break;
                }
            }
            if (viewportImage == null)
            {
                // Creating the image type changes the document, so a transaction must be open.
                var imgOption = new ImageTypeOptions(imageFilePath, false, ImageTypeSource.Link);
                imgOption.Resolution = 72;
                viewportImage = ImageType.Create(doc, imgOption);
            }
            return viewportImage.Id;
        }
    }
}
