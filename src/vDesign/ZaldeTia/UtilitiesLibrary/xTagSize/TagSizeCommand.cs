using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;
using RevitUtilsNameSpace;
using utilsNameSpace;
using ZenbeRel;

namespace ZaldeTia.UtilitiesLibrary.xTagSize
{
    /// <summary>
    /// Sets the base text size of the chosen tag family: the family is opened for editing, each of
    /// its text (label) types gets TagSizeOptions.TextSize, and the family is loaded back into the
    /// project, where every tag of that family then shows the new size.
    /// </summary>
    public static class TagSizeCommand
    {
        /// <summary>Returns 0 when the family was changed and 1 when there was nothing to change or it failed.</summary>
        public static int Process(UIApplication uiapp)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            FamilySymbol tag = TagSizeOptions.TagFamily;
            if (tag == null || !tag.IsValidObject)
            {
                new msgBox(res.Str("Select a tag type first."));
                return 1;
            }

            Document familyDoc = null;
            try
            {
                familyDoc = doc.EditFamily(tag.Family);
                var textTypes = new FilteredElementCollector(familyDoc).OfClass(typeof(TextElementType)).ToList();
                if (textTypes.Count == 0)
                {
                    new msgBox(string.Format(res.Str("The tag family {0} has no text to resize."), tag.FamilyName));
                    return 1;
                }
                using (Transaction t = new Transaction(familyDoc, "Tag Size"))
                {
                    t.Start();
                    // The size is given in inches; Revit keeps text sizes in feet.
                    foreach (Element textType in textTypes)
                        textType.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(TagSizeOptions.TextSize / 12.0);
                    t.Commit();
                }
                familyDoc.LoadFamily(doc, new FamilyOption());
                return 0;
            }
            catch (Exception e)
            {
                log.warn(log.eApp.UtilitiesLibrary, "TagSizeCommand: " + e.Message);
                new msgBox(res.Str("The tag size could not be changed.") + Environment.NewLine + e.Message);
                return 1;
            }
            finally
            {
                familyDoc?.Close(false);
            }
        }
    }
}
