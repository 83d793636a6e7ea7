/*
 * Names and classifies system components. The SystemComponent enum gives each kind a number, and
 * three tables map those numbers to display labels: one full list and two shorter pick lists,
 * keyed by number and by the number's text. isStandardFitting checks a part id against the numeric
 * pick list.
 */
using System.Collections.Generic;
using BelsaVia;

namespace BelsaVia
{
    public class Fittings
    {
        /// <summary>
        /// Values are implicit, counting from 0 in order, and every table keys on them, so new
        /// members belong at the end. Mixed-case members are separate values from their upper-case
        /// twins: ELBOW is 2, Elbow is 28.
        /// </summary>
        public enum SystemComponent
        {
            UNKNOWN,
            PIPE,
            ELBOW,
            CROSS,
            COUPLING,
            TEE,
            VALVE,
            SPRINKLER,
            CAP,
            TAP,
            REDUCER,
            ELBOW45,
            ELBOWLONG,
            ELBOWOTHER,
            BUTTERFLYVALVE,
            GATEVALVE,
            SWINGCHECK,
            VANEVALVE,
            FLEXPIPE,
            OUTLET,
            PART,
            THROUGHTEE,
            THROUGHCROSS, Main, FlexPipe, Sprinkler, Cap, Cross, Elbow, Elbow180, Reducing, Tee, Union, Transition, Any,
            INSULATION,
            // The names that vCalc's pipe trace gives the fittings it records.
            None, Pipe, Plug, Tee_Butt, Tee_Through, Cross_Through, USButterfly, USCap, USCheckValve, USElbow45, USElbowCoverPlate
        }

        /// <summary>
        /// Several numbers share a label, such as ELBOW and Elbow both showing "Elbow"; members
        /// such as Main, INSULATION and the trace names have no entry, so the indexer throws for
        /// them.
        /// </summary>
        public static Dictionary<int, string> dSystemComponent = new Dictionary<int, string>
        {
            {(int)SystemComponent.UNKNOWN, "Unknown" },
            {(int)SystemComponent.ELBOW, "Elbow" },
            {(int)SystemComponent.ELBOW45, "45 Elbow" },
            {(int)SystemComponent.ELBOWLONG, "Long Elbow" },
            {(int)SystemComponent.ELBOWOTHER, "Non-standard Elbow" },
            {(int)SystemComponent.CAP, "Cap" },
            {(int)SystemComponent.CROSS, "Cross" },
            {(int)SystemComponent.COUPLING, "Coupling" },
            {(int)SystemComponent.TEE, "Tee" },
            {(int)SystemComponent.VALVE, "Valve" },
            {(int)SystemComponent.SPRINKLER, "Sprinkler" },
            {(int)SystemComponent.TAP, "Tap" },
            {(int)SystemComponent.REDUCER, "Reducer" },
            {(int)SystemComponent.BUTTERFLYVALVE, "Butterfly Valve" },
            {(int)SystemComponent.GATEVALVE, "Gate Valve" },
            {(int)SystemComponent.SWINGCHECK, "Swing Check" },
            {(int)SystemComponent.VANEVALVE, "Vane Flow" },
            {(int)SystemComponent.PIPE, "Pipe" },
            {(int)SystemComponent.FLEXPIPE, "Flex Pipe" },
            {(int)SystemComponent.OUTLET, "Outlet" },
            {(int)SystemComponent.PART, "Part" },
            {(int)SystemComponent.THROUGHTEE, "Through Tee" },
            {(int)SystemComponent.THROUGHCROSS, "Through Cross" },
            // The kinds that the pipe trace gives the fittings it records (FenmeRia's connector walk).
            {(int)SystemComponent.FlexPipe, "Flex Pipe" },
            {(int)SystemComponent.Sprinkler, "Sprinkler" },
            {(int)SystemComponent.Cap, "Cap" },
            {(int)SystemComponent.Cross, "Cross" },
            {(int)SystemComponent.Elbow, "Elbow" },
            {(int)SystemComponent.Elbow180, "180 Elbow" },
            {(int)SystemComponent.Reducing, "Reducing" },
            {(int)SystemComponent.Tee, "Tee" },
            {(int)SystemComponent.Union, "Union" },
            {(int)SystemComponent.Transition, "Transition" },
            {(int)SystemComponent.Any, "Part" },
        };
        /// <summary>
        /// Keys are the int values widened to long, matching callers that hold long part ids;
        /// isStandardFitting tests against this list.
        /// </summary>
        public static Dictionary<long, string> dSystemComponentToPick = new Dictionary<long, string>
        {
            {(int)SystemComponent.ELBOW45, "45 Elbow" },
            {(int)SystemComponent.ELBOW, "Elbow" },
            {(int)SystemComponent.ELBOWLONG, "Long Elbow" },
            {(int)SystemComponent.CROSS, "Cross" },
            {(int)SystemComponent.TEE, "Tee" },
            {(int)SystemComponent.THROUGHTEE, "Through Tee" },
            {(int)SystemComponent.THROUGHCROSS, "Through Cross" },
            {(int)SystemComponent.BUTTERFLYVALVE, "Butterfly Valve" },
            {(int)SystemComponent.GATEVALVE, "Gate Valve" },
            {(int)SystemComponent.SWINGCHECK, "Swing Check" },
            {(int)SystemComponent.VANEVALVE, "Vane Flow" },
            {(int)SystemComponent.UNKNOWN, "Unknown" },
            {(int)SystemComponent.PART, "Part" }
        };
        /// <summary>
        /// Same entries keyed by the decimal text of the number, e.g. "11" for "45 Elbow"; unlike
        /// dSystemComponentToPick it has no PART entry.
        /// </summary>
        public static Dictionary<string, string> dSystemComponentToPickD = new Dictionary<string, string>
        {
            {((int)SystemComponent.ELBOW45).ToString(), "45 Elbow" },
            {((int)SystemComponent.ELBOW).ToString(), "Elbow" },
            {((int)SystemComponent.ELBOWLONG).ToString(), "Long Elbow" },
            {((int)SystemComponent.CROSS).ToString(), "Cross" },
            {((int)SystemComponent.TEE).ToString(), "Tee" },
            {((int)SystemComponent.THROUGHTEE).ToString(), "Through Tee" },
            {((int)SystemComponent.THROUGHCROSS).ToString(), "Through Cross" },
            {((int)SystemComponent.BUTTERFLYVALVE).ToString(), "Butterfly Valve" },
            {((int)SystemComponent.GATEVALVE).ToString(), "Gate Valve" },
            {((int)SystemComponent.SWINGCHECK).ToString(), "Swing Check" },
            {((int)SystemComponent.VANEVALVE).ToString(), "Vane Flow" },
            {((int)SystemComponent.UNKNOWN).ToString(), "Unknown" }
        };
        /// <summary>
        /// Id 0 is rejected before the lookup even though UNKNOWN (0) is in the pick list; example
        /// 11 gives true, 6 (VALVE, not listed) gives false.
        /// </summary>
        public static bool isStandardFitting(long partId)
        {
            if (partId != 0)
                return dSystemComponentToPick.ContainsKey(partId);
            else
                return false;
        }
    }
}
