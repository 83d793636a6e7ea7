/*
 * Runs queued UI requests inside Revit's external-event context, holds the session's Revit
 * objects, and resizes hanger families to fit their pipes. RequestHandler takes the pending
 * RequestObject from its Request and switches on requestId to a RevitPL or RevitUT method. If that
 * method throws, it logs a one-line summary of the request's fields. RevitInfo reads the active
 * document through uiapp, so uiapp must be set before uidoc or doc is used. HangerResizeCommand
 * walks every pipe's dependent elements inside a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using BelsaVia;
using ZaldeTia;
using System.Windows.Forms;

using RevitNameSpaceGB;
using RevitNameSpacePL;
using RevitNameSpaceUT;
using DalsaVia;
using ZenbeRel;

namespace RevitCmdNameSpace {
	#region EXTERNALEVENTHANDLER
	/// <summary>
	/// Revit calls Execute when the paired ExternalEvent is raised, so the caller must put a
	/// request into m_request before raising it.
	/// </summary>
	public class RequestHandler : IExternalEventHandler {
		/// <summary>
		/// Readonly slot shared by the code that posts requests and Execute, which takes them; the
		/// instance itself never changes.
		/// </summary>
		private readonly Request m_request = new Request();
		public Request Request             {
			get { return m_request; }
		}
		public string GetName() {
			return "RevitNameSpacePL External Event";
		}
		public void Execute(UIApplication uiapp) {
			// A null result means nothing was posted; that is logged as a warning and Execute
			// returns without doing anything.
			RequestObject rq = this.Request.Take();
			if (rq == null) {
				log.warn(log.eApp.vDesign, "RequestHandler.Execute: Request.Take() returned null.");
				return;
			}

			try {
				switch(rq.requestId) {
					// None returns at once, with no log entry.
					case RequestId.None:
						return;
					// Both sprinkler cases call the same loader, and the bool argument is true
					// only for dry sprinklers.
					case RequestId.LoadSprinklerFamilies:
						RevitPL.loadSprinklerFamilyActual(rq.partNumber, false);
						break;
					case RequestId.LoadDrySprinklersFamilies:
						RevitPL.loadSprinklerFamilyActual(rq.partNumber, true);
						break;
					case RequestId.LoadEMEAStandaloneRFA:
						RevitPL.loadEMEAStandaloneRFAActual(rq.partNumber);
						break;
					case RequestId.LoadProductLibraryFamily:
						RevitPL.loadProductLibraryFamilyActual(rq.rfaName, rq.typeName, rq.partNumber, rq.product);
						break;
					case RequestId.LoadRelatedProductLibraryFamily:
						RevitPL.loadProducctLibraryZipFileActual(rq.rfaName, rq.product);
						break;
					case RequestId.GetServerInfo:
						RevitPL.getServerInfoActual();
						break;
					case RequestId.CenterSprinkler:
						RevitUT.centerSprinklerActual(rq.i0);
						break;
					case RequestId.CreatePipe:
				    	RevitUT.createPipeActual(rq.partNumber);
						break;
					case RequestId.CreatePipeEMEA:
				    	RevitUT.createPipeEMEAActual(rq.partNumber);
						break;
					case RequestId.CreatePipeManagerPipe:
						// obj0 is cast to the type that this case expects; the wrong type throws
						// InvalidCastException, which the catch below logs.
						RevitUT.createPipeManagerPipeActual((xUtiltiesLibrary.xPipeManager.UserPipeType)rq.obj0);
						break;
					case RequestId.CreateFlexManagerPipe:
						RevitUT.createFlexManagerPipeActual((ZaldeTia.UtilitiesLibrary.xFlexManager.FlexConfiguration)rq.obj0);
						break;
					case RequestId.ArmoverTool: {
						RevitUT.createArmoverActual(rq.arm_opt);
						break; }
					case RequestId.CutsNCouplingsTool: {
						RevitUT.createCutsNCouplingsActual(rq.cutsncouplings_opt);
						break; }
					case RequestId.RiserNippleTool:
						RevitUT.createRiserNippleActual(rq.d0);
						break;
					case RequestId.Layout:
						RevitUT.layoutActual();
						break;
					case RequestId.Flex2Sprinkler:
						RevitUT.flex2SprinklerActual();
						break;
					case RequestId.HealPipes:
						RevitUT.healPipesActual();
						break;
					case RequestId.PipesAtPeak:
						RevitUT.connectPipeAtPeakActual();
						break;
					case RequestId.DownstreamPipe:
						RevitUT.downstreamPipeActual();
						break;
					case RequestId.ChangeTagSize:
						RevitUT.changeTagSizeActual();
						break;
					case RequestId.TagPipeElevation:
						RevitUT.tagPipeElevationActual();
						break;
					case RequestId.TagPipeSlope:
						RevitUT.tagPipeSlopeActual();
						break;
					case RequestId.LayoutDraw:
						RevitUT.layoutDrawActual();
						break;
					case RequestId.LayoutRollBack:
						RevitUT.layoutRollBackActual();
						break;
					case RequestId.SymbolManagerCreatePng:
						RevitUT.symbolManagerCreatePngActual(rq.window, rq.str);
						break;
					case RequestId.SymbolManagerApplyToRevit:
						RevitUT.symbolManagerApplyToRevitActual();
						break;
					case RequestId.SymbolManagerRemoveAngledSprinklerAnnotation:
						// i0 becomes a flag: 1 gives true, and any other value gives false.
						RevitUT.symbolManagerRemoveAngledSprinklerAnnotationActual(rq.i0 == 1);
						break;
					case RequestId.SymbolManagerInsertAngledSprinklerAnnotation:
						RevitUT.symbolManagerInsertAngledSprinklerAnnotationActual();
						break;
					case RequestId.SymbolManagerCreateScheduleLegend:
						RevitUT.symbolManagerCreateScheduleLegendActual();
						break;
					case RequestId.showMe:
						RevitUT.showMeActual("showme", rq.d0, rq.d1);
						break;

					case RequestId.placeHanger:
						RevitUT.processHangerPlacementActual(rq.gid, rq.familyName, rq.typeName);
						break;

					case RequestId.pickHanger:
						RevitUT.manualPickHangerActual();
						break;
					// Ids with no case are logged as warnings instead of throwing.
					default:
						log.warn(log.eApp.vDesign, $"RequestHandler.Execute: unhandled RequestId={rq.requestId}");
						break;
				}
			} catch(Exception ex) {
				// Log the request context + full stack trace so failures in external-event
				// handlers are diagnosable from the log.
				string desc = describeRequest(rq);
				// No exception leaves Execute; the log line joins the request summary, the
				// exception type, its message and the stack trace.
				log.fatal(log.eApp.vDesign,
					"RequestHandler ERROR | " + desc + " | "
					+ ex.GetType().Name + ": " + ex.Message + System.Environment.NewLine
					+ ex.StackTrace,
					true);
			}
		}
		// Builds a compact one-line description of the request for the error log.
		// Only includes fields that are non-empty / non-default to keep log lines readable.
		private static string describeRequest(RequestObject rq) {
			if(rq == null)
				return "(null)";
			// Example: a CreatePipe request with partNumber P1 and every other field at its
			// default gives "RequestId=CreatePipe | partNumber=P1".
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("RequestId=").Append(rq.requestId);
			if(!string.IsNullOrEmpty(rq.partNumber))
				sb.Append(" | partNumber=").Append(rq.partNumber);
			if(!string.IsNullOrEmpty(rq.rfaName))
				sb.Append(" | rfaName=").Append(rq.rfaName);
			if(!string.IsNullOrEmpty(rq.typeName))
				sb.Append(" | typeName=").Append(rq.typeName);
			if(!string.IsNullOrEmpty(rq.product))
				sb.Append(" | product=").Append(rq.product);
			if(rq.i0 != 0)
				sb.Append(" | i0=").Append(rq.i0);
			// d1, gid, familyName and the option objects are not part of the summary.
			if(rq.d0 != 0)
				sb.Append(" | d0=").Append(rq.d0);
			if(rq.obj0 != null)
				sb.Append(" | obj0=").Append(rq.obj0.GetType().Name);
			if(rq.window != null)
				sb.Append(" | window=").Append(rq.window.GetType().Name);
			// Only the length of str is logged, not its text.
			if(rq.str != null)
				sb.Append(" | str.Length=").Append(rq.str.Length);
			return sb.ToString();
		}
	}
	#endregion

	#region REVITINFO
	/// <summary>
	/// uidoc and doc are read again on each access, so they follow the active document; they throw
	/// if uiapp or its active document is null.
	/// </summary>
	public class RevitInfo {
		public bool isDesktop { get; }
		public ExternalCommandData commandData {get; set;}
		public UIApplication uiapp { get; set; }
		public UIDocument uidoc { get { return uiapp.ActiveUIDocument; } }
		public Document doc { get { return uidoc.Document; } }
		public Autodesk.Revit.ApplicationServices.Application app { get; set; }
		public AddInId AppId { get; set; }
		public RequestHandler Handler { get; set; }
		public ExternalEvent ExEvent { get; set; }
		public Form currentForm { get; set; }
		
		/// <summary>
		/// An unsaved document has an empty PathName, and the result is "view only project" when
		/// the process got a /viewer argument, otherwise empty. A saved path ending in Tower.rvt
		/// gives Tower.
		/// </summary>
		public string getProjectName() {
			string path = doc.PathName;
			string[] arguments = Environment.GetCommandLineArgs();

			if(path == "") {
				if(arguments.Contains("/viewer")) {
					return ("view only project");
				}
				return "";
			}
			return System.IO.Path.GetFileNameWithoutExtension(doc.PathName);
		}
		public string getProjectPath() {
			return FenmeRia.ProjectPath.getProjectPathHash(doc);
		}
	}
	#endregion
	#region HANGERRESIZE
	/// <summary>
	/// Links a hanger element to its pipe by id and carries sizing values. The shorter constructor
	/// leaves FamilyName and TypeName empty, and both leave the trapeze fields at zero.
	/// </summary>
	public class HangerData{
		public long PipeID;
		public long HangerID;
		public double PipeDiameter;
		public double RodLength;
		public double TrapezeRodLength1;
		public double TrapezeRodLength2;
		public double TrapezeLength;
		public bool TightToPipe;
		public string FamilyName = "";
		public string TypeName = "";
		
		
		public HangerData(long pipeID, long hangerID, double pipeDiameter, double rodLength, bool tightToPipe){
			PipeID = pipeID;
			HangerID = hangerID;
			PipeDiameter = pipeDiameter;
			RodLength = rodLength;
			TightToPipe = tightToPipe;
		}

		public HangerData(long pipeID, long hangerID, double pipeDiameter, double rodLength, string familyName, string typeName, bool tightToPipe) {
			PipeID = pipeID;
			HangerID = hangerID;
			PipeDiameter = pipeDiameter;
			RodLength = rodLength;
			FamilyName = familyName;
			TypeName = typeName;
			TightToPipe = tightToPipe;
		}
	}

	public class HangerPlacementException: Exception {
		public HangerPlacementException() {}
		public HangerPlacementException(string message) : base(message) { }
		public HangerPlacementException(string message, Exception inner) : base(message, inner) { }
	}

	public static class HangerResizeCommand {
		/// <summary>
		/// Sets the ND parameter of every GALDELIX hanger or pipe stand that depends on a pipe to
		/// that pipe's outer diameter, all inside one transaction.
		/// </summary>
		public static Result HangerResize(Document doc) {
			// The transaction starts before the try, so the ND changes are either committed
			// together or rolled back together in the catch.
			Transaction t = new Transaction(doc, "Resize Pipe Hangers");
			t.Start();

			int count = 0;

			try {
				FilteredElementCollector collector = new FilteredElementCollector(doc);
				// Every Pipe in the document is visited; OfClass already filters the elements, so
				// the as-cast below only guards against null.
				ICollection<Element> orderedPipes = collector.OfClass(typeof(Pipe)).ToElements();

				foreach (Element e in orderedPipes){
					Pipe pipe = e as Pipe;
					if(pipe != null){
						// Outer diameter in Revit internal units (feet); this is the value written
						// to each matching hanger's ND.
						double nd = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).AsDouble();
						
						// Only family instances whose family name starts with one of the two
						// prefixes below are changed; other dependents are skipped.
						ICollection<ElementId> deps = FenmeRia.GetElementId.getDependentElements(pipe);
						foreach (ElementId depId in deps) {
							Element dep = doc.GetElement(depId);
							if (dep != null) {
								if (dep is FamilyInstance instance) {
									FamilySymbol symbol = instance.Symbol;
									if (symbol != null) {
										Family family = symbol.Family;
										if (family != null) {
											if (family.Name.StartsWith("GALDELIX Hgr") || family.Name.StartsWith("GALDELIX Pipe Stand")) {
												Parameter NDParam = instance.LookupParameter("ND");
												// ND must exist on the instance and store a double,
												// otherwise the instance is silently skipped.
												if (NDParam != null && NDParam.StorageType == StorageType.Double) {
										
													double nddouble = nd;
										
													// Differences within 0.001 are left alone, so count
													// holds only real changes. For example, ND 0.25
													// against 0.2505 is skipped, while 0.25 against 0.27
													// is set and counted.
													if(Math.Abs(NDParam.AsDouble() - nddouble) > 0.001) {
														NDParam.Set(nddouble);
														count++;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}

				t.Commit();
			}
			catch (Exception ex){
				// Any exception undoes every ND change, logs the error and returns Failed without
				// showing the count dialog.
				t.RollBack();
				log.fatal(log.eApp.HangerError, "HangerResizeCommand: Error in HangerResize: " + ex.Message, true);
				return Result.Failed;
			}

			// Popup, include count
			TaskDialog.Show(res.Str("Hanger Resize"), string.Format(res.Str("Resized {0} hangers."), count));
			return Result.Succeeded;
		}
	}
	#endregion
}
