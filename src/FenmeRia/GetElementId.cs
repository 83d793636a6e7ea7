/*
 * Extension helpers that convert between ElementId and numeric ids, logging a warning and
 * returning 0 or null when the Revit call throws, plus a lookup of dependent elements.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaVia;

namespace FenmeRia
{
    public static class GetElementId
    {
        /// <summary>
        /// Returns the long element id for an element.
        /// </summary>
        public static long getElementId(this ElementId id)
        {
            try
            {
                return id.Value;
            }
            catch (Exception ex)
            {
                // A failure yields 0 instead of an exception, so callers get 0 for an id that
                // could not be read.
                log.warn(log.eApp.adeskApi, "getElementId " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns an element id for an element id integer.
        /// </summary>
        public static ElementId createElementId(int id)
        {
            try
            {
                // The int is widened to long before the id is constructed.
                return new ElementId((long)id);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.adeskApi, "createElementId " + ex.Message);
                return null;
            }
        }
        public static ElementId createElementId(this long id)
        {
            try
            {
                return new ElementId(id);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.adeskApi, "createElementId " + ex.Message);
                return null;
            }
        }

        public static List<ElementId> getDependentElements(Element e)
        {
            // A null filter asks Revit for all dependent elements, without filtering.
            return e.GetDependentElements(null).ToList();
        }

    }
}
