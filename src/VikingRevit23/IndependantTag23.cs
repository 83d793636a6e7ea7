using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace VikingRevit23
{
    public static class IndependantTag23
    {
        /// <summary>
        /// Retrieves a list of unique ElementIds representing the elements that are tagged by the specified IndependentTag.
        /// This method supports both local and linked elements.
        /// </summary>
        public static List<ElementId> get_TaggedElementIds(IndependentTag t)
        {
            List<ElementId> _ids = new List<ElementId>();

            // Add local tagged element ids.
            foreach (ElementId _id in t.GetTaggedLocalElementIds())
            {
                // Null ids and negative ids are skipped here.
                if (_id != null && _id.IntegerValue >= 0)
                    _ids.Add(_id);
            }

            // Add linked element ids.
            foreach (LinkElementId linkId in t.GetTaggedElementIds())
            {
                // HostElementId and LinkedElementId are checked separately, so a link entry can
                // add both, one or neither.
                if (linkId.HostElementId.IntegerValue > 0)
                    _ids.Add(linkId.HostElementId);
                if (linkId.LinkedElementId.IntegerValue > 0)
                    _ids.Add(linkId.LinkedElementId);
            }

            // Distinct relies on ElementId equality by value, so an id reported both as a local id
            // and as a link's host id appears once.
            return _ids.Distinct().ToList();
        }
    }
}
