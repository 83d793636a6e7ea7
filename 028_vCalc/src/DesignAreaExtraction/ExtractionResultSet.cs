/*
 * Holds one extraction's region, area, the sprinklers inside it and its outcome, starting at
 * PENDING.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DesignAreaExtraction {
    public class ExtractionResultSet {
        public List<Element> sprinklers = new List<Element>();
        public Element filled_region;
        public double area;
        public ExtractionResultType result_type = ExtractionResultType.PENDING;
    }
}
