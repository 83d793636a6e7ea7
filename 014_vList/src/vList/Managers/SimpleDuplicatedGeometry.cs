using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComponentManager;
using ManagerServices;
using Manager_Entities;
using Manager_Functions;
using Material;
using Newtonsoft.Json.Linq;
using Penetration_Manager;
using SpoolParameterManager;
using Supports_Manager;
using vList.Creators.Connectors.Creators;
using vList.Managers;
using vList.RevitObjects;
using vListUIManagers.Managers;
using DalsaVia;
using BelsaVia;
using BelsaVia.Network;
using VikingControls;
using ZenbeRel;
using vList;
using DorsaNor;
using BelsaVia.RevitFunctions;

namespace vList.Managers
{
    /// <summary>
    /// Keeps a duplicated geometry and its extracted form together so both can be passed and stored
    /// as one value.
    /// </summary>
    public struct SimpleDuplicatedGeometry
    {
        public DuplicatedGeometry dg;
        public ExtractedGeometry eg;
    }
}
