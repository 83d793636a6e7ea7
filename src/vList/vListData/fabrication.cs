using System;
using System.Linq;
using System.Data;

namespace vListData
{
    /// <summary>
    /// fabricated parts - not pipes or thread pieces, just stuff like hangers, rod, flanges
    /// </summary>

    public class Fabrication
    {
        public delegate void partsChangedEventDelegate(string action);

        public static event partsChangedEventDelegate partsChanged;


        public virtual string TableName { get; set; } = "fabrication";

        public Fabrication()
        {

        }

        public DataTable dtFabricationParts { get; set; }


        public bool isEmpty
        {
            get
            {
                return dtFabricationParts == null || dtFabricationParts.Rows == null || dtFabricationParts.Rows.Count == 0;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal; a null passes
        /// through as null, which concatenation then turns into an empty string, so it is stored as
        /// ''.
        /// </summary>
        private static string sqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Every call adds a new row under a fresh gid; inserting the same part twice gives two
        /// rows, not a higher quantity.
        /// </summary>
        public void insertPart(string pgid, string pieceGid = "", long elementId = 0)
        {
            string newGuid = Guid.NewGuid().ToString();

            SqlUtils.executeNonQuery(" insert into " + TableName + " (gid,part_gid,piece_gid,element_id)  values " +
                "('" + newGuid + "','" + sqlText(pgid) + "','" + sqlText(pieceGid) + "','" + elementId.ToString() + "'); ");

            if (partsChanged != null)
                partsChanged("insert");
        }

        public void delete(string pgid)
        {
            // Deleting a gid with no matching row affects nothing, but partsChanged still fires
            // with "delete".
            SqlUtils.executeNonQuery(" delete from " + TableName + " where gid='" + sqlText(pgid) + "'; ");

            if (partsChanged != null)
                partsChanged("delete");
        }

        internal void duplicate(DataRow dr)
        {
            string newGuid = Guid.NewGuid().ToString();

            // The copy keeps only part_gid and qty from the source row; element_id, piece and line
            // links and notes are not carried over. The casts throw if either column is DBNull.
            SqlUtils.executeNonQuery(" insert into " + TableName + " (gid,part_gid,qty) values ('" + newGuid + "','" + sqlText((string)dr["part_gid"]) + "','" + ((long)dr["qty"]).ToString()
                + "'); ");

            if (partsChanged != null)
                partsChanged("duplicate");
        }

        /// <summary>
        /// This does not raise partsChanged, so listeners are not told about field edits made this
        /// way.
        /// </summary>
        internal void setLineFieldValue(string gid, string fieldName, string value)
        {
            Update.saveNowComponent(TableName, fieldName, value, " where gid='" + sqlText(gid) + "'", true);
        }



        internal DataTable read( bool showAll)
        {
            // The first half lists catalogue parts joined by part_gid. The second lists rows tied
            // to a Revit family with no part_gid, with the line name taken from a weld line first,
            // then a thread line. When showAll is false, the first half groups by part_gid and the
            // second by family and dimensions, and the line name is blanked for any group whose
            // qty sum exceeds 1, since such a group can span several lines.
            string sql = 
                "select '' as revit_family, lp.id, lp.gid,lp.part_gid," + (showAll? "lp.qty" : "sum(lp.qty)") + " as qty  , " +
                "IIF(lp.revit_family is null or lp.revit_family='', c.name, lp.revit_family) as name, lp.notes, lp.element_id,lp.column,lp.table_name,lp.line_gid, line_name " + configNameSpace.configCommon.loc_image + " from "
                + TableName + " lp join " +
                table.componentParts.TableName + " c on c.gid=lp.part_gid  where lp.part_gid!='' " + (showAll ? "" : "group by lp.part_gid") +
                " union " +
                "select revit_family , lp.id,'' as gid,'' as part_gid," + (showAll ? "lp.qty" : "count(lp.qty)") + " as qty , lp.revit_family || ' ' ||lp.dimensions  as name, " +
                "lp.notes, lp.element_id ,lp.column,lp.table_name,lp.line_gid,iif(" + (showAll ? "lp.qty" : "sum(lp.qty)") + "> 1,'', " + 
                " IIF(wl.line_name is not null,wl.line_name,IIF(tl.line_name is not null, tl.line_name,'')))" +
                " as line_name " + configNameSpace.configCommon.loc_image + " from " +
                TableName + " lp  left join " + table.threadPieces.TableName + " tp on tp.gid=lp.piece_gid  left join " + table.threadLines.TableName + 
                " tl on tl.gid=tp.line_gid left join " + table.weldOutlet.TableName + " wp on wp.gid=lp.piece_gid  left join " + table.weldLines.TableName + 
                " wl on wl.gid=wp.line_gid  where lp.revit_family != '' and lp.part_gid=''" + (showAll ? "" : "group by revit_family,dimensions");
            // The result is kept on the instance so isEmpty reflects the last read.
            dtFabricationParts = SqlUtils.read(sql);
            return dtFabricationParts;
        }

        internal void add(string gidPiece, string gidLine, string lineName, string familyName, string typeName, long elementId, string dims, string column, string table)
        {
            string newGuid = Guid.NewGuid().ToString();
            //Checking if element_ID already exists and if it does delete it to update with the newest values
            string sql = "delete from " + TableName + "  where element_id='" + elementId.ToString() + "';" +
                "insert into " + TableName + "  (gid,piece_gid,line_gid,line_name,revit_family,revit_typename,element_id,column,table_name,dimensions) values " +
               "('" + newGuid + "','" + sqlText(gidPiece) + "','" + sqlText(gidLine) + "','" + sqlText(lineName) + "','" + sqlText(familyName) + "','" + sqlText(typeName) + "','" + elementId.ToString() + "','" + 
               sqlText(column) + "','" + sqlText(table) + "','" + sqlText(dims) + "');";
            // No partsChanged event is raised for this add/replace.
            SqlUtils.executeNonQuery(sql);
        }
    }
}
