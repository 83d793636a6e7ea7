/*
 * Gathers every element id a Revit tag points at into one list, taking its local tagged ids and
 * both the host and linked ids of each link reference, then removing duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace VikingRevit23
{
    public static class IndependantTag24
    {
        public static List<ElementId> get_TaggedElementIds(IndependentTag t)
        {
            List<ElementId> list = new List<ElementId>();
            foreach (ElementId id in t.GetTaggedLocalElementIds())
            {
                // Zero passes this check, while the link ids below must be positive.
                if (id != null && id.Value >= 0)
                    list.Add(id);
            }
            foreach (LinkElementId linkId in t.GetTaggedElementIds())
            {
                if (linkId.HostElementId.Value > 0)
                    list.Add(linkId.HostElementId);
                if (linkId.LinkedElementId.Value > 0)
                    list.Add(linkId.LinkedElementId);
            }
            return list.Distinct().ToList();
        }
    }
}
