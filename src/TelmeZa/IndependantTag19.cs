/*
 * Collects the ids an IndependentTag points at, from its local tagged id and from the linked and
 * host parts of its tagged link id, without duplicates.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace TelmeZa
{
	public static class IndependantTag19
    {

		public static List<ElementId> get_TaggedElementIds(IndependentTag t) {
            var result = new List<ElementId>();
            // Ids of zero or less are skipped, so an invalid id such as -1 never reaches the
            // result.
            if (t.TaggedLocalElementId != null && t.TaggedLocalElementId.IntegerValue > 0) {
                result.Add(t.TaggedLocalElementId);
            }
            if (t.TaggedElementId != null) {
                if (t.TaggedElementId.LinkedElementId != null && t.TaggedElementId.LinkedElementId.IntegerValue > 0)
                    result.Add(t.TaggedElementId.LinkedElementId);
                if (t.TaggedElementId.HostElementId != null && t.TaggedElementId.HostElementId.IntegerValue > 0)
                    result.Add(t.TaggedElementId.HostElementId);
            }
            // Distinct drops a repeated id, for example when the local and host ids are the same.
            return result.Distinct().ToList();
        }

    }
}
