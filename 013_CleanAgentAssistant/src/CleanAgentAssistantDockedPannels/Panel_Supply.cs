using CleanAgentAssistant.helpers;
using System.Windows;
using System.Windows.Controls;
using CleanAgentAssistantProgressBar;
using System.Windows.Threading;
using Zenvizo;
using xDesignManagerData.table;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Security.RightsManagement;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using static configNameSpace.config.groups;
using static Zenvizo.appDIYINFO;
using Autodesk.Revit.DB;
using System.Windows.Controls;

namespace CleanAgentAssistantDockedPannels
{
    public partial class Panel_Supply : Page
    {
    }
}
