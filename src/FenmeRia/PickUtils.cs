/*
 * Revit selection helpers, made of ISelectionFilter classes that limit what the user may pick and
 * static methods that pass one of them to Selection.PickObject or PickElementsByRectangle. The
 * Reference returned by PickObject is turned back into an Element through the document. Every
 * filter's AllowReference returns false, so only whole elements can be picked, never faces or
 * edges. Most filters hold no state; the reachable-list and match-id filters get theirs through
 * the constructor. Nothing here catches the exception Revit throws when the user cancels a pick.
 */
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;
using System.Linq;

namespace FenmeRia {
	public class PickUtils {

		/// <summary>
		/// Accepts family instances whose family name starts with "VK Hgr" and that report at least
		/// one adaptive placement point; instances with an empty placement point list are rejected.
		/// </summary>
		public class HangerPickFilter : ISelectionFilter {

			public bool AllowElement(Element e) {

				if ( e is FamilyInstance fi ) {

					if ( !fi.Symbol.Family.Name.StartsWith("VK Hgr") )
						return false;

					if ( AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi).Count == 0 )
						return false;

					return true;
				}

				return false;
			}


			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}

		public class ReachablePipePickFilter : ISelectionFilter {
			List<ElementId> reachable;
			public ReachablePipePickFilter(List<ElementId> reachable) {
				this.reachable = reachable;
			}

			public bool AllowElement(Element e) {
				// An empty list means no restriction, so any pipe passes; with ids {5, 9}, only a
				// pipe whose id is 5 or 9 is allowed.
				if (reachable.Count == 0)
					return e.isPipe();

				return e.isPipe() && reachable.Contains(e.Id);
			}

			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}

		}

		public class AnyValidElement : ISelectionFilter {
			/// <summary>
			/// Ids are kept as long values and compared with the getElementId result. No element
			/// type is checked, so any element whose id is in the list is accepted.
			/// </summary>
			List<long> reachable;
			public AnyValidElement(List<long> reachable) {
				this.reachable = reachable;
			}

			public bool AllowElement(Element e) {

				var id = e.Id.getElementId();
				return reachable.Contains(id);
			}

			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}

		}

		public class SprinklerFilter : ISelectionFilter {

			public bool AllowElement(Element e) {
				if (e is null)
					return false;

				if (e.Category is null)
					return false;

				// Matches on the category id as a number, compared with the sprinkler built-in
				// category cast to long.
				if (e.Category.Id.getElementId() == (long)BuiltInCategory.OST_Sprinklers)
					return true;

				return false;
			}


			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}

		public class PointPickElement {
			public Element element;
			public XYZ pick_point;
		}


		public class PipePickFilter : ISelectionFilter {

			/// <summary>
			/// The default of -1 means no restriction; only a positive id limits picking to that
			/// one pipe.
			/// </summary>
			long matchId = -1;

			public PipePickFilter() {

			}

			public PipePickFilter(long match_id) {
				this.matchId = match_id;
			}
			public bool AllowElement(Element e) {

				if ( matchId > 0 && e.Id.getElementId() != matchId )
					return false;

				return e.isPipe();
			}

			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}

		public class FittingAndEquipmentPickFilter : ISelectionFilter {

			public bool AllowElement(Element e) {

				if ( e.isPipeAccessory() || e.isPipeFitting() || e.isMechanicalEquipment() ) {

					// Skip unions and flanges
					if ( e.isUnionOrFlange() )
						return false;

					// Allow only elements with connectors
					return e.hasConnectors();
				}

				return false;
			}


			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}

		public class UnconnectedSprinklerFilter : ISelectionFilter {

			public bool AllowElement(Element e) {

				if (!e.isSprinkler())
					return false;

				var fi = e as FamilyInstance;

				if (fi == null)
					return false;

				// Accepts a sprinkler that still has at least one unused connector, e.g. one open
				// connector out of one.
				return fi.MEPModel.ConnectorManager.UnusedConnectors.Size > 0;
			}

			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}
		public class ConnectedSprinklerFilter : ISelectionFilter {

			public bool AllowElement(Element e) {

				if (!e.isSprinkler())
					return false;

				var fi = e as FamilyInstance;

				if (fi == null)
					return false;

				// If the unused count differs from the total, at least one connector is in use;
				// with 1 of 1 unused the sprinkler is rejected.
				return fi.MEPModel.ConnectorManager.UnusedConnectors.Size != fi.MEPModel.ConnectorManager.Connectors.Size;
			}

			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}


		public class ConnectedSupplyFilter : ISelectionFilter {

			public bool AllowElement(Element e) {

				if (e is null)
					return false;

				if (e.Category is null)
					return false;

				// A "VHA Supply" instance passes whenever its unused connector count is not
				// exactly 1 (for example 0 or 2). Otherwise it falls through to the fitting and
				// equipment test below.
				if (e as FamilyInstance is FamilyInstance sfi && sfi.Symbol.FamilyName == "VHA Supply" && sfi.MEPModel.ConnectorManager.UnusedConnectors.Size != 1) {

					return true;
				}

				if (e.isPipeAccessory() || e.isPipeFitting() || e.isMechanicalEquipment()) {

					// Skip unions and flanges
					if (e.isUnionOrFlange())
						return false;

					// Allow only elements with connectors
					return e.hasConnectors();
				}

				return false;
			}


			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}

		public class FilledRegionFilter : ISelectionFilter {

			public bool AllowElement(Element e) {

				if (e is null)
					return false;

				// Either a matching element name or the given category id is enough; the name
				// check comes first and needs no category.
				if (e.Name == "Detail Filled Region")
					return true;

				if (e.Category is not null && e.Category.Id.getElementId() == -2002000L)
					return true;

				return false;
			}

			public bool AllowReference(Reference r, XYZ p) {
				return false;
			}
		}

		public static FamilyInstance PickHanger(UIDocument uidoc) {

			HangerPickFilter filter = new HangerPickFilter();

			var pick = uidoc.Selection.PickObject(ObjectType.Element, filter, "Pick a hanger to use");

			// The `as` cast gives null if the picked element is not a FamilyInstance.
			return uidoc.Document.GetElement(pick) as FamilyInstance;

		}

		/// <summary>
		/// Passing same_element limits the pick to that one pipe, so a second point can be taken on
		/// it. pick_point is the reference's GlobalPoint, the place the user clicked in model
		/// coordinates.
		/// </summary>
		public static PointPickElement PickPipePoint(UIDocument uidoc, Element same_element = null) {

			PipePickFilter filter;

			if (same_element is null)
				filter = new PipePickFilter();
			else
				filter = new PipePickFilter(same_element.Id.getElementId());

			var pick = uidoc.Selection.PickObject(ObjectType.Element, filter, "Select a pipe");
			return new PointPickElement { element = uidoc.Document.GetElement(pick), pick_point = pick.GlobalPoint };
		}

		public static Element PickPipe(UIDocument uidoc) {

			PipePickFilter filter = new PipePickFilter();

			var pick = uidoc.Selection.PickObject(ObjectType.Element, filter, "Select a pipe");
			return uidoc.Document.GetElement(pick);
		}
		public static Element PickReachablePipe(UIDocument uidoc, List<ElementId> reachable) {

			ReachablePipePickFilter filter = new ReachablePipePickFilter(reachable);

			var pick = uidoc.Selection.PickObject(ObjectType.Element, filter, "Select a pipe");
			return uidoc.Document.GetElement(pick);
		}


		public static Element PickFittingOrEquipment(UIDocument uidoc) {

			FittingAndEquipmentPickFilter filter = new FittingAndEquipmentPickFilter();

			var pick = uidoc.Selection.PickObject(ObjectType.Element, filter, "Select a fitting or equipment component");

			return uidoc.Document.GetElement(pick);
		}

		public static IList<Element> PickUnconnectedSprinklersRectangle(UIDocument uidoc) {

			// The rectangle pick returns only sprinklers with an unused connector. The list can be
			// empty if the box holds none.
			return uidoc.Selection.PickElementsByRectangle(new UnconnectedSprinklerFilter(), "Choose Sprinklers to connect");

		}

	}
}
