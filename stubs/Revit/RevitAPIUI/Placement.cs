// Stand-in for Revit's interactive placing of a family type: the user clicks where each instance
// goes (the document's "pick ... at=" lines) and presses Escape to end, which Revit reports as a
// cancelled operation.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            using (var placing = new Transaction(Document, "Place " + familySymbol.Name))
            {
                placing.Start();
                familySymbol.Activate();
                try
                {
                    // Each click places one; when the clicks run out the user has pressed Escape.
                    while (true)
                        Document.Create.NewFamilyInstance(Selection.PickPoint("Place " + familySymbol.Name), familySymbol, null, DB.Structure.StructuralType.NonStructural);
                }
                finally
                {
                    placing.Commit();
                }
            }
        }
    }
}
