/*
 * Wraps Revit's interactive element picking. Each public Pick method builds one of the nested
 * ISelectionFilter classes and hands it to Selection.PickObject or PickElementsByRectangle with a
 * prompt. It then turns the returned Reference into an Element, a Reference, or a PointPickElement
 * carrying the clicked point. The filters decide what the cursor may highlight by category, by the
 * ElementTypeUtils type tests and by connector state. Every filter rejects references, so only
 * whole elements can be chosen. No state is kept between calls.
 */
using System.Collections.Generic;
using ZenbeRel;
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using FenmeRia;
using static RevitUtilsNameSpace.PickUtils;

namespace RevitUtilsNameSpace
{
    public class PickUtils
    {
        /// <summary>
        /// Lists the element kinds that can carry pipe connectors: sprinklers, pipe accessories,
        /// pipes or flex pipes, pipe fittings and mechanical equipment. The first true test ends
        /// the chain.
        /// </summary>
        private static bool isPipeConnectorElementType(Element e) { return ElementTypeUtils.isSprinkler(e) || ElementTypeUtils.isPipeAccessory(e) || ElementTypeUtils.isPipeOrFlexPipe(e) || ElementTypeUtils.isPipeFitting(e) || ElementTypeUtils.isMechanicalEquipment(e); }

        /// <summary>
        /// Returns the raw Reference rather than an Element, so the caller resolves it. The filter
        /// used here also admits pipes and flex pipes, not only fittings and equipment.
        /// </summary>
        public static Reference PickConnectableFittingOrEquipment(UIDocument uidoc)
        {
            UnconnectedFittingAndEquipmentPickFilter u = new UnconnectedFittingAndEquipmentPickFilter();
            return uidoc.Selection.PickObject(ObjectType.Element,u, res.Str("Select a fitting or equipment component"));

        }
        /// <summary>
        /// Only sprinklers that still have an unused connector can be highlighted, so the returned
        /// element had a free connector when it was picked.
        /// </summary>
        public static Element PickUnconnectedSprinkler(UIDocument uidoc)
        {
            UnconnectedSprinklerFilter u = new UnconnectedSprinklerFilter();
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, u, res.Str("Select a sprinkler"));
            return uidoc.Document.GetElement(r);
        }

        /// <summary>
        /// Accepts any sprinkler, whatever its connection state; cancelling the pick raises Revit's
        /// OperationCanceledException out of PickObject rather than returning null.
        /// </summary>
        public static Element PickSprinkler(UIDocument uidoc)
        {
            SprinklerFilter u = new SprinklerFilter();
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, u, res.Str("Select a sprinkler"));
            return uidoc.Document.GetElement(r);

        }
        /// <summary>
        /// Admits elements in the Sprinklers category. Null elements and elements without a
        /// category are rejected before the id comparison, so e.Category.Id is never read on null.
        /// </summary>
        public class SprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null) { return false; }
                if(e.Category == null) { return false; }
                if (GetElementId.getElementId(e.Category.Id) == (long)BuiltInCategory.OST_Sprinklers) { return true; }

                return false;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }
        /// <summary>
        /// Pairs the picked element with Reference.GlobalPoint, the model-space point where the
        /// user clicked on it.
        /// </summary>
        public class PointPickElement
        {
            public Element element;
            public XYZ pick_point;
        }
        public static PointPickElement PickPipePoint(UIDocument uidoc)
        {
            PipePickFilter u = new PipePickFilter();
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, u, res.Str("Select a pipe"));
            Element pipe = uidoc.Document.GetElement(r);

            return new PointPickElement { element = pipe, pick_point = r.GlobalPoint };
        }

        /// <summary>
        /// The prompt is passed through unchanged, unlike the other pickers, which send a fixed
        /// prompt through res.Str.
        /// </summary>
        public static PointPickElement PickPointOnUnconnectedPipeConnectorElement(UIDocument uidoc, string prompt)
        {
            var filter = new UnconnectedPipeConnectorElementPickFilter();
            var r = uidoc.Selection.PickObject(ObjectType.Element, filter, prompt);
            var element = uidoc.Document.GetElement(r);

            return new PointPickElement { element = element, pick_point = r.GlobalPoint };
        }

        /// <summary>
        /// Two-stage test: the type check short-circuits, so hasValidUnconnectedPipeConnector only
        /// sees the element kinds listed in isPipeConnectorElementType.
        /// </summary>
        public class UnconnectedPipeConnectorElementPickFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (!isPipeConnectorElementType(e)) return false;
                return ConnectorUtilities.hasValidUnconnectedPipeConnector(e);
            }
            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        public class PipePickFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                return ElementTypeUtils.isPipe(e);
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }


        public static Element PickPipe(UIDocument uidoc)
        {
            PipePickFilter u = new PipePickFilter();
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, u, res.Str("Select a pipe"));
            return uidoc.Document.GetElement(r);

        }

        /// <summary>
        /// Admits pipe accessories, fittings and mechanical equipment that have connectors, but
        /// rejects unions and flanges even when they match one of those kinds.
        /// </summary>
        public class FittingAndEquipmentPickFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (    ElementTypeUtils.isPipeAccessory(e) || 
                        ElementTypeUtils.isPipeFitting(e) || 
                        ElementTypeUtils.isMechanicalEquipment(e))
                {
                    if (ElementTypeUtils.isUnionOrFlange(e)) { return false; }
                    return ElementTypeUtils.hasConnectors(e);
                }
                return false;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike FittingAndEquipmentPickFilter, this also admits pipes and flex pipes and does not
        /// exclude unions or flanges. It tests connectors through
        /// ConnectorUtilities.isConnectorSetEmpty with the flag true instead of hasConnectors.
        /// </summary>
        public class UnconnectedFittingAndEquipmentPickFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (ElementTypeUtils.isPipeAccessory(e) ||
                    ElementTypeUtils.isPipeOrFlexPipe(e) ||
                        ElementTypeUtils.isPipeFitting(e) ||
                        ElementTypeUtils.isMechanicalEquipment(e))
                {
                     return !ConnectorUtilities.isConnectorSetEmpty(e, true);
                }
                return false;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }
        public static Element PickFittingOrEquipment(UIDocument uidoc)
        {
            FittingAndEquipmentPickFilter u = new FittingAndEquipmentPickFilter();
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, u, res.Str("Select a fitting or equipment component") );
            return uidoc.Document.GetElement(r);

        }

        /// <summary>
        /// Passes a sprinkler only while it has an unused connector: a one-connector head with 1
        /// unused passes, and a fully connected head with 0 unused is rejected. The cast to
        /// FamilyInstance reaches its MEPModel.
        /// </summary>
        public class UnconnectedSprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null) { return false; }
                if (e.Category == null) { return false; }
                if (GetElementId.getElementId(e.Category.Id) == (long)BuiltInCategory.OST_Sprinklers) {
                    FamilyInstance sprink = (FamilyInstance)e;
                    if (sprink.MEPModel.ConnectorManager.UnusedConnectors.Size > 0)
                    {
                        return true;
                    } else
                    {
                        return false;
                    }
                }

                return false;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        /// <summary>
        /// Passes when at least one connector is in use, that is, when the unused count differs
        /// from the total. For example, 1 connector with 0 unused gives 0 != 1 and is accepted,
        /// while 1 unused is rejected. A head with 2 connectors and 1 unused passes both this
        /// filter and UnconnectedSprinklerFilter.
        /// </summary>
        internal class ConnectedSprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null) { return false; }
                if (e.Category == null) { return false; }
                if (GetElementId.getElementId(e.Category.Id) == (long)BuiltInCategory.OST_Sprinklers)
                {
                    FamilyInstance sprink = (FamilyInstance)e;
                    if (sprink.MEPModel.ConnectorManager.UnusedConnectors.Size != sprink.MEPModel.ConnectorManager.Connectors.Size)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        /// <summary>
        /// Non-FamilyInstance elements are rejected first. An instance of the named supply family
        /// passes when its unused-connector count is anything but 1, so 0 or 2 pass. Otherwise,
        /// including that family with exactly one unused connector, the element falls through to
        /// the same test as FittingAndEquipmentPickFilter.
        /// </summary>
        internal class ConnectedSupplyFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null) { return false; }
                if (e.Category == null) { return false; }
                FamilyInstance fam = e as FamilyInstance;
                if (fam == null) { return false; }
                if (fam.Symbol.FamilyName == "VHA Supply")
                {
                    if (fam.MEPModel.ConnectorManager.UnusedConnectors.Size != 1)
                    {   
                        return true;
                    }
                }
                if (    ElementTypeUtils.isPipeAccessory(e) ||
                        ElementTypeUtils.isPipeFitting(e) ||
                        ElementTypeUtils.isMechanicalEquipment(e))
                {
                    if (ElementTypeUtils.isUnionOrFlange(e)) { return false; }
                    return ElementTypeUtils.hasConnectors(e);
                }


                return false;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }


        /// <summary>
        /// Returns each element inside the drawn window that passes UnconnectedSprinklerFilter;
        /// elements that fail are left out silently, so the list can be empty.
        /// </summary>
        public static IList<Element> PickUnconnectedSprinklersRectangle(UIDocument uidoc )
        {
            UnconnectedSprinklerFilter u = new UnconnectedSprinklerFilter();
            return uidoc.Selection.PickElementsByRectangle(u, "Choose Sprinklers to connect");
        }

        /// <summary>
        /// Matches on the element's Name string alone, so any element with that name passes,
        /// whatever its category.
        /// </summary>
        internal class FilledRegionFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null) { return false; }

                if (e.Name == "Detail Filled Region") { return true; }

                return false;
            }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }

    }
}
