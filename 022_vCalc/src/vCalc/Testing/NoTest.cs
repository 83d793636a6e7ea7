/*
 * No-op hooks registered as Test00, the default current test, for which Tests.isTesting is false.
 */
using Autodesk.Revit.DB;
using ControlLib;
using vCalc.Managers;
using BelsaVia;
using ZenbeRel;
using vCalcData;

namespace vCalc.Testing
{
    public static class NoTest
    {
        public static void run(string title)
        {
        }

        public static void post(string key)
        {
        }

        public static void pre(string key)
        {
        }
    }
}
