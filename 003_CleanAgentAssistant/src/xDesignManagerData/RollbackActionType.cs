/*
 * Defines the three kinds of rollback action: undo, delete and create. UNDO is first, so it is the
 * default value 0.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using static BelsaVia.log;
using VikingReports;
using static Calculations.calculations;
using Calculations;
using BelsaVia.helpers;

namespace xDesignManagerData
{
    public enum RollbackActionType { UNDO, DELETE, CREATE }
}
