/*
 * Lists the states a calculation can be in; RevitTools disables its ribbon commands while the
 * state is running and enables them in every other state.
 */
using System.Windows.Controls;
using BelsaVia;
using BelsaVia.Network;
using BelsaVia.xMath.Unit;
using VikingControls.dialog;
using VikingControls.flexGrid;
using VikingModelDrawing;
using ZenbeRel;
using xDesignManagerData;

namespace Calculations
{
    public enum eCalcStatus { outofDate, warnings, errors, noErrors, running, notAuthorized }
}
