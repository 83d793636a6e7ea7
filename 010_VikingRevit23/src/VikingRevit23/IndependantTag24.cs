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
            foreach (ElementId item in t.GetTaggedLocalElementIds())
            {
                if (item != null && item.Value >= 0)
                    list.Add(item);
            }
            // Host and linked parts of each reference are added separately, and only when strictly
            // positive.
            foreach (LinkElementId item2 in t.GetTaggedElementIds())
            {
                if (item2.HostElementId.Value > 0)
                    list.Add(item2.HostElementId);
                if (item2.LinkedElementId.Value > 0)
                    list.Add(item2.LinkedElementId);
            }
            // A local element can also come back through the link list, so duplicates are dropped
            // before returning.
            return list.Distinct().ToList();
        }
    }
}
