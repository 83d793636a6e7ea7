using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Threading;
using static BelsaVia.log;
using System.IO;
using System.Windows.Forms;
using BelsaVia;
using FenmeRia;
using vListData;
using System.Linq;

namespace RevitCmdNameSpace
{
	/// <summary>
	/// Holds the host handles for the active session; the setter of commandData fills them all at
	/// once, so they stay in step.
	/// </summary>
	public class RevitInfo
	{
		private ExternalCommandData commandData_ = null;

		/// <summary>
		/// ExternalEvent.Create must be called from a valid Revit API context, so this object has
		/// to be built while a command or application event is running.
		/// </summary>
		public RevitInfo()
		{
			Handler = new vListRequestHandler();
			// External Event for sampling
			ExEvent = Autodesk.Revit.UI.ExternalEvent.Create(Handler);
		}
		public ExternalCommandData commandData
		{
			get => commandData_;
			// Assumes an active document is open; with no ActiveUIDocument the chained reads throw
			// before any handle is changed.
			set
			{
				commandData_ = value;
				uiapp       = value.Application;
				uidoc       = value.Application.ActiveUIDocument;
				doc         = value.Application.ActiveUIDocument.Document;
				app         = value.Application.Application;
			}
		}
		public UIApplication  uiapp         { get; set; }
		public UIDocument     uidoc         { get; set; }
		public Autodesk.Revit.DB.Document   doc           { get; set; }
		public Autodesk.Revit.ApplicationServices.Application app { get; set; }
		public vListRequestHandler Handler   { get; set; }
		public vListRequestHandler Handler2  { get; set; }
		public vListRequestHandler Handler3  { get; set; }
		public ExternalEvent       ExEvent   { get; set; }
		public ExternalEvent ExEvent2 { get; internal set; }
		public ExternalEvent ExEvent3 { get; internal set; }

		public Form currentForm { get; set; }

		public string projectPath { get; internal set; }

		/// <summary>
		/// An unsaved document has an empty PathName; under the /viewer command-line switch that
		/// case is named as a view-only project, otherwise an empty name comes back.
		/// </summary>
		public string getProjectName()
		{
			string docName = doc.PathName;
			string[] arguments = Environment.GetCommandLineArgs();
			if ( docName == "" )
			{
				if ( arguments.Contains ( "/viewer" ) ) return "view only project";
				return "";
			}
			else return Path.GetFileNameWithoutExtension ( doc.PathName );
		}

		public string getProjectPath()
		{
			return ProjectPath.getProjectPathHash(doc);
		}
	}

	/// <summary>
	/// One request carries up to five untyped arguments; each handler case decides which slots it
	/// reads and how to cast them.
	/// </summary>
	public class xRequestObject
	{
		public xRequestId requestId { get; set; }
		public string     reqName   { get; set; }
		public string     family    { get; set; }
		public string     typeName  { get; set; }
		public double     val1      { get; set; }
		public double     val2      { get; set; }
		public Object     obj1      { get; set; }
		/// <summary>
		/// obj2 and obj4 default to a boxed zero, but the constructor always overwrites them with
		/// the values passed in.
		/// </summary>
		public Object     obj2      { get; set; } = 0;
		public Object     obj3      { get; set; }
		public Object     obj4      { get; set; } = 0;
		public Object     obj5      { get; set; }

		// Parameterized Constructor for the class
		public xRequestObject ( xRequestId requestId, string reqName, Object obj1, Object obj2, Object obj3, Object obj4, Object obj5 )
		{
			this.requestId = requestId;
			this.reqName   = reqName;
			this.obj1      = obj1;
			this.obj2      = obj2;
			this.obj3      = obj3;
			this.obj4      = obj4;
			this.obj5      = obj5;
		}

		public bool checkedProject   { get; set; } = true;
		public bool checkedHydraulics{ get; set; } = true;
		public bool checkedBOM       { get; set; } = true;
		public bool checkedSpool     { get; set; } = true;
	}

	/// <summary>
	/// A single-slot mailbox: Make overwrites any request not yet taken, so only the newest request
	/// survives, and Take empties the slot so a request runs at most once.
	/// </summary>
	public class xRequest
	{
		private xRequestObject m_request;

		public xRequestObject Take()
		{
			// The exchange is atomic, so the UI thread posting and the Revit thread taking never
			// both see the same request.
			return Interlocked.Exchange ( ref m_request, null );
		}
		public void Make ( xRequestObject request )
		{
			Interlocked.Exchange ( ref m_request, request );
		}
	}

	/// <summary>
	/// Sample of request handler, illustrate usage of 
	/// Request and ExternalEvent in typical add-in scenario. 
	/// </summary>
	public class vListRequestHandler : IExternalEventHandler
	{
		// This has to stay like this because of the dll cleanup
		public static bool ProcessingRequest = false;

		/// <summary>
		/// This delegate type is not used by any code in this handler.
		/// </summary>
		private delegate void DoorOperation(FamilyInstance e);

		// A class to hold the data that is transfered to this class
		// contains all the methods that can be called in Revit through external events.
		// This class does not contain stuff that should be called by the ESC or threads (frmMain is blocked)
		private readonly xRequest m_request  = new xRequest();
		/// <summary>
		/// m_request2 is exposed through xRequest2, but Execute only ever takes from m_request.
		/// </summary>
		private readonly xRequest m_request2 = new xRequest();

		public xRequest xRequest
		{
			get { return m_request; }
		}
		public xRequest xRequest2
		{
			get { return m_request2; }
		}

		/// <summary>
		/// A public method to get external event name
		/// </summary>
		/// <returns>Name of this external event handler</returns>
		public String GetName()
		{
			return "vList";
		}

		/// <summary>
		/// A method that will be called by Revit before the access to API documents.
		/// If you don't want to make any Revit API call inside this method, just go ahead.
		/// If you want to do some Revit API calls, please start a Transaction by calling the
		/// TransactionManager.StartTransaction() method (assuming that TransactionManager is 
		/// a helper class to manage transactions). You have to ensure that all transactions
		/// to be committed or roll backed before exit this method.
		/// </summary>
		/// <param name="uiapp"></param>
		public void Execute ( UIApplication uiapp )
		{
			// Read the current request.
			xRequestObject request = m_request.Take();
			// The event can be raised with nothing queued, for example when a later Make replaced
			// a request that was already taken, so an empty slot is a no-op.
			if ( request == null ) { return; }

			try
			{
				// The flag is set for the length of the dispatch so other code can tell a request
				// is running; the finally block always clears it, even after an exception.
				ProcessingRequest = true;
				log.info ( eApp.VIEWER, "Request execute: " + request.requestId.ToString ( ) );

				// Make a request.
				switch (request.requestId)
				{
					// None returns early; the finally block still runs and clears the flag.
					case xRequestId.None:
						ProcessingRequest = false;
						return;
					case xRequestId.traceMapProcess:
						vListCommands.traceMapProcessActual ( );
						break;
					case xRequestId.goToDockedPanel:
						vListCommands.goToDockedPanelActual ( request.obj1 );
						break;  
					case xRequestId.showMe:
						vListCommands.showMeActual ( request.obj1, request.obj2, request.obj3, request.obj4 );
						break;
					case xRequestId.clearElementsCreateTags:
						vListCommands.clearElementsCreateTagsActual ( request.obj1, request.obj2 );
						break;
					case xRequestId.colorElements:
						vListCommands.colorElementsActual ( request.obj1, request.obj2, request.obj3, request.obj4, true );
						break;
					// clearElements calls the same routine with the same arguments as
					// colorElements; the two request ids behave identically here.
					case xRequestId.clearElements:
						vListCommands.colorElementsActual ( request.obj1, request.obj2, request.obj3, request.obj4, true );
						break;
					case xRequestId.placeHanger:
						vListCommands.processHangerPlacementActual ( request.obj1, request.obj2, request.obj3 );
						break;
					case xRequestId.pickHanger:
						vListCommands.manualPickHangerActual();
						break;
					case xRequestId.processStop:
						vListCommands.processStopActual ( request.obj1 );
						break;
					case xRequestId.ChangeNodeName:
						vListCommands.changeNodeNameActual( request.obj1);
						break;
					case xRequestId.colorListedPipes:
						vListCommands.showListedPipeActual( request.obj1);
						break;
					case xRequestId.tagRefresh:
						vListCommands.RefreshTagsActual();
						break;
				}
			}
			catch (Exception exl)
			{ 
				// A failing request is logged and the main window is shown and brought forward, so
				// the user is not left with the window hidden.
				BelsaVia.log.fatal ( eApp.VIEWER, exl.Message, true ); 
				if (DalsaVia.appInfo.CAAMainWindow != null)
				{
					DalsaVia.appInfo.CAAMainWindow.Visibility = System.Windows.Visibility.Visible;
					DalsaVia.appInfo.CAAMainWindow.Activate();
				}
			}
			finally 
			{ 
				ProcessingRequest = false;
			}
			// Logged only when the switch falls through; the None case returns earlier and logs no
			// completion.
			log.info ( eApp.VIEWER, "Request done: " + request.requestId.ToString ( ) );
		}
	}
}
