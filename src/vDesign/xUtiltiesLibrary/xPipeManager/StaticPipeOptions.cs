/*
 * Holds the fixed option lists and lookup tables for pipe and fitting choices in Revit: labels for
 * sizes, schedules, outlets, joint style, class, material and finish, plus maps from
 * RoutingPreferenceRuleGroupType to fitting family names. Every member is a public static field or
 * property, set once in textual order when the class is first touched. The same instances are then
 * shared by every caller, so an edit made through one reference is seen by all. Sizes picks the
 * imperial or metric list from UseMetric, and PipeSizeMap, PipeSizeMapM, SizesMap and SizesMapM
 * turn a size label into the other system's label or into a number. The keys cmdMVPipe,
 * cmdMVPipeG, cmdMVPipeUK and cmdMVPipeGUK tie EMEAPipes, EMEAPipesDesc and EMEAScheduleData
 * together.
 */
using Autodesk.Revit.DB;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace xUtiltiesLibrary.xPipeManager
{
    /// <summary>
    /// All fields below are set by static initialisers. If one of them throws, the type's
    /// initialisation fails and every later access to any member throws
    /// TypeInitializationException. A repeated key in a dictionary initialiser is one such case,
    /// because Dictionary.Add throws ArgumentException. No member is readonly, so any caller may
    /// also replace a whole field, not just edit its contents.
    /// </summary>
    public static class StaticPipeOptions
    {
        //Metric and Imperial syncronization
        public static Dictionary<bool, string> MetricOptions = new Dictionary<bool, string> { { true, "Metric" }, { false, "Imperial" } };

        //Boolean to determine of the Global Settings are Metric/SI (True) or Imperial (False)
        public static bool UseMetric = utilsNameSpace.convertMetricImperial.isMetric;
        
        /// <summary>
        /// Returns one of the two shared size collections, not a copy, so adding or removing items
        /// through it changes SizesI or SizesM for every user. The choice is made on each read, so
        /// reassigning UseMetric takes effect on the next get. SizesI and SizesM are declared
        /// further down but are always ready here, because reading a static field runs the static
        /// initialisers first if they have not yet run.
        /// </summary>
        public static ObservableCollection<string> Sizes
        {
            get
            {
                // UseMetric was copied from utilsNameSpace.convertMetricImperial.isMetric once,
                // when this class was initialised. It does not follow later changes to that source
                // unless UseMetric is assigned again. false yields SizesI (labels such as 1 1/2")
                // and true yields SizesM (labels such as 40mm); MetricOptions gives the matching
                // word, Imperial or Metric, for the same bool.
                if (!UseMetric)
                    return SizesI;
                else
                    return SizesM;
            }
        }

        /// <summary>
        /// Schedule names as bare labels; nothing in this class ties them to wall thicknesses or to
        /// the size lists. As an ObservableCollection it raises CollectionChanged whenever items
        /// are added or removed.
        /// </summary>
        public static ObservableCollection<string> PipeSchedules = new ObservableCollection<string>()
        {
            "Schedule 7", "Schedule 10", "Schedule 40", "Schedule 80", 
        };

        /// <summary>
        /// Eight display labels for how a tee branch is made. They are not family names: the
        /// VPF-prefixed family names live in AllOutlets, and no table here converts one into the
        /// other. The two lists even differ in punctuation, e.g. Mech Tee (Strap) against VPF Mech
        /// Tee Strap, so editing one list does not change the other.
        /// </summary>
        public static ObservableCollection<string> TeeOutletTypes = new ObservableCollection<string>()
        {
            "Tee", "GOL", "POL", "Instaseal",
            "Mech Tee (Strap)", "Mech Tee (Coupling - Grooved)",  "Mech Tee (Coupling - Threaded)", "Grooved MPT Branch",
        };

        /// <summary>
        /// Four joint styles whose wording matches the four assignment dictionaries further down
        /// (Grooved, SR Grooved, Threaded, Class 300 Threaded). No code in this class links a label
        /// to its dictionary, so keep the two in step by hand when editing either.
        /// </summary>
        public static ObservableCollection<string> FittingType = new ObservableCollection<string>()
        {
            "Threaded", "Grooved", "SR Grooved", "Class 300 Threaded"
        };

        /// <summary>
        /// Outlet family names, each starting with VPF. The 2, 3 and 4 Welded Outlet names differ
        /// only in the number. None of these names appears in the EMEA maps below, which use the
        /// MV_Welded Outlet names from EMEAGeneral instead.
        /// </summary>
        public static List<string> AllOutlets = new List<string>()
        {
            "VPF GOL","VPF POL", "VPF Instaseal",
            "VPF 2 Welded Outlet", "VPF 3 Welded Outlet", "VPF 4 Welded Outlet",
            "VPF Grooved Tee MPT Branch", "VPF Mech Tee Strap", "VPF Mech Tee Coupling Grooved", "VPF Mech Tee Coupling Threaded",
        };

        /// <summary>
        /// Every family name used as a value in GroovedAssignments and SRGroovedAssignments appears
        /// here. The list also holds ADACAP and the concentric and eccentric reducers, which
        /// neither of those maps uses.
        /// </summary>
        public static List<string> GroovedFittings = new List<string>()
        {
            "VPF Grooved ADACAP", "VPF Grooved Concentric Reducer", "VPF Grooved Coupling", "VPF Grooved Cross",
            "VPF Grooved Eccentric Reducer", "VPF SR Grooved Elbow", "VPF Grooved Elbow", "VPF Grooved End Cap",
            "VPF Grooved Red Coupling", "VPF SR Grooved Tee", "VPF Grooved Tee"
        };

        /// <summary>
        /// Maps six routing preference rule groups to one grooved family each: Elbows, Transitions,
        /// Unions, Caps, Junctions and Crosses. MechanicalJoints has no entry, unlike in the EMEA
        /// maps, so an indexer lookup for it throws KeyNotFoundException while TryGetValue returns
        /// false. Each value is written as a bare string, which compiles only because
        /// PipeFittingAssignment has an implicit conversion from string.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> GroovedAssignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>()
        {
            { RoutingPreferenceRuleGroupType.Elbows,            "VPF Grooved Elbow" },
            { RoutingPreferenceRuleGroupType.Transitions,       "VPF Grooved Red Coupling" },
            { RoutingPreferenceRuleGroupType.Unions,            "VPF Grooved Coupling" },
            { RoutingPreferenceRuleGroupType.Caps,              "VPF Grooved End Cap" },
            { RoutingPreferenceRuleGroupType.Junctions,         "VPF Grooved Tee" },
            { RoutingPreferenceRuleGroupType.Crosses,           "VPF Grooved Cross" }
        };

        /// <summary>
        /// Uses the same six keys as GroovedAssignments and the same transition, union, cap and
        /// cross families. Only Elbows and Junctions change, to the SR Grooved elbow and tee. The
        /// two dictionaries hold separate entries, so a change to a shared family in one map is not
        /// carried into the other.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> SRGroovedAssignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>()
        {
            { RoutingPreferenceRuleGroupType.Elbows,            "VPF SR Grooved Elbow" },
            { RoutingPreferenceRuleGroupType.Transitions,       "VPF Grooved Red Coupling" },
            { RoutingPreferenceRuleGroupType.Unions,            "VPF Grooved Coupling" },
            { RoutingPreferenceRuleGroupType.Caps,              "VPF Grooved End Cap" },
            { RoutingPreferenceRuleGroupType.Junctions,         "VPF SR Grooved Tee" },
            { RoutingPreferenceRuleGroupType.Crosses,           "VPF Grooved Cross" },
        };

        /// <summary>
        /// Threaded counterpart over the same six rule groups, with every value taken from
        /// ThreadedFittings. That list also holds a flange, a union and VPF Weld Olet, none of
        /// which is assigned here.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> ThreadedAssignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>()
        {
            { RoutingPreferenceRuleGroupType.Elbows,            "VPF Threaded Elbow" },
            { RoutingPreferenceRuleGroupType.Transitions,       "VPF Threaded Reducer" },
            { RoutingPreferenceRuleGroupType.Unions,            "VPF Threaded Coupling" },
            { RoutingPreferenceRuleGroupType.Caps,              "VPF Threaded Cap" },
            { RoutingPreferenceRuleGroupType.Junctions,         "VPF Threaded Tee" },
            { RoutingPreferenceRuleGroupType.Crosses,           "VPF Threaded Cross" },
        };

        /// <summary>
        /// Five of the six entries use the two-string PipeFittingAssignment constructor, pairing a
        /// VPF MI family with a second name such as Class 300 Threaded Elbow. Crosses alone goes
        /// through the implicit string conversion and so supplies only the family name. All six
        /// family names come from Threaded300Fittings.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> Threaded300Assignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>()
        {
            { RoutingPreferenceRuleGroupType.Elbows,            new PipeFittingAssignment("VPF MI Threaded Elbow", "Class 300 Threaded Elbow") },
            { RoutingPreferenceRuleGroupType.Transitions,       new PipeFittingAssignment("VPF MI Threaded Reducer", "Class 300 Threaded Reducer") },
            { RoutingPreferenceRuleGroupType.Unions,            new PipeFittingAssignment("VPF MI Threaded Coupling", "Class 300 Threaded Coupling") },
            { RoutingPreferenceRuleGroupType.Caps,              new PipeFittingAssignment("VPF MI Threaded Cap", "Class 300 Threaded Cap") },
            { RoutingPreferenceRuleGroupType.Junctions,         new PipeFittingAssignment("VPF MI Threaded Tee", "Class 300 Threaded Tee") },
            { RoutingPreferenceRuleGroupType.Crosses,           "VPF MI Threaded Cross" },
        };

        /// <summary>
        /// Family names for the non-UK EMEA set; EMEAPipe and EMEAPipeGalvanized draw their SP_
        /// family names from this list. Many names end in a connection kind such as _Flange,
        /// _MultiPort, _Union, _Transition or _Spud. That is why one coupling can appear once per
        /// ending, e.g. the rigid coupling entries ending _Flange, _MultiPort and _Union.
        /// </summary>
        public static List<string> EMEAPipesEU = new List<string>
        {
            "SP_Pipe Fittings_Fireking_VK-ANR_Nipple Adaptor Reducing_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-AN_Nipple Adaptor_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric",
            "SP_Pipe Fittings_Fireking_VK-CRT_Reducer_Concentric",
            "SP_Pipe Fittings_Fireking_VK-CX_Cross",
            "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_Transition",
            "SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow",
            "SP_Pipe Fittings_Fireking_VK-EA_End All",
            "SP_Pipe Fittings_Fireking_VK-ECD_End Cap Drilled",
            "SP_Pipe Fittings_Fireking_VK-EC_End Cap",
            "SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing",
            "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_Flange",
            "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_Flange",
            "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Flange",
            "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Union",
            "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Flange",
            "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Union",
            "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Flange",
            "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Union",
            "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_Flange",
            "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-MTG & VK-MTG2_Mechanical Tee Grooved_Spud",
            "SP_Pipe Fittings_Fireking_VK-MTT & VK-MTT2_Mechanical Tee Threaded_Spud",
            "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Flange",
            "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Union",
            "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange",
            "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union",
            "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Flange",
            "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Union",
            "SP_Pipe Fittings_Fireking_VK-RTT_Tee_Reducing",
            "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_Flange",
            "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_Flange",
            "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_MultiPort",
            "SP_Pipe Fittings_Fireking_VK-ST_Sprinkler Tee_Spud",
        };

        /// <summary>
        /// UK counterpart of EMEAPipesEU: largely the same names with an _UK suffix, but in a
        /// different order, so match entries by name rather than by position. EMEAPipeUK and
        /// EMEAPipeUKGalvanized take their SP_ names from here.
        /// </summary>
        public static List<string> EMEAPipesUK = new List<string>
        {
            "SP_Pipe Fittings_Fireking_VK-CX_Cross_UK",
            "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_Transition_UK",
            "SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric_UK",
            "SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow_UK",
            "SP_Pipe Fittings_Fireking_VK-EA_End All_UK",
            "SP_Pipe Fittings_Fireking_VK-ECD_End Cap Drilled_UK",
            "SP_Pipe Fittings_Fireking_VK-EC_End Cap_UK",
            "SP_Pipe Fittings_Fireking_VK-ANR_Nipple Adaptor Reducing_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-AN_Nipple Adaptor_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-CRT_Reducer_Concentric_UK",
            "SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing_UK",
            "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Union_UK",
            "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Union_UK",
            "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Union_UK",
            "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-MTG & VK-MTG2_Mechanical Tee Grooved_Spud_UK",
            "SP_Pipe Fittings_Fireking_VK-MTT & VK-MTT2_Mechanical Tee Threaded_Spud_UK",
            "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Union_UK",
            "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union_UK",
            "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Multi Port_UK",
            "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Union_UK",
            "SP_Pipe Fittings_Fireking_VK-RTT_Tee_Reducing_UK",
            "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_Flange_UK",
            "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_MultiPort_UK",
            "SP_Pipe Fittings_Fireking_VK-ST_Sprinkler Tee_Spud_UK",
        };

        /// <summary>
        /// Welded outlet families that appear in the Junctions list of all four EMEA maps: the
        /// threaded one with 15mm and 25mm, the grooved one with 32mm and 300mm. Unlike the SP_
        /// names they have no _UK variant, so the UK maps use the same two names.
        /// </summary>
        public static List<string> EMEAGeneral = new List<string>
        {
            "MV_Welded Outlet_Grooved", "MV_Welded Outlet_Threaded"
        };

        /// <summary>
        /// Every value of ThreadedAssignments is listed here.
        /// </summary>
        public static List<string> ThreadedFittings = new List<string>()
        {
            "VPF Threaded Cap", "VPF Threaded Coupling", "VPF Threaded Cross",
            "VPF Threaded Elbow", "VPF Threaded Flange", "VPF Threaded Reducer",
            "VPF Threaded Tee", "VPF Threaded Union", "VPF Weld Olet"
        };

        /// <summary>
        /// Every family name in Threaded300Assignments is listed here; the VPF MI prefix keeps them
        /// apart from the plain VPF Threaded names. As in ThreadedFittings, the flange and the
        /// union have no assignment.
        /// </summary>
        public static List<string> Threaded300Fittings = new List<string>()
        {
            "VPF MI Threaded Cap", "VPF MI Threaded Coupling", "VPF MI Threaded Cross",
            "VPF MI Threaded Elbow", "VPF MI Threaded Flange", "VPF MI Threaded Reducer",
            "VPF MI Threaded Tee", "VPF MI Threaded Union"
        };

        /// <summary>
        /// Two choices for a four-way branch, a Cross fitting or Welded Outlets. These are plain
        /// labels, separate from the Crosses entries in the assignment maps.
        /// </summary>
        public static ObservableCollection<string> CrossOutletTypes = new ObservableCollection<string>()
        {
            "Cross", "Welded Outlets",
        };

        /// <summary>
        /// Class 300 also appears as text inside FittingType and in the second strings of
        /// Threaded300Assignments, with no shared constant, so a rename here does not reach those.
        /// </summary>
        public static ObservableCollection<string> FittingClass = new ObservableCollection<string>()
        {
            "Class 125", "Class 150", "Class 300"
        };

        /// <summary>
        /// Material labels, offered alongside class and finish; nothing in this class limits which
        /// combinations go together.
        /// </summary>
        public static ObservableCollection<string> FittingMaterial = new ObservableCollection<string>()
        {
            "Cast Iron", "Ductile Iron", "Malleable Iron"
        };

        /// <summary>
        /// Finish labels. The EMEA maps express finish in the type names instead, ending in - Red
        /// or - Galvanized.
        /// </summary>
        public static ObservableCollection<string> FittingFinish = new ObservableCollection<string>()
        {
            "Painted","Galvanized"
        };

        /// <summary>
        /// Display names for the four EMEA pipe keys. EMEAPipesDesc and EMEAScheduleData use
        /// exactly the same four keys. A new key must therefore go into all three tables, or an
        /// indexer lookup on the table that lacks it throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> EMEAPipes = new Dictionary<string, string>
        {
            { "cmdMVPipe", "MV Pipe - Standard" },
            { "cmdMVPipeG", "MV Pipe - Galvanized" },
            { "cmdMVPipeUK", "MV Pipe - Standard - UK" },
            { "cmdMVPipeGUK", "MV Pipe - Galvanized - UK" },
        };

        /// <summary>
        /// Short size note per key: the two non-UK keys say both systems, the UK keys imperial
        /// only. This is text only; nothing in this class applies that limit to Sizes or UseMetric.
        /// </summary>
        public static Dictionary<string, string> EMEAPipesDesc = new Dictionary<string, string>
        {
            { "cmdMVPipe", "Metric and Imperial Sizes" },
            { "cmdMVPipeG", "Metric and Imperial Sizes" },
            { "cmdMVPipeUK", "Imperial Sizes Only" },
            { "cmdMVPipeGUK", "Imperial Sizes Only" },
        };

        /// <summary>
        /// Each key holds two EMEAPipeOptions, each built from a standard name and two size labels.
        /// Read as first and last size, the pairs leave no gap in SizesM. For cmdMVPipe and
        /// cmdMVPipeG the EN 10255 entry ends at 25mm and EN 10217-1 starts at the next size, 32mm.
        /// For the UK keys the split moves to 150mm and 200mm, again neighbours in SizesM.
        /// Galvanized and standard keys carry identical data in separate list instances.
        /// </summary>
        public static Dictionary<string, List<EMEAPipeOptions>> EMEAScheduleData = new Dictionary<string, List<EMEAPipeOptions>>
        {
            { "cmdMVPipe", new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("EN 10255 - Medium", "15mm", "25mm"),
                    new EMEAPipeOptions("EN 10217-1", "32mm", "300mm")
                }
            },
            { "cmdMVPipeG", new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("EN 10255 - Medium", "15mm", "25mm"),
                    new EMEAPipeOptions("EN 10217-1", "32mm", "300mm")
                }
            },
            { "cmdMVPipeUK", new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("EN 10255 - Medium", "15mm", "150mm"),
                    new EMEAPipeOptions("EN 10217-1", "200mm", "300mm")
                }
            },
            { "cmdMVPipeGUK", new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("EN 10255 - Medium", "15mm", "150mm"),
                    new EMEAPipeOptions("EN 10217-1", "200mm", "300mm")
                }
            },
        };

        /// <summary>
        /// Per routing preference rule group, families for the standard EMEA pipe, each with two
        /// size labels and a type name ending in - Red. The VPF M Threaded entries sit at 25mm, and
        /// the SP_ entries at 32mm to 300mm, so the split falls between 25mm and 32mm, which are
        /// neighbours in SizesM. Transitions differs: its threaded reducer spans 15mm to 25mm and
        /// its SP_ reducer starts at 25mm, so both share 25mm. MechanicalJoints is present here
        /// with a single flange entry, unlike in the assignment maps.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipe = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>
        {
            { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Red")
                } 
            },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap", "32mm", "300mm", "VK-EC_End Cap - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                    new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                    new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Red")
                } 
            },
            { RoutingPreferenceRuleGroupType.Crosses, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross", "32mm", "300mm", "VK-CX_Cross - Red")
                } 
            },
        };

        /// <summary>
        /// Galvanized copy of EMEAPipe: the same keys, families and size labels, with only the type
        /// names switched from - Red to - Galvanized. Each of the four EMEA maps builds its own
        /// lists, so a size or family change must be made in all four.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipeGalvanized = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>
        {
            { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap", "32mm", "300mm", "VK-EC_End Cap - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                    new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                    new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Crosses, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross", "32mm", "300mm", "VK-CX_Cross - Galvanized")
                }
            },
        };

        /// <summary>
        /// UK variant of EMEAPipe: the SP_ family names take the _UK suffix from EMEAPipesUK, while
        /// the VPF M Threaded and MV_Welded Outlet names, the size labels and the - Red type names
        /// stay the same. Junctions, as in every EMEA map, lists four entries. Its welded outlets
        /// at 15mm to 25mm and 32mm to 300mm cover the same sizes as the threaded tee at 25mm and
        /// the SP_ tee at 32mm to 300mm. One size can therefore match more than one entry, and
        /// within this class only list order tells them apart.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipeUK = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>
        {
            { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow_UK", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric_UK", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap_UK", "32mm", "300mm", "VK-EC_End Cap - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                    new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                    new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing_UK", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Red")
                }
            },
            { RoutingPreferenceRuleGroupType.Crosses, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross_UK", "32mm", "300mm", "VK-CX_Cross - Red")
                }
            },
        };

        /// <summary>
        /// Combines the _UK family names of EMEAPipeUK with the - Galvanized type names of
        /// EMEAPipeGalvanized, using the same size labels as the other three maps.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipeUKGalvanized = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>
        {
            { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow_UK", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric_UK", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap_UK", "32mm", "300mm", "VK-EC_End Cap - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                    new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                    new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing_UK", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Galvanized")
                }
            },
            { RoutingPreferenceRuleGroupType.Crosses, new List<EMEAPipeOptions>
                {
                    new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                    new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross_UK", "32mm", "300mm", "VK-CX_Cross - Galvanized")
                }
            },
        };

        /// <summary>
        /// Imperial nominal size labels, smallest first, each a key of both PipeSizeMap and
        /// SizesMap. Each label sits at the same position as its metric match in SizesM, e.g. index
        /// 3 holds 1 1/4" here and 32mm there.
        /// </summary>
        public static ObservableCollection<string> SizesI = new ObservableCollection<string>()
        {
             "1/2\"", "3/4\"", "1\"", "1 1/4\"", "1 1/2\"", "2\"",
            "2 1/2\"", "3\"", "4\"", "5\"", "6\"", "8\"", "10\"", "12\""
        };

        /// <summary>
        /// Metric labels in the same order, each a key of PipeSizeMapM and SizesMapM. SizesMapM
        /// also has 90mm, 350mm and 400mm, which are not in this list.
        /// </summary>
        public static ObservableCollection<string> SizesM = new ObservableCollection<string>()
        {
             "15mm", "20mm", "25mm", "32mm", "40mm", "50mm",
            "65mm", "80mm", "100mm", "125mm", "150mm", "200mm", "250mm", "300mm"
        };

        /// <summary>
        /// Imperial label to metric label, one pair per SizesI position, e.g. 2 1/2" gives 65mm.
        /// Indexing with a label not in SizesI, such as one typed without the inch mark, throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> PipeSizeMap = new Dictionary<string, string> { { "1/2\"", "15mm" }, { "3/4\"", "20mm" }, { "1\"", "25mm" }, { "1 1/4\"", "32mm" }, { "1 1/2\"", "40mm" }, { "2\"", "50mm" }, { "2 1/2\"", "65mm" }, { "3\"", "80mm" }, { "4\"", "100mm" }, { "5\"", "125mm" }, { "6\"", "150mm" }, { "8\"", "200mm" }, { "10\"", "250mm" }, { "12\"", "300mm" } };

        /// <summary>
        /// Exact inverse of PipeSizeMap, e.g. 65mm gives 2 1/2". If a pair is edited in one map,
        /// edit its reverse here too, or a round trip through both maps no longer returns the
        /// starting label.
        /// </summary>
        public static Dictionary<string, string> PipeSizeMapM = new Dictionary<string, string> { { "15mm", "1/2\"" }, { "20mm", "3/4\"" }, { "25mm", "1\"" }, { "32mm", "1 1/4\"" }, { "40mm", "1 1/2\"" }, { "50mm", "2\"" }, { "65mm", "2 1/2\"" }, { "80mm", "3\"" }, { "100mm", "4\"" }, { "125mm", "5\"" }, { "150mm", "6\"" }, { "200mm", "8\"" }, { "250mm", "10\"" }, { "300mm", "12\"" } };

        /// <summary>
        /// Metric label to size in feet: each value is the millimetre figure divided by 304.8, e.g.
        /// 25mm gives 25 / 304.8 = 0.0820209... and 300mm gives 0.984251.... It has seventeen keys,
        /// three more than SizesM (90mm, 350mm and 400mm). So every SizesM label resolves here, but
        /// those three keys have no imperial partner in PipeSizeMapM.
        /// </summary>
        public static Dictionary<string, double> SizesMapM = new Dictionary<string, double>
        {
           	//Metric Sizes
            { "15mm", 0.049212598425196846 },
            { "20mm", 0.06561679790026247 },
            { "25mm", 0.08202099737532809 },
            { "32mm", 0.10498687664041995 },
            { "40mm", 0.13123359580052493 },
            { "50mm", 0.16404199475065617 },
            { "65mm", 0.21325459317585302 },
            { "80mm", 0.26246719160104987 },
            { "90mm", 0.2952755905511811 },
            { "100mm", 0.32808398950131235 },
            { "125mm", 0.41010498687664043 },
            { "150mm", 0.4921259842519685 },
            { "200mm", 0.656167979002625 },
            { "250mm", 0.820209973753281 },
            { "300mm", 0.984251968503937 },
            { "350mm", 1.148293963254593 },
            { "400mm", 1.312335958005249 }
        };

        /// <summary>
        /// Imperial label to the nominal size in inches, not feet, e.g. 1 1/4" gives 1.25. The two
        /// number maps therefore differ in unit: 1" gives 1.0 here, while its metric partner 25mm
        /// gives about 0.082 in SizesMapM. Convert before comparing values taken from both maps;
        /// 1.0 inch is 1/12 = 0.0833 ft.
        /// </summary>
        public static Dictionary<string, double> SizesMap = new Dictionary<string, double>
        {
            { "1/2\"", 0.5 },
            { "3/4\"", 0.75 },
            { "1\"", 1.0 },
            { "1 1/4\"", 1.25 },
            { "1 1/2\"", 1.5 },
            { "2\"", 2.0 },
            { "2 1/2\"", 2.5 },
            { "3\"", 3.0 },
            { "4\"", 4.0 },
            { "5\"", 5.0 },
            { "6\"", 6.0 },
            { "8\"", 8.0 },
            { "10\"", 10.0 },
            { "12\"", 12.0 }
        };
    }
}
