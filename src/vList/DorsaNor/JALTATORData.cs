/*
 * Holds process-wide static state for the tracing code: sets of element ids, maps between ids and
 * Guids, concurrent collections for extracted geometry, and read-only views of configuration
 * flags. The static constructor hooks the project-changed event so that ExistingData is replaced
 * with a fresh instance whenever that event fires. The other collections are not reset by that
 * handler and keep their contents across projects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using static FenmeRia.ConnectedPipeUtils;
using static configNameSpace.config_vList;
using vList.Managers;
using vList.helpers;

namespace DorsaNor {
    public static class JALTATORData {
        public static HashSet<long> UsedElements = new HashSet<long>();//Setup Variables
        public static HashSet<long> StopElements = new HashSet<long>();
        public static HashSet<long> ALClaimedElements = new HashSet<long>();
        public static Document doc = null;
        public static Dictionary<long, ConnectedElementGroup> resolved = new Dictionary<long, ConnectedElementGroup>();
        public static Random rnd = new Random();
        public static bool Enable3DExtraction = true;
        public static Dictionary<Guid?, List<ConnectedElementGroup>> GlobalExtraElements = new Dictionary<Guid?, List<ConnectedElementGroup>>();
        public static ExtractedData ExistingData = new ExtractedData();
        public static Extractor Extractor = new Extractor();
        public static Dictionary<Guid, int> InterfaceIndex = new Dictionary<Guid, int>();
        public static Dictionary<long, Guid> RealClaimedIndex = new Dictionary<long, Guid>();
        public static Dictionary<Guid, long> APToRealClaimedIndex = new Dictionary<Guid, long>();
        internal static ConcurrentQueue<ConnectedElementGroup> Queue;
        internal static ConcurrentBag<ExtractedGeometry> extractedGeometries = new ConcurrentBag<ExtractedGeometry>();
        internal static ConcurrentBag<SimpleDuplicatedGeometry> duplicatedGeometries = new ConcurrentBag<SimpleDuplicatedGeometry>();
        /// <summary>
        /// Runs once, before the first use of any member, so the handler is registered only after
        /// something touches this class; project changes raised before then do not reset
        /// ExistingData.
        /// </summary>
        static JALTATORData() {
            fileManager.projectChangedEvent += OnProjectChanged;
        }

        /// <summary>
        /// Both arguments are ignored, so every project change, whatever its action, discards the
        /// previous extracted data.
        /// </summary>
        static void OnProjectChanged(string action, bool bInitial) {
            ExistingData = new ExtractedData();
        }

        /// <summary>
        /// Each Break property reads the configuration value on every access, so configuration
        /// changes take effect on the next read.
        /// </summary>
        public static bool BreakOnPipeType {
            get { return StockListTraceBreakOnPipeType; }
        }
        public static bool BreakAboveSize {
            get { return StockListTraceBreakAboveSize; }
        }
        public static double BreakAboveSizeV {
            get { return StockListTraceBreakAboveSizeV; }
        }
        public static bool BreakBelowSize {
            get { return StockListTraceBreakBelowSize; }
        }
        public static double BreakBelowSizeV {
            get { return StockListTraceBreakBelowSizeV; }
        }
        public static bool BreakOnDirectionChange {
            get { return StockListTraceBreakOnDirectionChange; }
        }
        public static HashSet<long> GlobalExtraElementsClaimed { get; internal set; }//This is only really useful in rtm mode
    }
}
