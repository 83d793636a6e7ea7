/*
 * Holds the numeric subcategory type codes and a SubCategory object that reads text columns from a
 * DataRow. It also holds lookup tables that turn type codes and pipe schedule codes into display
 * labels. table.initComponents builds one shared instance with the parameterless constructor. The
 * dictionaries are instance fields, so each instance carries its own copies.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

using BelsaVia;
namespace vListData
{
    public class SubCategory
    {
        /// <summary>
        /// Every member has an explicit number, so reordering the members does not change any
        /// value. Casting an integer that is not listed gives an unnamed value rather than an
        /// error.
        /// </summary>
        public enum eSubCategoryType
        {
            UnKnown = 0,
            Fitting = 5,
            Color = 10,
            Nipples = 12,
            EndPrep = 21,
            EndPrepThread = 22,
            Hangers = 500,
            PipeStands = 501,
            PartsKit = 502,
            WeldPipe = 3,
            ISPDrop = 4,
            ThreadPipe = 13,
            WeldOutlet = 14,
            WeldFitting = 15,
            Length = 106,
            WeldedFlanges = 18,
            ThreadFlanges = 19,
            WeldFitPosition = 92,
            WeldFitPositionAll = 93,
            WeldFittingSize = 102,
            WeldDiameter = 103,
            ThreadDiameter = 104,
            CenterLength = 107,
            RunLength = 108,
            Notes = 110,
            ThreadFittingSizes = 111,
            Qty = 112,
            NotesThread = 206,
            MakeOn = 200,
            DrillHoles = 400,
            Rod = 401,
            ManualWelds = 402,
            FunctionKeys = 999,
            HangerRings = 1000,
            Clamps = 1007,
            ATR = 1001,
            ShortRodCoupling = 1002,
            Washers = 1003,
            Bolts = 1004,
            WoodScrews = 1005,
            Anchors = 1009,
            CapsPlugs = 1010,
            ISPropDiameter = 1011,
            ISPDropFitting = 1012,
            Bulk = 1020,
            LaborCharge = 1021
        };

        /// <summary>
        /// Readonly: only an initializer or a constructor can assign it.
        /// </summary>
        private readonly DataRow row;
        public DataTable dt;
        /// <summary>
        /// Each getter casts the column value straight to string, so a NULL (DBNull) or a non-text
        /// column throws InvalidCastException.
        /// </summary>
        public string GID { get => (string)row["gid"]; }
        public string CategoryGID { get => (string)row["category_gid"]; }
        public string Name { get => (string)row["name"]; }
        public string Owner { get => (string)row["owner"]; }
        public string Notes { get => (string)row["notes"]; }
        /// <summary>
        /// Kept as text, so sorting by it compares strings: "10" comes before "9".
        /// </summary>
        public string SortOrder { get => (string)row["sort_order"]; }
        public readonly string TableName = "subcategory";

        /// <summary>
        /// Display labels for the full set of types. Some enum members, such as Washers, Anchors
        /// and ThreadPipe, have no entry, so indexing with them throws KeyNotFoundException; use
        /// TryGetValue where the code may be any enum value.
        /// </summary>
        public Dictionary<eSubCategoryType, string> dSubCatTypeAll = new Dictionary<eSubCategoryType, string>
        { { eSubCategoryType.UnKnown ,"Unknown"}
            ,{ eSubCategoryType.WeldOutlet ,"Weld Outlet"}
            ,{ eSubCategoryType.WeldFitting ,"Weld Fitting"}
            ,{ eSubCategoryType.Fitting ,"Fitting"}
            ,{ eSubCategoryType.Color ,"Color"}
            ,{ eSubCategoryType.EndPrep ,"End Prep Weld"}
            ,{ eSubCategoryType.EndPrepThread ,"End Prep Thread"}
            ,{ eSubCategoryType.WeldPipe ,"Pipe"}
            ,{ eSubCategoryType.Length ,"Length"}
            ,{ eSubCategoryType.ThreadFlanges ,"Thread Flanges"}
            ,{ eSubCategoryType.DrillHoles ,"DrillHoles"}
            ,{ eSubCategoryType.Rod ,"Rod"}
            ,{ eSubCategoryType.ManualWelds ,"Manual Welds"}
            ,{ eSubCategoryType.FunctionKeys ,"Function Keys"}
            ,{ eSubCategoryType.Hangers ,"Hangers"}
            ,{ eSubCategoryType.PipeStands ,"Pipe Stands"}
            ,{ eSubCategoryType.PartsKit ,"Parts Kit"}
            ,{ eSubCategoryType.HangerRings ,"Hanger Rings"}
            ,{ eSubCategoryType.Clamps ,"Clamps"}
            ,{ eSubCategoryType.ATR ,"ATR"}
            ,{ eSubCategoryType.ShortRodCoupling ,"Short Rod Coupling"}
            ,{ eSubCategoryType.Bolts ,"Bolts"}
            ,{ eSubCategoryType.WoodScrews ,"Wood Screws"}
            ,{ eSubCategoryType.CapsPlugs ,"Caps and Plugs"}
            ,{ eSubCategoryType.Nipples ,"Nipples"}
            ,{ eSubCategoryType.WeldFitPosition ,"Fit pos"}
            ,{ eSubCategoryType.ISPDrop ,"ISP Drop"}
            ,{ eSubCategoryType.ISPDropFitting ,"ISP Drop Fitting"}
            ,{ eSubCategoryType.Bulk ,"Bulk/Stock"}
            ,{ eSubCategoryType.LaborCharge ,"Labor Charge"}
        };
        /// <summary>
        /// A narrower label set: it lacks EndPrep, EndPrepThread, Length, FunctionKeys and
        /// WeldFitPosition from dSubCatTypeAll. Its CapsPlugs label begins with a space, so
        /// comparing it with the dSubCatTypeAll label needs a trim.
        /// </summary>
        public Dictionary<eSubCategoryType, string> dSubCatType = new Dictionary<eSubCategoryType, string>
        { { eSubCategoryType.UnKnown ,"Unknown"}
            ,{ eSubCategoryType.WeldOutlet ,"Weld Outlet"}
            ,{ eSubCategoryType.WeldFitting ,"Weld Fitting"}
            ,{ eSubCategoryType.Fitting ,"Fitting"}
            ,{ eSubCategoryType.WeldPipe ,"Pipe"}
            ,{ eSubCategoryType.ThreadFlanges ,"Thread Flanges"}
            ,{ eSubCategoryType.DrillHoles ,"DrillHoles"}
            ,{ eSubCategoryType.Rod ,"Rod"}
            ,{ eSubCategoryType.ManualWelds ,"Manual Welds"}
            ,{ eSubCategoryType.Hangers ,"Hangers"}
            ,{ eSubCategoryType.PipeStands ,"Pipe Stands"}
            ,{ eSubCategoryType.PartsKit ,"Parts Kit"}
            ,{ eSubCategoryType.HangerRings ,"Hanger Rings"}
            ,{ eSubCategoryType.Clamps ,"Clamps"}
            ,{ eSubCategoryType.ATR ,"ATR"}
            ,{ eSubCategoryType.ShortRodCoupling ,"Short Rod Coupling"}
            ,{ eSubCategoryType.Bolts ,"Bolts"}
            ,{ eSubCategoryType.WoodScrews ,"Wood Screws"}
            ,{ eSubCategoryType.CapsPlugs ," Caps and Plugs"}
            ,{ eSubCategoryType.Color ,"Color"}
            ,{ eSubCategoryType.Nipples ,"Nipples"}
            ,{ eSubCategoryType.ISPDrop ,"ISP Drop"}
            ,{ eSubCategoryType.ISPDropFitting ,"ISP Drop Fitting"}
            ,{ eSubCategoryType.Bulk ,"Bulk/Stock"}
            ,{ eSubCategoryType.LaborCharge ,"Labor Charge"}
        };

        /// <summary>
        /// Keys are codes, not schedule numbers: 1 shows "Sch 10", 3 "Sch 30", 4 "Sch 40", 8 "Sch
        /// 80", and 7 "Sch 7".
        /// </summary>
        public Dictionary<long, string> dPipeSchedule = new Dictionary<long, string>
        { { 7 ,"Sch 7"}
            ,{ 1 ,"Sch 10"}
            ,{ 3 ,"Sch 30"}
            ,{ 4 ,"Sch 40"}
            ,{ 8 ,"Sch 80"}
        };
    }
}
