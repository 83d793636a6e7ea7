/*
 * Holds the integer codes for component subcategory types in one enum nested in Subcategory. Code
 * elsewhere compares these codes with integers stored in the database, so what matters is each
 * member's number, not its position. The members are neither contiguous nor declared in numeric
 * order.
 */
namespace vListReports.reports.common
{
    public class Subcategory
    {
        #region enum
        /// <summary>
        /// All the subcategories.
        /// </summary>
        public enum eSubCategoryType
        {
            /// <summary>
            /// ALNENEX_ATR selects hanger pipe pieces by this value, so it must stay 0 to match
            /// opt_atr_pieces.component_type.
            /// </summary>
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
            /// <summary>
            /// ATR is 1001, between HangerRings at 1000 and ShortRodCoupling at 1002, although it
            /// is declared after Clamps at 1007. Changing a number here changes which stored rows
            /// match the member.
            /// </summary>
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
        }
        #endregion
    }
}  // end of namespace
