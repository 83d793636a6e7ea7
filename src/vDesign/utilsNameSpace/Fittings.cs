using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace utilsNameSpace
{
    /// <summary>
    /// Static lookup of fitting categories whose keys match the numeric values of SystemComponent.
    /// </summary>
    public class Fittings
    {
        /// <summary>
        /// True only for ids listed in dSystemComponentToPick; 0 is rejected here even though the
        /// pick table also holds 0 as "Unknown".
        /// </summary>
        public static bool isStandardFitting(long partId)
        {
            if (partId == 0)
            {
                return false;
            }

            return dSystemComponentToPick.ContainsKey(partId);
        }

        #region Enums

        //to held with indexOf
        public static Dictionary<int, string> dSystemComponent = new Dictionary<int, string>
        {
            { 0, "Unknown" },
            { 2, "Elbow" },
            { 11, "45 Elbow" },
            { 12, "Long Elbow" },
            { 13, "Non-standard Elbow" },
            { 8, "Cap" },
            { 3, "Cross" },
            { 4, "Coupling" },
            { 5, "Tee" },
            { 6, "Valve" },
            { 7, "Sprinkler" },
            { 9, "Tap" },
            { 10, "Reducer" },
            { 14, "Butterfly Valve" },
            { 15, "Gate Valve" },
            { 16, "Swing Check" },
            { 17, "Vane Flow" },
            { 1, "Pipe" },

             { 18, "Flex Pipe" },
            
            
        };


        //use for picking only
        public static Dictionary<long, string> dSystemComponentToPick = new Dictionary<long, string>
        {
            
            { 11, "45 Elbow" },
            { 2, "Elbow" },
            { 12, "Long Elbow" },
            { 3, "Cross" },
            { 5, "Tee" },
            { 14, "Butterfly Valve" },
            { 15, "Gate Valve" },
            { 16, "Swing Check" },
            { 17, "Vane Flow" },
            { 0, "Unknown" }
        };


        /// <summary>
        /// The numbers double as dictionary keys above, so renumbering a member breaks both
        /// lookups.
        /// </summary>
        public enum SystemComponent
        {
            UNKNOWN = 0,
            PIPE = 1,  //do not change this number
            ELBOW = 2, //do not change this number
            CROSS = 3, //do not change this number
            COUPLING = 4, //do not change this number
            TEE = 5, //do not change this number
            VALVE = 6, //do not change this number
            SPRINKLER = 7, //do not change this number
            CAP = 8, //do not change this number
            TAP = 9, //do not change this number
            REDUCER = 10,

            /// <summary>
            /// Values 11 to 18 extend the list; their keys in dSystemComponent must be kept in step
            /// with these values.
            /// </summary>
            ELBOW45 = 11,
            ELBOWLONG = 12,
            ELBOWOTHER = 13,
            BUTTERFLYVALVE = 14,
            GATEVALVE = 15,
            SWINGCHECK = 16,
            VANEVALVE = 17,
            FLEXPIPE = 18
        }

        #endregion
    }
}
