/*
 * Pairs a duplicated geometry with an extracted geometry as one value-type record with two public
 * fields.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using vList.Managers;
using DalsaVia;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using vList;
using DorsaNor;

namespace vList.Managers
{
    public struct SimpleDuplicatedGeometry
    {
        public DuplicatedGeometry dg;
        public ExtractedGeometry eg;
    }
}
