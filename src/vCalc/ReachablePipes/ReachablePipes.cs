/*
 * Changes how a piping network looks in the active view of the document held by
 * DalsaVia.appInfo.rt.doc by hiding, colouring or clearing overrides on elements found from one
 * source element. Most methods build a PipeTrace from src, gather the contained elements of its
 * sections, often only those marked Valid and with src added, and then apply every view change
 * inside one started transaction, which Revit requires for setting overrides. ReachablePipeData
 * bundles an operation with an optional colour and a halftone flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitTraceUtils;
using FenmeRia;

namespace ReachablePipes
{
    public class ReachablePipeData
    {
        public ReachableTypeOperation Method;
        public Autodesk.Revit.DB.Color Color;
        public bool Halftone;
        /// <summary>
        /// Colour defaults to null and halftone to true when not given.
        /// </summary>
        public ReachablePipeData(ReachableTypeOperation method, Autodesk.Revit.DB.Color color = null, bool halftone = true)
        {
            Method = method;
            Color = color;
            Halftone = halftone;
        }
    }

    public class ReachablePipes
    {
        public Element src;
        public ReachablePipes(Element src)
        {
            this.src = src;
        }

        public void HideReachable()
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            PipeTrace reach = new PipeTrace(src);
            // src is listed before tracing, so it is hidden even when no section is valid.
            List<ElementId> reached = new List<ElementId> { src.Id };
            foreach (Section section in reach.sections)
            {
                if (section.Valid)
                {
                    reached.AddRange(section.contained_elements.Select(e => e.Id));
                }
            }
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            transaction.Start("ChangeColor");
            // Only sections marked Valid contribute, so elements of other sections stay visible;
            // the hide lasts until UnHideReachable ends the temporary mode.
            doc.ActiveView.HideElementsTemporary(reached);
            transaction.Commit();
        }

        public void UnHideReachable()
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            transaction.Start("ChangeColor");
            // Disabling TemporaryHideIsolate clears every temporary hide or isolate in the view,
            // including ones HideReachable did not make; the check skips the call when no such
            // mode is active.
            if (doc.ActiveView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
            {
                doc.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            }
            transaction.Commit();
        }



        public void ColorReachable(Autodesk.Revit.DB.Color color, bool halftone)
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            PipeTrace reach = new PipeTrace(src);
            List<Element> reached = new List<Element> { src };
            foreach (Section section in reach.sections)
            {
                if (section.Valid)
                {
                    reached.AddRange(section.contained_elements);
                }
            }
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            transaction.Start("ChangeColor");
            // Halftone is set on top of whatever get_OGS returns; SetElementOverrides replaces
            // each element's existing overrides in this view rather than merging with them.
            OverrideGraphicSettings ogs = FenmeRia.OGSUtil.get_OGS(doc, color);
            if (halftone)
            {
                ogs.SetHalftone(true);
            }

            // Duplicates in reached just reapply the same settings.
            foreach (Element element in reached)
            {
                doc.ActiveView.SetElementOverrides(element.Id, ogs);
            }
            transaction.Commit();
        }

        public void RemoveColorReachable()
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            // Ids come from extractSystemElementIds, not a PipeTrace, so the cleared set is what
            // that call returns for src and need not match what ColorReachable coloured.
            List<ElementId> reached = ConnectorUtilities.extractSystemElementIds(src);
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            transaction.Start("ChangeColor");
            // A new OverrideGraphicSettings carries no overrides, so applying it resets each
            // element to the view's normal display.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            foreach (ElementId element in reached)
            {
                doc.ActiveView.SetElementOverrides(element, ogs);
            }
            transaction.Commit();
        }

        public void ColorFlowing(Autodesk.Revit.DB.Color color, bool halftone)
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            PipeTrace reach = new PipeTrace(src);
            HashSet<string> flowing_sections = vCalcData.table.pipes.getFlowingSections();
            List<Element> flowing_element = new List<Element>();
            foreach (Section section in reach.sections)
            {
                long s = GetElementId.getElementId(section.start_element.Id);
                long e = GetElementId.getElementId(section.end_element.Id);
                // Sections match by start and end element ids joined with a hyphen, so one from
                // element 101 to element 205 matches only "101-205"; the Valid flag is not checked
                // here and src is not added.
                if (flowing_sections.Contains(s.ToString() + "-" + e.ToString()))
                {
                    flowing_element.AddRange(section.contained_elements);
                }
            }
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            transaction.Start("ChangeColor");
            OverrideGraphicSettings ogs = FenmeRia.OGSUtil.get_OGS(doc, color);
            if (halftone)
            {
                ogs.SetHalftone(true);
            }

            foreach (Element element in flowing_element)
            {
                doc.ActiveView.SetElementOverrides(element.Id, ogs);
            }
            transaction.Commit();
        }

        public void ColorUnreachable(Autodesk.Revit.DB.Color color, bool halftone)
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            PipeTrace reach = new PipeTrace(src);
            List<ElementId> reached = new List<ElementId> { src.Id };
            foreach (Section section in reach.sections)
            {
                if (section.Valid)
                {
                    reached.AddRange(section.contained_elements.Select(e=> e.Id) );
                }
            }
            List <BuiltInCategory> categoryList = new List<BuiltInCategory>();
            categoryList.Add(BuiltInCategory.OST_PipeFitting);
            categoryList.Add(BuiltInCategory.OST_MechanicalEquipment);
            categoryList.Add(BuiltInCategory.OST_PipeAccessory);
            categoryList.Add(BuiltInCategory.OST_PipeCurves);
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            OverrideGraphicSettings ogs = FenmeRia.OGSUtil.get_OGS(doc, color);
            if (halftone)
            {
                ogs.SetHalftone(true);
            }
            // Then create a transaction to apply changes.
            transaction.Start("ChangeColor");
            foreach (BuiltInCategory category in categoryList)
            {
                // Every element of these four categories in the whole document whose id is not in
                // reached gets coloured; reached is a List, so each Contains scans it linearly.
                var elements = new FilteredElementCollector(doc).
                  WhereElementIsNotElementType().OfCategory(category).ToElementIds();
                foreach (ElementId element in elements)
                {
                    if (!reached.Contains(element))
                    {
                        doc.ActiveView.SetElementOverrides(element, ogs);
                    }
                }
            }
            transaction.Commit();
        }

        public void RemoveColorAll()
        {
            // RemoveColorReachable commits its own transaction first, so this method makes two
            // separate commits.
            RemoveColorReachable();
            Document doc = DalsaVia.appInfo.rt.doc;
            List <BuiltInCategory> categoryList = new List<BuiltInCategory>();
            categoryList.Add(BuiltInCategory.OST_PipeFitting);
            categoryList.Add(BuiltInCategory.OST_MechanicalEquipment);
            categoryList.Add(BuiltInCategory.OST_PipeAccessory);
            categoryList.Add(BuiltInCategory.OST_PipeCurves);
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            // Then create a transaction to apply changes.
            transaction.Start("ChangeColor");
            foreach (BuiltInCategory category in categoryList)
            {
                var elements = new FilteredElementCollector(doc).
                  WhereElementIsNotElementType().OfCategory(category).ToElementIds();
                foreach (ElementId element in elements)
                {
                    // This also resets elements coloured by ColorUnreachable, ColorFlowing or
                    // ColorStops when they fall in these four categories.
                    doc.ActiveView.SetElementOverrides(element, ogs);
                }
            }
            transaction.Commit();
        }



        internal void ColorStops(Autodesk.Revit.DB.Color color, bool halftone)
        {
            Document doc = DalsaVia.appInfo.rt.doc;
            // Stop elements arrive as numeric ids and are turned back into ElementIds through
            // createElementId before each override.
            HashSet<long> stop_elements = vCalcData.table.vikingStopElements.getStopElements();
            // Then create a transaction to apply changes.
            Transaction transaction = new Transaction(doc);
            transaction.Start("ChangeColor");
            OverrideGraphicSettings ogs = FenmeRia.OGSUtil.get_OGS(doc, color);
            if (halftone)
            {
                ogs.SetHalftone(true);
            }

            foreach (long stop_element in stop_elements)
            {
                ElementId ei = FenmeRia.GetElementId.createElementId(stop_element);
                doc.ActiveView.SetElementOverrides(ei, ogs);
            }
            transaction.Commit();
        }


    }
}
