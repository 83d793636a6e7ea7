/*
 * Changes how pipes look in the active Revit view, based on whether their ids appear in the list
 * returned by Lines.getAllElementIds, which this code treats as the reachable set. The unreachable
 * set is every non-type pipe-curve element that is not in that list. HandleRequest picks the
 * operation from the request: a non-null colour applies or clears graphic overrides, and a null
 * colour hides or unhides instead. Each method that changes the view reads the document from
 * DalsaVia.appInfo.rt.doc and opens its own transaction named "ChangeColor". So RemoveColorAll
 * commits two transactions, and a RemoveAll request commits three.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FenmeRia;
using vListData;

namespace ReachablePipes
{
	public static class ReachablePipes
	{
		public static void HideReachable()
		{
			Document activeDocument = DalsaVia.appInfo.rt.doc;
			// The stored ids are longs, and each is turned into a Revit ElementId before the view
			// call. The hiding uses the view's temporary hide/isolate mode rather than a permanent
			// view setting.
			List<ElementId> reachableElementIds = Lines.getAllElementIds().Select((long id) => GetElementId.createElementId(id)).ToList();
			using (Transaction transaction = new Transaction(activeDocument))
			{
				transaction.Start("ChangeColor");
				activeDocument.ActiveView.HideElementsTemporary(reachableElementIds);
				transaction.Commit();
			}
		}

		public static void UnHideReachable()
		{
			Document activeDocument = DalsaVia.appInfo.rt.doc;
			Transaction transaction = new Transaction(activeDocument);
			transaction.Start("ChangeColor");
			// Turning the temporary hide/isolate mode off shows every temporarily hidden element
			// in the view, not just the reachable ones; the check skips the call when that mode is
			// not active.
			if (activeDocument.ActiveView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
			{
				activeDocument.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
			}
			transaction.Commit();
		}

		public static void HideUnReachable()
		{
			Document activeDocument = DalsaVia.appInfo.rt.doc;
			List<ElementId> reachableElementIds = Lines.getAllElementIds().Select((long id) => GetElementId.createElementId(id)).ToList();
			List<BuiltInCategory> cats = new List<BuiltInCategory>();
			cats.Add(BuiltInCategory.OST_PipeCurves);
			Transaction transaction = new Transaction(activeDocument);
			transaction.Start("ChangeColor");
			List<ElementId> id_list = new List<ElementId>();
			foreach (BuiltInCategory cat in cats)
			{
				// WhereElementIsNotElementType drops pipe types, so only instances are collected,
				// and each one missing from the reachable list is queued for hiding; with 10 pipes
				// of which 4 are listed, 6 are hidden.
				foreach (ElementId item in new FilteredElementCollector(activeDocument).WhereElementIsNotElementType().OfCategory(cat)
					.ToElementIds())
				{
					if (!reachableElementIds.Contains(item))
					{
						id_list.Add(item);
					}
				}
			}
			activeDocument.ActiveView.HideElementsTemporary(id_list);
			transaction.Commit();
		}

		/// <summary>
		/// Same body as UnHideReachable: whichever set was hidden, clearing the temporary mode
		/// shows it again, along with anything else hidden that way.
		/// </summary>
		public static void UnHideUnreachable()
		{
			Document activeDocument = DalsaVia.appInfo.rt.doc;
			Transaction transaction = new Transaction(activeDocument);
			transaction.Start("ChangeColor");
			if (activeDocument.ActiveView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
			{
				activeDocument.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
			}
			transaction.Commit();
		}

		public static void ColorReachable(Color color, bool halftone)
		{
			Document doc = DalsaVia.appInfo.rt.doc;
			ElementId[] listedElementIds = (from id in Lines.getAllElementIds()
				select GetElementId.createElementId(id)).ToArray();
			Transaction transaction = new Transaction(doc);
			transaction.Start("ChangeColor");
			// The override colour comes from OGSUtil.get_OGS; halftone is only switched on here,
			// so a false flag leaves whatever halftone state that helper returned.
			OverrideGraphicSettings settings = OGSUtil.get_OGS(doc, color);
			if (halftone)
			{
				settings.SetHalftone(true);
			}
			foreach (ElementId item in listedElementIds)
			{
				doc.ActiveView.SetElementOverrides(item, settings);
			}
			transaction.Commit();
		}

		public static void RemoveColorReachable()
		{
			Document doc = DalsaVia.appInfo.rt.doc;
			ElementId[] listedElementIds = (from id in Lines.getAllElementIds()
				select GetElementId.createElementId(id)).ToArray();
			Transaction transaction = new Transaction(doc);
			transaction.Start("ChangeColor");
			// A fresh OverrideGraphicSettings carries no overrides, so applying it resets each
			// listed element to the view's default graphics.
			OverrideGraphicSettings settings = new OverrideGraphicSettings();
			foreach (ElementId item in listedElementIds)
			{
				doc.ActiveView.SetElementOverrides(item, settings);
			}
			transaction.Commit();
		}

		public static void ColorUnreachable(Color color, bool halftone)
		{
			Document doc = DalsaVia.appInfo.rt.doc;
			ElementId[] listedElementIds = (from id in Lines.getAllElementIds()
				select GetElementId.createElementId(id)).ToArray();
			List<ElementId> reachableElementIds = listedElementIds.ToList();
			List<BuiltInCategory> cats = new List<BuiltInCategory> { BuiltInCategory.OST_PipeCurves };
			Transaction transaction = new Transaction(doc);
			OverrideGraphicSettings settings = OGSUtil.get_OGS(doc, color);
			if (halftone)
			{
				settings.SetHalftone(true);
			}
			transaction.Start("ChangeColor");
			foreach (BuiltInCategory cat in cats)
			{
				foreach (ElementId item in new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategory(cat).ToElementIds())
				{
					if (!reachableElementIds.Contains(item))
					{
						doc.ActiveView.SetElementOverrides(item, settings);
					}
				}
			}
			transaction.Commit();
		}

		public static void HandleRequest(ReachablePipeData data)
		{
			// With ColorUnreachable and a null Color, for example, the unreachable pipes are
			// hidden rather than coloured; RemoveAll ignores the colour, clears overrides and
			// leaves the temporary hide mode. Any other Method value does nothing.
			switch (data.Method)
			{
			case ReachableTypeOperation.RemoveAll:
				RemoveColorAll();
				UnHideUnreachable();
				break;
			case ReachableTypeOperation.RemoveReachable:
				if (data.Color == null)
				{
					UnHideReachable();
				}
				else
				{
					RemoveColorReachable();
				}
				break;
			case ReachableTypeOperation.ColorReachable:
				if (data.Color == null)
				{
					HideReachable();
				}
				else
				{
					ColorReachable(data.Color, data.Halftone);
				}
				break;
			case ReachableTypeOperation.ColorUnreachable:
				if (data.Color == null)
				{
					HideUnReachable();
				}
				else
				{
					ColorUnreachable(data.Color, data.Halftone);
				}
				break;
			}
		}

		public static void RemoveColorAll()
		{
			// The listed ids are reset first in their own transaction, then every pipe instance is
			// reset; listed elements outside the pipe category are covered only by that first
			// call.
			RemoveColorReachable();
			Document doc = DalsaVia.appInfo.rt.doc;
			List<BuiltInCategory> cats = new List<BuiltInCategory> { BuiltInCategory.OST_PipeCurves };
			Transaction transaction = new Transaction(doc);
			OverrideGraphicSettings settings = new OverrideGraphicSettings();
			transaction.Start("ChangeColor");
			foreach (BuiltInCategory cat in cats)
			{
				foreach (ElementId item in new FilteredElementCollector(doc).WhereElementIsNotElementType().OfCategory(cat).ToElementIds())
				{
					doc.ActiveView.SetElementOverrides(item, settings);
				}
			}
			transaction.Commit();
		}
	}
}
