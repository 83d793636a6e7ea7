using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using FenmeRia;

namespace RevitUtilsNameSpace
{
    /// <summary>
    /// Classifiers for piping elements, keyed on Revit built-in category ids and on the PartType of
    /// a pipe fitting's MechanicalFitting model.
    /// </summary>
    public class ElementTypeUtils
    {
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Union or Flange
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Union or Flange</returns>
        public static bool isUnionOrFlange(Element e)
        {
            return isUnion(e) || isFlange(e);
        }
        /// <summary>
        /// Checks if a given Revit Element is a Reducer
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Reducer with PartType Transition</returns>
        public static bool isTransition(Element e)
        {
            // The type name must be exactly FamilyInstance, so a subclass of FamilyInstance would
            // not pass this test; the pipe-fitting category check guards the MechanicalFitting
            // cast below.
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                return ((MechanicalFitting)f.MEPModel).PartType == PartType.Transition; // Returns a boolean based on if Revit identifies the PartType as a Transition or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Tee
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Tee with PartType Tee</returns>
        public static bool isTee(Element e)
        {
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                return ((MechanicalFitting)f.MEPModel).PartType == PartType.Tee; // Returns a boolean based on if Revit identifies the PartType as a Tee or not
            }
            return false;
        }
        /// <summary>
        /// True only for pipe fittings whose PartType is Cross; any other element returns false.
        /// </summary>
        public static bool isCross(Element e)
        {
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                return ((MechanicalFitting)f.MEPModel).PartType == PartType.Cross; // Returns a boolean based on if Revit identifies the PartType as a Cross or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a FamilyInstance
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns if e is a FamilyInstance or not</returns>
        public static bool isFamilyInstance(Element e)
        {
            // Compares the runtime type name instead of using "is", so only elements whose exact
            // type is FamilyInstance return true.
            return e.GetType().Name == "FamilyInstance";
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Cap or Plug
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Cap or Plug</returns>
        public static bool isCap(Element e)
        {
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                PartType pt = ((MechanicalFitting)f.MEPModel).PartType;
                return pt == PartType.Cap || pt == PartType.Plug; // Returns a boolean based on if Revit identifies the PartType as a Cap or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Elbow
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is an Elbow with PartType Elbow</returns>
        public static bool isElbow(Element e)
        {
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                return ((MechanicalFitting)f.MEPModel).PartType == PartType.Elbow; // Returns a boolean based on if Revit identifies the PartType as an Elbow or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Valve
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Valve with PartType ValveBreaksInto or ValveNormal</returns>
        public static bool isInlineValve(Element e)
        {
            // Unlike the other PartType checks, this one does not test the pipe-fitting category
            // first; a family instance whose MEPModel is not a MechanicalFitting gives false.
            if (e.GetType().Name == "FamilyInstance") // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                if (!(f.MEPModel is MechanicalFitting mf)) { return false; }
                PartType pt = mf.PartType;
                return pt == PartType.ValveBreaksInto || pt == PartType.ValveNormal; // Returns a boolean based on if Revit identifies the PartType as a Valve
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Sprinkler
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is in the Sprinkler Category</returns>
        public static bool isSprinkler(Element e)
        {
            // This is the only check that also accepts a null element; the other category checks
            // read e.Category directly.
            if (e is null)
            {
                return false;
            }
            if (e.Category is null)
            {
                return false;
            }
            // Compares the raw category id against the built-in value given in the trailing
            // comment.
            return e.Category.Id.getElementId() == -2008099; // OST_Sprinklers Category id is -2008099
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Outlet
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is an Outlet with PartType SpudAdjustable, SpudPerpendicular, TapAdjustable, or TapPerpendicular</returns>
        public static bool isTap(Element e)
        {
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                PartType pt = ((MechanicalFitting)f.MEPModel).PartType;
                // Spuds and taps, adjustable or perpendicular, all count as outlets that branch
                // off a pipe.
                return pt == PartType.SpudAdjustable || pt == PartType.SpudPerpendicular || pt == PartType.TapAdjustable || pt == PartType.TapPerpendicular; // Returns a boolean based on if Revit identifies the PartType as an Outlet or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Union
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Union with PartType Union</returns>
        public static bool isUnion(Element e)
        {
            // False for flanges; isUnionOrFlange covers both.
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                return ((MechanicalFitting)f.MEPModel).PartType == PartType.Union; // Returns a boolean based on if Revit identifies the PartType as a Union or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Flange
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Flange with PartType Flange</returns>
        public static bool isFlange(Element e)
        {
            if (e.GetType().Name == "FamilyInstance" && isPipeFitting(e)) // Checks to see if the system is a family instance
            {
                FamilyInstance f = (FamilyInstance)e;
                return ((MechanicalFitting)f.MEPModel).PartType == PartType.Flange; // Returns a boolean based on if Revit identifies the PartType as a Flange or not
            }
            return false;
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe 
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Pipe</returns>
        public static bool isPipe(Element e)
        {
            // A null category, as on some non-model elements, counts as not a pipe.
            if (e.Category is null)
            {
                return false;
            }
            return e.Category.Id.getElementId() == -2008044; // OST_PipeCurves Category id is -2008044
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe or Flex Pipe
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Pipe or Flex Pipe</returns>
        public static bool isPipeOrFlexPipe(Element e)
        {
            // Flex pipes carry their own category id, so they fail isPipe and have to be tested
            // separately.
            return isPipe(e) || isFlexPipe(e);
        }
        /// <summary>
        /// Checks if a given Revit Element is a Flex Pipe
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Flex Pipe</returns>
        public static bool isFlexPipe(Element e)
        {
            if (e.Category is null)
            {
                return false;
            }
            return e.Category.Id.getElementId() == -2008050; // OST_FlexPipeCurves Category id is -2008050
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Fitting
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Pipe Fitting</returns>
        public static bool isPipeFitting(Element e)
        {
            if (e.Category is null)
            {
                return false;
            }
            return e.Category.Id.getElementId() == -2008049; // OST_PipeFitting Category id is -2008049
        }
        /// <summary>
        /// Checks if a given Revit Element is a Mechanical Equipment Element
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Mechanical Equipment</returns>
        public static bool isMechanicalEquipment(Element e)
        {
            if (e.Category is null)
            {
                return false;
            }
            return e.Category.Id.getElementId() == -2001140; // OST_MechanicalEquipment Category id is -2001140
        }
        /// <summary>
        /// Checks if a given Revit Element is a Pipe Accessory
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e is a Pipe Accessory</returns>
        public static bool isPipeAccessory(Element e)
        {
            if (e.Category is null)
            {
                return false;
            }
            return e.Category.Id.getElementId() == -2008055; // OST_PipeAccessory Category id is -2008055
        }
        /// <summary>
        /// Checks if a given Revit Element has ConnectorManager
        /// </summary>
        /// <param name="e"> Revit Element to check</param>
        /// <returns>Returns true if e has the ConnectorManager property</returns>
        public static bool hasConnectors(Element e)
        {
            if (e.Category is null)
            {
                return false;
            }
            // Pipes are MEPCurves and not FamilyInstances, so they are accepted before the
            // FamilyInstance path below.
            if (isPipe(e)) { return true; } // The main reason for hasConnectors is to accommodate pipes
            // Any exception here, such as a non-family element giving a null fi or an instance
            // without an MEP model, is treated as having no connectors.
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                // An invalidated manager is reported as having no connectors rather than being
                // read.
                if (!fi.MEPModel.ConnectorManager.IsValidObject) { return false; }
                return !fi.MEPModel.ConnectorManager.Connectors.IsEmpty;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Checks if two given Revit Pipes are the same PipeType
        /// </summary>
        /// <param name="pipe1"> A Revit Pipe to test </param>
        /// <param name="pipe2"> Another Revit Pipe to test </param>
        /// <returns>Returns true if pipe1 and pipe2 are the same PipeType</returns>
        public static bool isSamePipeType(Pipe pipe1, Pipe pipe2)
        {
            // Compares only the PipeType ids, so two pipes of the same type with different
            // diameters still match.
            return pipe1.PipeType.Id.Equals(pipe2.PipeType.Id);
        }
    }
}
