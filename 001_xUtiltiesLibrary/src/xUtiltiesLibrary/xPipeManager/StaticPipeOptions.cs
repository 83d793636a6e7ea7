/*
 * Holds the fixed option data that the pipe tools draw on: the choice lists for size, schedule,
 * fitting style and finish; the tables that map each routing preference group to a fitting for
 * each fitting style; the regional pipe tables with their size ranges; and the lookups between
 * nominal size labels and numbers. Almost all of it is public static fields built once when the
 * type is first used, so every caller shares the same instances. The Sizes property is the only
 * computed member, and it picks the metric or imperial size list from UseMetric. The size strings
 * are the link between the tables: labels from the choice lists and the regional ranges are the
 * keys of the size maps at the end.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace xUtiltiesLibrary.xPipeManager
{
    /// <summary>
    /// Every member is shared process-wide state. Adding to, removing from or replacing one of
    /// these collections changes it for every later reader, including any UI bound to the
    /// ObservableCollection lists.
    /// </summary>
    public static class StaticPipeOptions
    {
        /// <summary>
        /// Returns one of the two stored collection instances rather than a copy, so a view bound
        /// to it sees item changes made through SizesM or SizesI. Switching the unit system changes
        /// which instance is returned on the next read, but does not notify existing bindings.
        /// </summary>
        public static ObservableCollection<string> Sizes
        {
            get
            {
                // UseMetric is read on every access, so assigning it later changes the result of
                // the next read. For example, with UseMetric true this returns the list starting
                // "15mm", and with it false the list starting "1/2\"".
                if (UseMetric)
                {
                    return SizesM;
                }
                else
                {
                    return SizesI;
                }
            }
        }
        /// <summary>
        /// Maps the UseMetric flag to a display label: true gives "Metric" and false gives
        /// "Imperial". Both bool values are present, so the indexer cannot miss.
        /// </summary>
        public static Dictionary<bool, string> MetricOptions = new Dictionary<bool, string>() { { true, "Metric" }, { false, "Imperial" } };
        /// <summary>
        /// There are 14 imperial nominal sizes, in ascending order. Each one is aligned by index
        /// with SizesM and also appears as a key in both SizesMap and PipeSizeMap. For example,
        /// index 4 is "1 1/2\"" here and "40mm" in SizesM.
        /// </summary>
        public static ObservableCollection<string> SizesI = new ObservableCollection<string>() { "1/2\"", "3/4\"", "1\"", "1 1/4\"", "1 1/2\"", "2\"", "2 1/2\"", "3\"", "4\"", "5\"", "6\"", "8\"", "10\"", "12\"" };
        /// <summary>
        /// There are 14 metric sizes, each the counterpart of the SizesI entry at the same index.
        /// Every entry is a key of SizesMapM and PipeSizeMapM, so looking up any choice taken from
        /// this list succeeds. SizesMapM also has some keys that are absent here.
        /// </summary>
        public static ObservableCollection<string> SizesM = new ObservableCollection<string>() { "15mm", "20mm", "25mm", "32mm", "40mm", "50mm", "65mm", "80mm", "100mm", "125mm", "150mm", "200mm", "250mm", "300mm" };
        /// <summary>
        /// Lists the pipe schedule labels offered as choices, from the lightest schedule to the
        /// heaviest.
        /// </summary>
        public static ObservableCollection<string> PipeSchedules = new ObservableCollection<string>() { "Schedule 7", "Schedule 10", "Schedule 40", "Schedule 80" };
        /// <summary>
        /// Offers eight outlet types for tee branches. Nothing shown in this class maps these
        /// labels to family names.
        /// </summary>
        public static ObservableCollection<string> TeeOutletTypes = new ObservableCollection<string>() { "Tee", "GOL", "POL", "Instaseal", "Mech Tee (Strap)", "Mech Tee (Coupling - Grooved)", "Mech Tee (Coupling - Threaded)", "Grooved MPT Branch" };
        /// <summary>
        /// Offers four fitting styles. Each label is matched by name to one of the four assignment
        /// tables below: Threaded, Grooved, SR Grooved and Class 300 Threaded.
        /// </summary>
        public static ObservableCollection<string> FittingType = new ObservableCollection<string>() { "Threaded", "Grooved", "SR Grooved", "Class 300 Threaded" };
        /// <summary>
        /// Collects the outlet family names as plain strings, with ten entries. Because it is a
        /// List rather than an ObservableCollection, bound views get no change notifications from
        /// it.
        /// </summary>
        public static List<string> AllOutlets = new List<string>() { "VPF GOL", "VPF POL", "VPF Instaseal", "VPF 2 Welded Outlet", "VPF 3 Welded Outlet", "VPF 4 Welded Outlet", "VPF Grooved Tee MPT Branch", "VPF Mech Tee Strap", "VPF Mech Tee Coupling Grooved", "VPF Mech Tee Coupling Threaded" };
        /// <summary>
        /// Lists the 11 grooved family names. Every fitting named in GroovedAssignments and
        /// SRGroovedAssignments appears in this list.
        /// </summary>
        public static List<string> GroovedFittings = new List<string>() { "VPF Grooved ADACAP", "VPF Grooved Concentric Reducer", "VPF Grooved Coupling", "VPF Grooved Cross", "VPF Grooved Eccentric Reducer", "VPF SR Grooved Elbow", "VPF Grooved Elbow", "VPF Grooved End Cap", "VPF Grooved Red Coupling", "VPF SR Grooved Tee", "VPF Grooved Tee" };
        /// <summary>
        /// Maps six routing preference groups to a fitting: elbows, transitions, unions, caps,
        /// junctions and crosses. Other groups, such as MechanicalJoints, are absent, so the
        /// indexer throws KeyNotFoundException for them and TryGetValue returns false. Plain string
        /// values compile here only because PipeFittingAssignment accepts an implicit conversion
        /// from string.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> GroovedAssignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>() { { RoutingPreferenceRuleGroupType.Elbows, "VPF Grooved Elbow" },
            { RoutingPreferenceRuleGroupType.Transitions, "VPF Grooved Red Coupling" },
            { RoutingPreferenceRuleGroupType.Unions, "VPF Grooved Coupling" },
            { RoutingPreferenceRuleGroupType.Caps, "VPF Grooved End Cap" },
            { RoutingPreferenceRuleGroupType.Junctions, "VPF Grooved Tee" },
            { RoutingPreferenceRuleGroupType.Crosses, "VPF Grooved Cross" } };
        /// <summary>
        /// Same six keys as GroovedAssignments. It differs only in the Elbows and Junctions
        /// entries, which name the SR grooved elbow and tee. Transitions, unions, caps and crosses
        /// share the same grooved families.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> SRGroovedAssignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>() { { RoutingPreferenceRuleGroupType.Elbows, "VPF SR Grooved Elbow" },
            { RoutingPreferenceRuleGroupType.Transitions, "VPF Grooved Red Coupling" },
            { RoutingPreferenceRuleGroupType.Unions, "VPF Grooved Coupling" },
            { RoutingPreferenceRuleGroupType.Caps, "VPF Grooved End Cap" },
            { RoutingPreferenceRuleGroupType.Junctions, "VPF SR Grooved Tee" },
            { RoutingPreferenceRuleGroupType.Crosses, "VPF Grooved Cross" } };
        /// <summary>
        /// Threaded counterpart of the grooved tables, with the same six keys. Every value is one
        /// of the names in ThreadedFittings.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> ThreadedAssignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>() { { RoutingPreferenceRuleGroupType.Elbows, "VPF Threaded Elbow" },
            { RoutingPreferenceRuleGroupType.Transitions, "VPF Threaded Reducer" },
            { RoutingPreferenceRuleGroupType.Unions, "VPF Threaded Coupling" },
            { RoutingPreferenceRuleGroupType.Caps, "VPF Threaded Cap" },
            { RoutingPreferenceRuleGroupType.Junctions, "VPF Threaded Tee" },
            { RoutingPreferenceRuleGroupType.Crosses, "VPF Threaded Cross" } };
        /// <summary>
        /// Five of the six entries use the two-string PipeFittingAssignment constructor. Crosses
        /// relies on the implicit string conversion instead, so that entry carries only the first
        /// string. Each first string appears in Threaded300Fittings.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> Threaded300Assignments = new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>() { { RoutingPreferenceRuleGroupType.Elbows, new PipeFittingAssignment("VPF MI Threaded Elbow", "Class 300 Threaded Elbow") },
            { RoutingPreferenceRuleGroupType.Transitions, new PipeFittingAssignment("VPF MI Threaded Reducer", "Class 300 Threaded Reducer") },
            { RoutingPreferenceRuleGroupType.Unions, new PipeFittingAssignment("VPF MI Threaded Coupling", "Class 300 Threaded Coupling") },
            { RoutingPreferenceRuleGroupType.Caps, new PipeFittingAssignment("VPF MI Threaded Cap", "Class 300 Threaded Cap") },
            { RoutingPreferenceRuleGroupType.Junctions, new PipeFittingAssignment("VPF MI Threaded Tee", "Class 300 Threaded Tee") },
            { RoutingPreferenceRuleGroupType.Crosses, "VPF MI Threaded Cross" } };
        /// <summary>
        /// Lists the 44 European regional fitting family names. The family names used in EMEAPipe
        /// and EMEAPipeGalvanized are all taken from this list.
        /// </summary>
        public static List<string> EMEAPipesEU = new List<string>() { "SP_Pipe Fittings_Fireking_VK-ANR_Nipple Adaptor Reducing_MultiPort", "SP_Pipe Fittings_Fireking_VK-AN_Nipple Adaptor_MultiPort", "SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric", "SP_Pipe Fittings_Fireking_VK-CRT_Reducer_Concentric", "SP_Pipe Fittings_Fireking_VK-CX_Cross", "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_MultiPort", "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_Transition", "SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow", "SP_Pipe Fittings_Fireking_VK-EA_End All", "SP_Pipe Fittings_Fireking_VK-ECD_End Cap Drilled", "SP_Pipe Fittings_Fireking_VK-EC_End Cap", "SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing", "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_Flange", "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_MultiPort", "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_Flange", "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_MultiPort", "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Flange", "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_MultiPort", "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Union", "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Flange", "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_MultiPort", "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Union", "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Flange", "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_MultiPort", "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Union", "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_Flange", "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_MultiPort", "SP_Pipe Fittings_Fireking_VK-MTG & VK-MTG2_Mechanical Tee Grooved_Spud", "SP_Pipe Fittings_Fireking_VK-MTT & VK-MTT2_Mechanical Tee Threaded_Spud", "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Flange", "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_MultiPort", "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Union", "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange", "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_MultiPort", "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union", "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Flange", "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_MultiPort", "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Union", "SP_Pipe Fittings_Fireking_VK-RTT_Tee_Reducing", "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_Flange", "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_MultiPort", "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_Flange", "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_MultiPort", "SP_Pipe Fittings_Fireking_VK-ST_Sprinkler Tee_Spud"};
        /// <summary>
        /// Also has 44 entries, each ending in the "_UK" suffix, but in a different order from
        /// EMEAPipesEU. Code that pairs the two lists should match entries by name, not by index.
        /// EMEAPipeUK and EMEAPipeUKGalvanized draw their regional family names from this list.
        /// </summary>
        public static List<string> EMEAPipesUK = new List<string>() { "SP_Pipe Fittings_Fireking_VK-CX_Cross_UK", "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-DC_Reducing Coupling_Transition_UK", "SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric_UK", "SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow_UK", "SP_Pipe Fittings_Fireking_VK-EA_End All_UK", "SP_Pipe Fittings_Fireking_VK-ECD_End Cap Drilled_UK", "SP_Pipe Fittings_Fireking_VK-EC_End Cap_UK", "SP_Pipe Fittings_Fireking_VK-ANR_Nipple Adaptor Reducing_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-AN_Nipple Adaptor_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-CRT_Reducer_Concentric_UK", "SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing_UK", "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_Flange_UK", "SP_Pipe Fittings_Fireking_VK-FAA_Flange Adaptor_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_Flange_UK", "SP_Pipe Fittings_Fireking_VK-FAP_Flange Adaptor_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Flange_UK", "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-FC2_Flexible Coupling_Union_UK", "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Flange_UK", "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-FCH_Heavy Flexible Coupling_Union_UK", "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Flange_UK", "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-FC_Flexible Coupling_Union_UK", "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_Flange_UK", "SP_Pipe Fittings_Fireking_VK-FTP_Flange Adaptor Threaded_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-MTG & VK-MTG2_Mechanical Tee Grooved_Spud_UK", "SP_Pipe Fittings_Fireking_VK-MTT & VK-MTT2_Mechanical Tee Threaded_Spud_UK", "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Flange_UK", "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-RC2_Rigid Coupling_Union_UK", "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange_UK", "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union_UK", "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Flange_UK", "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Multi Port_UK", "SP_Pipe Fittings_Fireking_VK-RC_Rigid Coupling_Union_UK", "SP_Pipe Fittings_Fireking_VK-RTT_Tee_Reducing_UK", "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_Flange_UK", "SP_Pipe Fittings_Fireking_VK-SFA_Split Flange Adaptor ANSI_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_Flange_UK", "SP_Pipe Fittings_Fireking_VK-SFP_Split Flange Adaptor PN16_MultiPort_UK", "SP_Pipe Fittings_Fireking_VK-ST_Sprinkler Tee_Spud_UK" };
        /// <summary>
        /// Lists the two welded outlet family names that are shared by all four EMEA routing
        /// tables. They are the first two Junctions entries in each table.
        /// </summary>
        public static List<string> EMEAGeneral = new List<string> { "MV_Welded Outlet_Grooved", "MV_Welded Outlet_Threaded" };
        /// <summary>
        /// Holds nine threaded family names. It includes a flange, a union and a weld outlet that
        /// ThreadedAssignments does not use.
        /// </summary>
        public static List<string> ThreadedFittings = new List<string>() { "VPF Threaded Cap", "VPF Threaded Coupling", "VPF Threaded Cross", "VPF Threaded Elbow", "VPF Threaded Flange", "VPF Threaded Reducer", "VPF Threaded Tee", "VPF Threaded Union", "VPF Weld Olet" };
        /// <summary>
        /// Lists the eight family names for the Class 300 threaded style. It has no weld outlet
        /// entry, unlike ThreadedFittings.
        /// </summary>
        public static List<string> Threaded300Fittings = new List<string>() { "VPF MI Threaded Cap", "VPF MI Threaded Coupling", "VPF MI Threaded Cross", "VPF MI Threaded Elbow", "VPF MI Threaded Flange", "VPF MI Threaded Reducer", "VPF MI Threaded Tee", "VPF MI Threaded Union" };
        /// <summary>
        /// Offers two choices for how a four-way branch is built: a cross fitting or welded
        /// outlets.
        /// </summary>
        public static ObservableCollection<string> CrossOutletTypes = new ObservableCollection<string>() { "Cross", "Welded Outlets" };
        /// <summary>
        /// Offers three pressure class labels. They are independent of FittingType, even though
        /// that list also has a "Class 300 Threaded" entry.
        /// </summary>
        public static ObservableCollection<string> FittingClass = new ObservableCollection<string>() { "Class 125", "Class 150", "Class 300" };
        /// <summary>
        /// Lists the material choices for fittings.
        /// </summary>
        public static ObservableCollection<string> FittingMaterial = new ObservableCollection<string>() { "Cast Iron", "Ductile Iron", "Malleable Iron" };
        /// <summary>
        /// Lists the finish choices. The regional tables encode finish separately, through their
        /// galvanized variants, rather than reading this list.
        /// </summary>
        public static ObservableCollection<string> FittingFinish = new ObservableCollection<string>() { "Painted", "Galvanized" };
        /// <summary>
        /// Uses four command keys, and the same four keys appear in EMEAPipesDesc and
        /// EMEAScheduleData. A key taken from one of these three tables can therefore be used in
        /// the other two. The values are display titles.
        /// </summary>
        public static Dictionary<string, string> EMEAPipes = new Dictionary<string, string>() { { "cmdMVPipe", "MV Pipe - Standard" }, { "cmdMVPipeG", "MV Pipe - Galvanized" }, { "cmdMVPipeUK", "MV Pipe - Standard - UK" }, { "cmdMVPipeGUK", "MV Pipe - Galvanized - UK" } };
        /// <summary>
        /// Gives a short size-system description for each command key. The two UK keys are the ones
        /// marked as imperial-only.
        /// </summary>
        public static Dictionary<string, string> EMEAPipesDesc = new Dictionary<string, string>() { { "cmdMVPipe", "Metric and Imperial Sizes" }, { "cmdMVPipeG", "Metric and Imperial Sizes" }, { "cmdMVPipeUK", "Imperial Sizes Only" }, { "cmdMVPipeGUK", "Imperial Sizes Only" } };
        /// <summary>
        /// For each command key, holds two EMEAPipeOptions built with a name and two size strings.
        /// In every entry the first size is no larger than the second, so each pair reads as a size
        /// range. For the standard and galvanized keys, the break between the two entries falls
        /// after 25mm. For the UK keys it falls after 150mm. For example, 100mm falls in the second
        /// entry for cmdMVPipe but in the first entry for cmdMVPipeUK.
        /// </summary>
        public static Dictionary<string, List<EMEAPipeOptions>> EMEAScheduleData = new Dictionary<string, List<EMEAPipeOptions>>
        {{"cmdMVPipe", new List<EMEAPipeOptions>(){new EMEAPipeOptions("EN 10255 - Medium", "15mm", "25mm"), new EMEAPipeOptions("EN 10217-1", "32mm", "300mm") } },
        { "cmdMVPipeG", new List<EMEAPipeOptions>(){new EMEAPipeOptions("EN 10255 - Medium", "15mm", "25mm"), new EMEAPipeOptions("EN 10217-1", "32mm", "300mm") } },
        { "cmdMVPipeUK", new List<EMEAPipeOptions>(){new EMEAPipeOptions("EN 10255 - Medium", "15mm", "150mm"), new EMEAPipeOptions("EN 10217-1", "200mm", "300mm") } },
        { "cmdMVPipeGUK", new List<EMEAPipeOptions>(){new EMEAPipeOptions("EN 10255 - Medium", "15mm", "150mm"), new EMEAPipeOptions("EN 10217-1", "200mm", "300mm") } } };
        /// <summary>
        /// Maps seven routing groups, MechanicalJoints included, to ordered lists of
        /// EMEAPipeOptions. Each option holds a family name, two size bounds and a fourth string.
        /// Some ranges overlap. Transitions has one range ending at 25mm and another starting at
        /// 25mm, and Junctions has four entries with two pairs of overlapping ranges. Which family
        /// serves 25mm therefore depends on how the consumer orders or chooses among entries, and
        /// list order is the only ordering these tables carry.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipe = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>() { { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Red")} },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Red")} },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")} },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap", "32mm", "300mm", "VK-EC_End Cap - Red")} }, {RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>() { new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")} },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Red")} },
            { RoutingPreferenceRuleGroupType.Crosses ,new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross", "32mm", "300mm", "VK-CX_Cross - Red")}} };
        /// <summary>
        /// Has the same keys, family names and size bounds as EMEAPipe. Only the fourth string of
        /// the regional entries changes, ending in "Galvanized" instead of "Red". The generic
        /// threaded and welded outlet entries are identical to those in EMEAPipe.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipeGalvanized = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>() { { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap", "32mm", "300mm", "VK-EC_End Cap - Galvanized")} },{RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>() { new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Crosses ,new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross", "32mm", "300mm", "VK-CX_Cross - Galvanized")}} };
        /// <summary>
        /// Mirrors EMEAPipe entry for entry, with the regional family names switched to their "_UK"
        /// variants from EMEAPipesUK. The size bounds, fourth strings, generic threaded entries and
        /// welded outlet entries are unchanged.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipeUK = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>() { { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow_UK", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Red")} },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric_UK", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Red")} },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")} },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap_UK", "32mm", "300mm", "VK-EC_End Cap - Red")} },{RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>() { new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Red")} },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing_UK", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Red")} },
            { RoutingPreferenceRuleGroupType.Crosses ,new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross_UK", "32mm", "300mm", "VK-CX_Cross - Red")}} };
        /// <summary>
        /// Combines the two variations: it uses the "_UK" family names of EMEAPipeUK and the
        /// "Galvanized" fourth strings of EMEAPipeGalvanized. Its keys, list order and size bounds
        /// match the other three EMEA tables.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> EMEAPipeUKGalvanized = new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>() { { RoutingPreferenceRuleGroupType.Elbows, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Elbow", "25mm", "25mm", "Generic Threaded Elbow"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-E11-E22-E45-E90_Elbow_UK", "32mm", "300mm", "VK-E11-E22-E45-E90_Elbow - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Transitions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Reducer", "15mm", "25mm", "Generic Threaded Reducer"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CRG&VK-ER_Reducer_Concentric&Eccentric_UK", "25mm", "300mm", "VK-CRG & VK-ER_Reducer - Concentric & Eccentric - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Unions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Coupling", "25mm", "25mm", "DI Threaded Coupling"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Union_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Caps, new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cap", "25mm", "25mm", "DI Threaded Cap"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-EC_End Cap_UK", "32mm", "300mm", "VK-EC_End Cap - Galvanized")} },{RoutingPreferenceRuleGroupType.MechanicalJoints, new List<EMEAPipeOptions>() { new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-RCA_Rigid Coupling-Angle Style_Flange_UK", "32mm", "300mm", "VK-RCA_Coupling - Rigid (Angle Style) - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Junctions, new List<EMEAPipeOptions>() { new EMEAPipeOptions("MV_Welded Outlet_Threaded", "15mm", "25mm", "Welded Outlet_Threaded"),
                new EMEAPipeOptions("MV_Welded Outlet_Grooved", "32mm", "300mm", "Welded Outlet_Grooved"),
                new EMEAPipeOptions("VPF M Threaded Tee", "25mm", "25mm", "Generic Threaded Tee"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-ET&VK-RTG_Tee_Equal&Reducing_UK", "32mm", "300mm", "VK-ET & VK-RTG_Tee - Equal & Reducing - Galvanized")} },
            { RoutingPreferenceRuleGroupType.Crosses ,new List<EMEAPipeOptions>() { new EMEAPipeOptions("VPF M Threaded Cross", "25mm", "25mm", "Generic Threaded Cross"),
                new EMEAPipeOptions("SP_Pipe Fittings_Fireking_VK-CX_Cross_UK", "32mm", "300mm", "VK-CX_Cross - Galvanized")}} };
        /// <summary>
        /// Copies the flag's value once, when the type is initialised. Later changes to the source
        /// flag are not seen here unless this field is assigned again. Sizes reads this field on
        /// every access, so its choice follows this copy rather than the source.
        /// </summary>
        public static bool UseMetric = utilsNameSpace.convertMetricImperial.isMetric;
        /// <summary>
        /// Stores each metric size as millimetres divided by 304.8, which gives feet, the internal
        /// length unit of the Revit API. For example, 40mm becomes 40 / 304.8 = 0.13123 ft. It has
        /// 17 keys, three more than SizesM (90mm, 350mm and 400mm). Every size string used in the
        /// EMEA tables is a key here.
        /// </summary>
        public static Dictionary<string, double> SizesMapM = new Dictionary<string, double>()
        {
            { "15mm",  0.049212598425196846 },
            { "20mm",  0.06561679790026247 },
            { "25mm",  0.08202099737532809 },
            { "32mm",  0.10498687664041995 },
            { "40mm",  0.13123359580052493 },
            { "50mm",  0.16404199475065617 },
            { "65mm",  0.21325459317585302 },
            { "80mm",  0.26246719160104987 },
            { "90mm",  0.2952755905511811 },
            { "100mm",  0.32808398950131235 },
            { "125mm",  0.41010498687664043 },
            { "150mm",  0.4921259842519685 },
            { "200mm",  0.656167979002625 },
            { "250mm",  0.820209973753281 },
            { "300mm",  0.984251968503937 },
            { "350mm",  1.148293963254593 },
            { "400mm",  1.312335958005249 }
        };
        /// <summary>
        /// Values are nominal inches, not feet. For example, "1 1/2\"" gives 1.5, which is 0.125 ft
        /// after dividing by 12. The mapped metric counterpart, "40mm", gives 0.1312 ft through
        /// SizesMapM. Imperial and metric nominal sizes are therefore not numerically equal.
        /// </summary>
        public static Dictionary<string, double> SizesMap = new Dictionary<string, double>()
        {
            { "1/2\"",  0.5 },
            { "3/4\"",  0.75 },
            { "1\"",  1 },
            { "1 1/4\"",  1.25 },
            { "1 1/2\"",  1.5 },
            { "2\"",  2 },
            { "2 1/2\"",  2.5 },
            { "3\"",  3 },
            { "4\"",  4 },
            { "5\"",  5 },
            { "6\"",  6 },
            { "8\"",  8 },
            { "10\"",  10 },
            { "12\"",  12 }
        };

        /// <summary>
        /// Converts each SizesI label to its SizesM counterpart at the same index. For example, "1
        /// 1/2\"" maps to "40mm". Its 14 keys are exactly the SizesI entries.
        /// </summary>
        public static Dictionary<string, string> PipeSizeMap = new Dictionary<string, string>()
        {
            { "1/2\"", "15mm" },
            { "3/4\"", "20mm" },
            { "1\"", "25mm" },
            { "1 1/4\"", "32mm" },
            { "1 1/2\"", "40mm" },
            { "2\"", "50mm" },
            { "2 1/2\"", "65mm" },
            { "3\"", "80mm" },
            { "4\"", "100mm" },
            { "5\"", "125mm" },
            { "6\"", "150mm" },
            { "8\"", "200mm" },
            { "10\"", "250mm" },
            { "12\"", "300mm" }
        };
        /// <summary>
        /// Is the exact inverse of PipeSizeMap, so a label taken through one map and back through
        /// the other returns unchanged. Metric sizes that exist only in SizesMapM, such as "90mm",
        /// have no entry here. The indexer throws KeyNotFoundException for them.
        /// </summary>
        public static Dictionary<string, string> PipeSizeMapM = new Dictionary<string, string>()
        {
            { "15mm",  "1/2\"" },
            { "20mm",  "3/4\"" },
            { "25mm",  "1\"" },
            { "32mm",  "1 1/4\"" },
            { "40mm",  "1 1/2\"" },
            { "50mm",  "2\"" },
            { "65mm",  "2 1/2\"" },
            { "80mm",  "3\"" },
            { "100mm",  "4\"" },
            { "125mm",  "5\"" },
            { "150mm",  "6\"" },
            { "200mm",  "8\"" },
            { "250mm",  "10\"" },
            { "300mm",  "12\"" }
        };
    }

}
