/*
 * Three Revit external commands, each entered by Revit through Execute: one opens the main window
 * with the command data, one checks the vList licence and then runs the report, and one only shows
 * an informational message. All three catch any exception, copy its text into message and return
 * Failed, so Revit reports the error and the command ends cleanly.
 */
using System;
using System.Windows.Forms;
using BelsaVia;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;
using FenmeRia;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using vList;
using vListReports;

namespace RevitCmdNameSpace
{
	/// <summary>
	/// Manual transaction mode means Revit opens no transaction around this command, so any model
	/// change made inside must start its own.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class cmdOpenUi : IExternalCommand
	{
		public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				DalsaVia.appInfo.thisApp.ShowMainWindow(commandData);
				return Result.Succeeded;
			}
			catch (Exception exl)
			{
				message = exl.Message;
				return Result.Failed;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class cmdPrint : IExternalCommand
	{
		public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				// Authorization runs before isVListValid is read. If the flag is false, the report
				// never starts and the command returns Failed after the warning.
				BelsaVia.Network.License.authorizeAll(false);
				if (!BelsaVia.Network.License.isVListValid)
				{
					BelsaVia.MsgBox.Show("Reports are not authorized." +
						 "\n\nContact your Zenvizo sales representative for vList authorization." +
						 "\n\nIf you have been authorized, please make sure your internet connection is working, then restart ",
						 MessageBoxButtons.OK,
						 MessageBoxIcon.Warning);
					return Result.Failed;
				}

				vList.Report.run();
				return Result.Succeeded;
			}
			catch (Exception exl)
			{
				message = exl.Message;
				return Result.Failed;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class cmdCheckSystem : IExternalCommand
	{
		public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				BelsaVia.MsgBox.Show( "'trace' system and get all elements and compare to listed elements", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return Result.Succeeded;
			}
			catch (Exception exl)
			{
				message = exl.Message;
				return Result.Failed;
			}
		}
	}
}
