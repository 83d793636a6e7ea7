// Stand-in for Revit's selection: the selected ids, and picks. A pick takes what the document file
// scripted for the user ("pick" lines) in order; an element the filter refuses can't be picked,
// and when nothing is left the user has cancelled, as Escape does in Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement }

    public enum PickBoxStyle { Crossing, Enclosing, Directional }

    /// <summary>The corners of a box the user dragged.</summary>
    public class PickedBox
    {
        internal PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        private readonly Document document;
        private List<ElementId> selected = new List<ElementId>();

        internal Selection(Document document) { this.document = document; }

        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (document.Picks.Count > 0)
            {
                var (ids, point) = document.Picks.Dequeue();
                Element element = document.GetElement(ids[0]);
                if (element != null && (selectionFilter == null || selectionFilter.AllowElement(element)))
                    return new Reference(element.Id, point ?? Center(element));
                Console.WriteLine("[pick] " + statusPrompt + ": element " + ids[0] + " can't be picked here");
            }
            throw new Exceptions.OperationCanceledException("The user cancelled the pick: " + statusPrompt);
        }

        /// <summary>Several elements, picked together (one "pick" line naming them).</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            PickElementsByRectangle(selectionFilter, statusPrompt).Select(e => new Reference(e.Id, Center(e))).ToList();

        /// <summary>A point the user clicks: the point of the next pick.</summary>
        public XYZ PickPoint(string statusPrompt)
        {
            if (document.Picks.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the pick: " + statusPrompt);
            return document.Picks.Dequeue().point ?? throw new Exceptions.OperationCanceledException("No point was picked: " + statusPrompt);
        }

        /// <summary>A box the user drags: from the points of the next two picks.</summary>
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt)
        {
            XYZ a = PickPoint(statusPrompt), b = PickPoint(statusPrompt);
            return new PickedBox(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
        }

        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (document.Picks.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the pick: " + statusPrompt);
            var (ids, _) = document.Picks.Dequeue();
            return ids.Select(document.GetElement).Where(e => e != null && (selectionFilter == null || selectionFilter.AllowElement(e))).ToList();
        }

        private static XYZ Center(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            return box == null ? XYZ.Zero : box.Min.Add(box.Max).Multiply(0.5);
        }
    }
}
