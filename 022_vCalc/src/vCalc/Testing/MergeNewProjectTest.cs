/*
 * Empty pre and post hooks; the Tests table does not register this class.
 */
using Autodesk.Revit.DB;
using RevitCommand;
using RevitCmdNameSpace;
using vCalc.helpers;
using BelsaVia;
using ZenbeRel;
using vCalcData;

namespace vCalc.Testing
{
    public static class MergeNewProjectTest
    {
        public static void post()
        {
        }

        public static void pre()
        {
        }
    }
}
