/*
 * Holds the fixed geometry values, the racking-type name maps and the rack lookup tables that
 * ManifoldGroup reads when it builds, places and prices a bank. The three racking maps pair the
 * same display strings with the enum, so a change to one string must be made in all three.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator {
    /// <summary>
    /// Constants for racking, manifold sizing, and cascade pressures
    /// </summary>
    public static class ManifoldConstants {
        public const float ManifoldContainerOffset = 0.32078806f;

        /// <summary>
        /// Added to ManifoldContainerOffset, this gives a row pitch of about 0.9874548, which is
        /// used both to place sets and to draw the pipes that join rows.
        /// </summary>
        public const float ManifoldRowSpacing = 0.6666667f;

        public const float OriginOffsetFromEnd = 0.57434386f;

        public const float ManifoldHeight = 6.4829397f;

        public const float SingleCounterOutletHeight = 5.325f;
        
        public const float ContainerCenterToCenterDistance = 11.795729f;

        /// <summary>
        /// Passed to MeshBuilder.AddPipe as the diameter of the black pipes that join adjacent
        /// rows.
        /// </summary>
        public const float ManifoldDiameter = 0.22916667f;

        /// <summary>
        /// Extra Y shift that buildModel gives the set at index Rows when the racking is
        /// back-to-back.
        /// </summary>
        public const float BackToBackContainerDistance = 0.9583333f;

        public enum RackingType { WALL, SINGLE, DOUBLE };
        /// <summary>
        /// The keys are the strings stored in ManifoldGroup.RackingType. Each one must also be a
        /// key of RackingTypeMapStringToEnum, or reading RackingTypeE throws KeyNotFoundException.
        /// </summary>
        public static ObservableCollection<KeyValuePair<string, RackingType>> RackingTypes = new ObservableCollection<KeyValuePair<string, RackingType>>(new Dictionary<string, RackingType>() {
            { "Wall mount", RackingType.WALL },
            { "Floor mount", RackingType.SINGLE },
            { "Back-to-back floor mount", RackingType.DOUBLE }
        });
        public static Dictionary<string, RackingType> RackingTypeMapStringToEnum = new Dictionary<string, RackingType>() {
            { "Wall mount", RackingType.WALL },
            { "Floor mount", RackingType.SINGLE },
            { "Back-to-back floor mount", RackingType.DOUBLE }
        };
        public static Dictionary<RackingType, string> RackingTypeEnumToString = new Dictionary<RackingType, string>() {
            { RackingType.WALL, "Wall mount" }, { RackingType.SINGLE, "Floor mount" }, { RackingType.DOUBLE, "Back-to-back floor mount" }
        };

        /// <summary>
        /// The outer key is the row count, 1 to 3, and the inner key is a row length in containers,
        /// from 3 to 18 in steps of 3. getRacking treats the largest inner key as one full rack and
        /// scans the sorted keys upward to cover the remainder. 18 is also the per-row limit in
        /// validateRows.
        /// </summary>
        public static Dictionary<long, SortedDictionary<long,string>> SingleSidedFloorMountRacks = new Dictionary<long, SortedDictionary<long, string>>() {
            { 1, new SortedDictionary<long, string>(){ {3,"24222" }, { 6,"24221" }, { 9,"24220" }, { 12,"24219" },{ 15,"24218" }, {18,"24217" } }},
            { 2, new SortedDictionary<long, string>(){ {3,"24215" }, { 6,"24214" }, { 9,"24213" }, { 12,"24212" },{ 15,"24211" }, {18,"24210" } }},
            { 3, new SortedDictionary<long, string>(){ {3,"24229" }, { 6,"24228" }, { 9,"24227" }, { 12,"24226" },{ 15,"24225" }, {18,"24224" } }}
        };

        public static Dictionary<long, SortedDictionary<long, string>> DoubleSidedFloorMountRacks = new Dictionary<long, SortedDictionary<long, string>>() {
            { 1, new SortedDictionary<long, string>(){ {3,"24296" }, { 6,"24295" }, { 9,"24294" }, { 12,"24293" },{ 15,"24292" }, {18,"24291" } }},
            { 2, new SortedDictionary<long, string>(){ {3,"24278" }, { 6,"24277" }, { 9,"24276" }, { 12,"24275" },{ 15,"24274" }, {18,"24273" } }},
            { 3, new SortedDictionary<long, string>(){ {3,"24289" }, { 6,"24288" }, { 9,"24287" }, { 12,"24286" },{ 15,"24285" }, {18,"24284" } }}
        };

        public static Dictionary<long, SortedDictionary<long, string>> WallMountRacks = new Dictionary<long, SortedDictionary<long, string>>() {
            { 1, new SortedDictionary<long, string>(){ {3,"24271" }, { 6,"24270" }, { 9,"24269" }, { 12,"24268" },{ 15,"24267" }, {18,"24266" } }},
            { 2, new SortedDictionary<long, string>(){ {3,"24257" }, { 6,"24256" }, { 9,"24255" }, { 12,"24254" },{ 15,"24253" }, {18,"24252" } }},
            { 3, new SortedDictionary<long, string>(){ {3,"24264" }, { 6,"24263" }, { 9,"24262" }, { 12,"24261" },{ 15,"24260" }, {18,"24259" } }}
        };

    }
}
