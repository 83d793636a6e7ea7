/*
 * Small helpers that turn an ElementId into a number, build one from an int, and list an element's
 * dependent elements.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace TelmeZa
{
	public static class GetElementId19
    {

		public static long getElementId(ElementId id) {
            return id.IntegerValue;
        }

		public static ElementId createElementId(int id) {
            return new ElementId(id);
        }

		public static List<ElementId> getDependentElements(Element e) {
            // A null filter applies no filtering.
            return e.GetDependentElements(null).ToList();
        }

    }
}
