/*
 * Classifies Revit elements for piping work. Category tests compare an element's category id with
 * fixed built-in category ids. Most fitting tests share one pattern: an exact runtime type name of
 * "FamilyInstance", then isPipeFitting, then a cast of MEPModel to MechanicalFitting and a
 * comparison of its PartType. Composite tests such as isUnionOrFlange and isPipeOrFlexPipe OR
 * these checks together. Several methods are extension methods, so callers can write
 * element.isPipe(); hasConnectors and isSamePipeType add connector and pipe-type checks.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Linq;

namespace FenmeRia
{
    public static class ElementTypeUtils
    {

        /// <summary>
        /// True for a union, a two-piece flange assembly or a multi-port pipe fitting; each of the
        /// three checks repeats the FamilyInstance and category tests on its own.
        /// </summary>
        public static bool isUnionOrFlange(this Element e)
        {
            return isUnion(e) || isFlange(e) || isMultiPort(e);
        }

        public static bool isTransition(this Element e)
        {
            // Compares the exact runtime type name, so a subclass of FamilyInstance with another
            // name does not pass.
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    // Assumes a pipe-fitting instance carries a MechanicalFitting; the explicit
                    // cast throws InvalidCastException for any other MEPModel, including a null
                    // one giving null then a NullReferenceException on PartType.
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    if(partType == PartType.Transition)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public static bool isTee(Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    if (partType == PartType.Tee)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the fitting's PartType as its numeric enum value, or -1 for anything that is not
        /// a pipe-fitting FamilyInstance.
        /// </summary>
        public static long getPartType(Element e)
        {

            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    return (long)partType;
                }
            }
            return -1;
        }

        public static long getFamilyCategory(Element e)
        {
            // Unlike the is* checks, this reads Category without a null test, so an element with
            // no category throws NullReferenceException.
            return GetElementId.getElementId(e.Category.Id);
        }

        public static bool isCross(Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;
                    if(partType == PartType.Cross)
                    {
                        return true;
                    }
                }
            }
            return false;

        }
        public static bool isFamilyInstance(this Element e)
        {
            return e.GetType().Name == "FamilyInstance";
        }
        public static bool isCap(Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;
                    // Plain caps and transition caps both count as caps.
                    if (partType == PartType.Cap || partType == PartType.TransitionCap)
                    {
                        return true;
                    }
                }
            }
            return false;

        }
        public static bool isElbow(Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;
                    if (partType == PartType.Elbow)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool isInlineValve(Element e)
        {
            // Unlike the other fitting tests, this one skips the pipe fitting category check, so
            // it accepts pipe accessories as well; a FamilyInstance whose MEPModel is not a
            // MechanicalFitting gives false.
            if (e.GetType().Name == "FamilyInstance")
            {
                FamilyInstance familyMEP = (FamilyInstance)e;
                MechanicalFitting mechanicalFittingMEP = familyMEP.MEPModel as MechanicalFitting;
                if (mechanicalFittingMEP == null)
                {
                    return false;
                }
                PartType partType = mechanicalFittingMEP.PartType;
                if (partType == PartType.ValveBreaksInto  || partType == PartType.ValveNormal)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool isSprinkler(
          this Element e)
        {
            // A null element or a null category gives false instead of throwing; the other checks
            // here dereference e directly.
            if (e == null)
                return false;
            return e.Category == null ? false : GetElementId.getElementId(e.Category.Id) == -2008099L;
        }

        public static bool isTap(this Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    // Spud and tap part types, adjustable or perpendicular, all count as taps.
                    if (partType == PartType.SpudAdjustable || partType == PartType.SpudPerpendicular || partType == PartType.TapAdjustable ||  partType == PartType.TapPerpendicular)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool isMultiPort(Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    if (partType == PartType.MultiPort )
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool isUnion(Element e)
        {
            if (e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    if (partType == PartType.Union)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool isFlange(Element e)
        {
            if(e.GetType().Name == "FamilyInstance")
            {
                if (isPipeFitting(e))
                {
                    FamilyInstance fitting = (FamilyInstance)e;
                    MechanicalFitting mechanicalFittingMEP = (MechanicalFitting)fitting.MEPModel;
                    PartType partType = mechanicalFittingMEP.PartType;

                    if (partType == PartType.FlangeAssemblyTwoPiece)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        
        public static bool isPipeOrFlexPipe(this Element e)
        {
            return isPipe(e) || isFlexPipe(e);
        }


        public static bool isPipe(this Element e)
        {
            // Built-in categories have negative ids; each of these category tests compares against
            // one fixed id and treats a missing category as no match.
            return e.Category != null && GetElementId.getElementId(e.Category.Id) == -2008044L;
        }

        public static bool isFlexPipe(Element e)
        {
            return e.Category != null && GetElementId.getElementId(e.Category.Id) == -2008050L;
        }

        public static bool isPipeFitting(this Element e)
        {
            return e.Category != null && GetElementId.getElementId(e.Category.Id) == -2008049L;
        }
        public static bool isMechanicalEquipment(this Element e)
        {
            return e.Category != null && GetElementId.getElementId(e.Category.Id) == -2001140L;
        }

        public static bool isPipeAccessory(this Element e)
        {
            return e.Category != null && GetElementId.getElementId(e.Category.Id) == -2008055L;
        }

        public static bool hasConnectors(this Element e)
        {

            if (e.Category == null)
            {
                return false;
            }

            // Pipes are accepted without looking at their connectors.
            if (isPipe(e))
                return true;

            try
            {
                // Any other element is cast to FamilyInstance; an element of another class makes
                // the cast throw, and a null MEPModel makes the next line throw, both of which the
                // catch turns into false.
                FamilyInstance fi = (FamilyInstance)e;

                // IsValidObject is checked first so a connector manager that is no longer valid
                // gives false instead of its connectors being read.
                if (fi.MEPModel.ConnectorManager.IsValidObject)
                {
                    return !fi.MEPModel.ConnectorManager.Connectors.IsEmpty;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

        public static bool isSamePipeType(Pipe pipe1, Pipe pipe2)
        {
            // Compares the pipe type ids rather than the type objects; a null pipe throws.
            return pipe1.PipeType.Id.Equals(pipe2.PipeType.Id);
        }

    }
}
