/*
 * Revit selection filters that limit which elements a user can pick. Each nested class implements
 * ISelectionFilter. Its AllowElement rejects a null element or an element with no category, then
 * compares the category id against one built-in category and applies that filter's own extra test.
 * AllowReference returns false in every filter, so only whole elements can be picked, never faces,
 * edges or points. The sprinkler filters also require exactly one unused connector plus an
 * orientation check from ConnectorUtilities. FittingTypeFilter instead compares the fitting's
 * PartType with a value fixed when the filter is built.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using RevitUtilsNameSpace;
using FenmeRia;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.armovers;
using syscomp = System.ComponentModel;
using syscolGnrc = System.Collections.Generic;

namespace ZaldeTia.UtilitiesLibrary.armovers
{
    /// <summary>
    /// Only a container: the filters are nested public classes, so callers reach them as
    /// SelectionFilters.PipeFilter and so on, and the outer class has no members of its own.
    /// </summary>
    class SelectionFilters
    {
        // Filter for selecting UNCONNECTED pendent sprinkler
        public class UnconnectedPendentSprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null)
                {
                    return false; // catch e = null 
                }

                // Must come before the Category.Id access below, which would throw on an element
                // with no category.
                if (e.Category == null)
                {
                    return false;
                }

                // The category id is turned into a number by getElementId and compared with the
                // numeric value of the built-in enum member.
                if (e.Category.Id.getElementId() == (long)BuiltInCategory.OST_Sprinklers)
                {
                    FamilyInstance spr = (FamilyInstance)e;
                    // The element is accepted only if it has exactly one unused connector and
                    // passes the pendent check. An element with zero unused connectors, or with
                    // two or more, is rejected.
                    return spr.MEPModel.ConnectorManager.UnusedConnectors.Size == 1 && ConnectorUtilities.isPendent(spr);
                }

                return false; // if other category, Exit
            }

            /// <summary>
            /// Returning false keeps sub-element references from being picked while this filter is
            /// active.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        
        // Filter for selecting Fittings that have a specific parttype
        public class FittingTypeFilter : ISelectionFilter
        {
            /// <summary>
            /// Set once by the constructor and never changed. AllowElement accepts only fittings
            /// whose PartType equals this value.
            /// </summary>
            private PartType allowed_parttype;

            public FittingTypeFilter(PartType allowed_parttype)
            {
                this.allowed_parttype = allowed_parttype;
            }

            public bool AllowElement(Element e)
            {
                if (e == null)
                {
                    return false; // catch e = null 
                }

                if (e.Category == null)
                {
                    return false;
                }

                if (e.Category.Id.getElementId() == (long)BuiltInCategory.OST_PipeFitting)
                {
                    // The element is assumed to be a FamilyInstance whose MEPModel is a
                    // MechanicalFitting. The direct casts throw for any other shape rather than
                    // returning false.
                    MechanicalFitting mf = (MechanicalFitting)((FamilyInstance)e).MEPModel;

                    if (mf.PartType == allowed_parttype)
                    {
                        return true;
                    }

                    return false;       // Wrong PartType
                }

                return false; // the object selected is not a Pipe Fitting object
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        // Filter for selecting only pipes.
        public class PipeFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null)
                {
                    return false; // catch e = null 
                }

                if (e.Category == null)
                {
                    return false;
                }

                // Pipes pass on category alone. Unlike the sprinkler filters, a pipe's connection
                // state does not matter.
                return e.Category.Id.getElementId() == (long)BuiltInCategory.OST_PipeCurves;
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }
        
        // Filter for selecting UNCONNECTED upright sprinkler
        public class UnconnectedUprightSprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null)
                {
                    return false; // catch e = null 
                }

                if (e.Category == null)
                {
                    return false;
                }

                if (e.Category.Id.getElementId() == (long)BuiltInCategory.OST_Sprinklers)
                {
                    FamilyInstance spr = (FamilyInstance)e;

                    // Uses the same one-unused-connector rule as the pendent filter, but with the
                    // upright check.
                    return spr.MEPModel.ConnectorManager.UnusedConnectors.Size == 1 && ConnectorUtilities.isUpright(spr);
                }

                return false; // the object selected is not a Sprinkler object
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        // Filter for selecting UNCONNECTED horizontal sprinkler
        public class UnconnectedSidewallSprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null)
                {
                    return false; // catch e = null 
                }

                if (e.Category == null)
                {
                    return false;
                }

                if (e.Category.Id.getElementId() == (long)BuiltInCategory.OST_Sprinklers)
                {
                    FamilyInstance spr = (FamilyInstance)e;
                    // Accepts the element only if the isHorizontal check passes, even though the
                    // class name says sidewall.
                    return spr.MEPModel.ConnectorManager.UnusedConnectors.Size == 1 && ConnectorUtilities.isHorizontal(spr);
                }

                return false; // the object selected is not a Sprinkler object
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

        public class UnconnectedUprightorPendentSprinklerFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e == null)
                {
                    return false; // catch e = null 
                }

                if (e.Category == null)
                {
                    return false;
                }

                if (e.Category.Id.getElementId() == (long)BuiltInCategory.OST_Sprinklers)
                {
                    FamilyInstance spr = (FamilyInstance)e;
                    // Accepts either orientation check, but the single-unused-connector rule still
                    // applies to both.
                    return spr.MEPModel.ConnectorManager.UnusedConnectors.Size == 1
                        && (
                        ConnectorUtilities.isUpright(spr)
                        || ConnectorUtilities.isPendent(spr)
                        );
                }

                return false; // the object selected is not a Sprinkler object
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                return false;
            }
        }

    }







}
