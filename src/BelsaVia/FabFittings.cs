/*
 * Static tables describing fabricated fittings by kind: a display name per numeric kind, a count
 * per kind in dFittingsOutlets, and an eight-character code string per kind in dFittingsMask. The
 * tables are independent of each other and are read by plain dictionary lookups, so callers need
 * exact keys.
 */
using System.Collections.Generic;

namespace BelsaVia
{
    public class FabFittings
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting one shifts every
        /// later value and breaks the numeric keys used below.
        /// </summary>
        public enum eFittings
        {
            UNKNOWN,
            ELBOW,
            ELL11,
            ELL22,
            ELL45,
            ELL90,
            RED45,
            RED90,
            STREETELL,
            TEE,
            REDTEE,
            BULLHEAD,
            BULLHD,
            BLNDFLNG,
            CROSS,
            REDCROSS,
            BUSHING,
            CAP,
            COMPANION,
            COUPLING,
            FLOORFLG,
            PLUG,
            REDFLNG,
            REDUCER,
            SLIPFLNG,
            UNION,
            FLANGE,
            PIPE,
            TAP,
            FLEXPIPE,
            SPRINKLER,
            PART, STRAIGHT, HOSE, ELBOW_90, ELBOW_45, ELBOW_225, ELBOW_1125, IRR_ELBOW, RED_90, RED_45, MECH_TEE, RED_TEE, FITTING, UNION_FLANGE, TRANS_COUP, ADAPTER,
            Notch, threadOlet, weldOlet, bushingPlug, couplingWeldEnd, couplingWeldBoth
        }

        /// <summary>
        /// Keys are the numeric eFittings values, e.g. 2 is ELL11, 17 is CAP and 26 is FLANGE; only
        /// the kinds listed have a name.
        /// </summary>
        public static Dictionary<long, string> dRevitDeterminedFittings = new Dictionary<long, string>
        {
            {0, "Unknown"},
            {2, "11¼ ELbow"},
	        {3, "22½ ELbow"},
	        {4, "45 Elbow"},
	        {5, "90 Elbow"},
	        {17, "Cap"},
	        {14, "Cross"},
	        {19, "Coupling"},
	        {26, "Flange"},
	        {23, "Reducer"},
	        {6, "Reducing 45 Elbow"},
	        {7, "Reducing 90 Elbow"},
	        {10, "Reducing Tee"},
	        {9, "Tee"},
	        {25, "Union"},
	        {16, "Bushing"},
	        {21, "Plug"}
        };

        /// <summary>
        /// Not every kind is a key (ELBOW, ELL11 and PIPE are absent), so the indexer throws for
        /// those and TryGetValue returns false; UNKNOWN and SLIPFLNG carry 0.
        /// </summary>
        public static Dictionary<eFittings, long> dFittingsOutlets = new Dictionary<eFittings, long>()
        {
            {eFittings.UNKNOWN, 0},
            {eFittings.ELL22, 2},
            {eFittings.ELL45, 2},
            {eFittings.ELL90, 2},
            {eFittings.RED45, 2},
            {eFittings.RED90, 2},
            {eFittings.STREETELL, 2},
            {eFittings.TEE, 3},
            {eFittings.REDTEE, 3},
            {eFittings.BULLHEAD, 3},
            {eFittings.BULLHD, 3},
            {eFittings.CROSS, 4},
            {eFittings.BUSHING, 2},
            {eFittings.CAP, 1},
            {eFittings.COMPANION, 2},
            {eFittings.COUPLING, 2},
            {eFittings.FLANGE, 2},
            {eFittings.FLOORFLG, 1},
            {eFittings.PLUG, 1},
            {eFittings.REDFLNG, 2},
            {eFittings.REDUCER, 2},
            {eFittings.SLIPFLNG, 0},
            {eFittings.UNION, 2}
        };

        /// <summary>
        /// Whole-string keys matched exactly as written, with "" standing for UNKNOWN; finding the
        /// code for a kind means scanning the values, where each kind appears once.
        /// </summary>
        public static Dictionary<string, eFittings> dFittingsMask = new Dictionary<string, eFittings>
        {
            {"",eFittings.UNKNOWN },
            {"021000ss", eFittings.ELL22 },
            {"020000ss", eFittings.ELL45 },
            {"010000ss", eFittings.ELL90 },
            {"0200ssss", eFittings.RED45 },
            {"0100ssss", eFittings.RED90 },
            {"011000ss", eFittings.STREETELL },
            {"030000ss", eFittings.TEE },
            {"03ssssss", eFittings.REDTEE },
            {"0400xxxx", eFittings.CROSS },
            {"0600ssss", eFittings.BUSHING },
            {"07C000ss", eFittings.CAP },
            {"F00000ss", eFittings.COMPANION },
            {"050000ss", eFittings.COUPLING },
            {"090000ss", eFittings.FLOORFLG },
            {"07P000ss", eFittings.PLUG },
            {"F00ss070", eFittings.REDFLNG },
            {"0500ssss", eFittings.REDUCER },
            {"WFS000ss", eFittings.SLIPFLNG },
            {"080000ss", eFittings.UNION }
        };
    }
}
