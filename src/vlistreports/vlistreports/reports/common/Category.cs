/*
 * Holds the category table name, a DataTable slot, the category kinds with their display labels,
 * and two static helpers that build SQL filters on the e_type column of a given table alias. The
 * helpers return bare OR chains without parentheses, so a caller that joins them with AND must
 * wrap them itself.
 */
using System.Collections.Generic;
using System.Data;
using static vListReports.reports.common.Category;
using static vListReports.reports.common.Components;

namespace vListReports.reports.common
{
    public class Category
    {
        public readonly string TableName = "category";
        public DataTable dt;

        public enum eCategoryType
        {
            Misc,
            Fittings,
            Grooved,
            PDB,        // Pipe Domestic Black
            PDG,        // Pipe Domestic Galvanized
            PIB,        // Pipe Imported Black
            PIG,        // Pipe Imported Galvanized
            HangerKits,
            Hidden,
            Weld,
            Parts,
            PartKits
        }
        /// <summary>
        /// Display label for each category kind; all twelve enum members have an entry, so the
        /// indexer finds any of them.
        /// </summary>
        public  Dictionary<eCategoryType, string> dCategoryTypes = new Dictionary<eCategoryType, string>()
        {
            { eCategoryType.Misc, "Misc"},
            { eCategoryType.Fittings, "Fittings"},
            { eCategoryType.Grooved, "Grooved Fittings"},
            { eCategoryType.PDB, "Pipe Domestic Black"},
            { eCategoryType.PDG, "Pipe Domestic Galv"},
            { eCategoryType.PIB, "Pipe Imported Black"},
            { eCategoryType.PIG, "Pipe Imported Galv"},
            { eCategoryType.HangerKits, "Hanger Kits"},
            { eCategoryType.Weld, "Weld"},
            { eCategoryType.Hidden, "Hidden"},
            { eCategoryType.Parts, "Parts"},
            { eCategoryType.PartKits, "Part Kits"}

        };

        public static string pipeEtypeSql(string x)
        {
            // The values 3 to 6 line up with the ordinals of PDB through PIG in eCategoryType; x
            // is the table alias placed in front of each e_type test.
            return x + ".e_type == '" + 3 + "' or " + x + ".e_type == '" + 4 + "' or " + x + ".e_type == '" + 5 + "' or " + x + ".e_type == '" + 6 + "'";
        }
        public static string fittingSql(string x)
        {
            // The values 1, 2 and 10 line up with the ordinals of Fittings, Grooved and Parts.
            return x + ".e_type='" + 1 + "' or " + x + ".e_type='" + 2 + "' or " + x + ".e_type='" + 10 + "'";
        }
    }
}
