using CleanAgentAssistant.helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Zenvizo;
using static xDesignManagerData.table;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Security.RightsManagement;
using Autodesk.Revit.DB;
using System.Windows.Controls;

namespace CleanAgentAssistantDockedPannels
{
    public partial class Panel_Supply : Page
    {
    }
}
