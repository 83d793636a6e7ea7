/*
 * Moves miscellaneous loose parts between the OLE DB MiscData table and the project's looseParts
 * table, in both directions. import checks the counts on every row, then replaces all looseParts
 * rows of origin LANVOZO with one row per MiscData row. export walks looseParts sorted by
 * line_name and origin. It writes a MiscHeader row whenever the section changes and a MiscData row
 * for each part. dt keeps the rows loaded by the last import.
 */
using LANVOZO;
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using vListData;
using static BelsaVia.log;

namespace LANVOZO
{
    internal class MiscData
    {
        const string TableName = "MiscData";
        public DataTable dt;
        private DataRow row;

        public int import(OleDbConnection conn)
        {
            info(eApp.vList, "Start import table:" + TableName);

            using (var cmd1 = new OleDbCommand())
            {
                cmd1.Connection = conn;
                cmd1.CommandText = "Select * from " + TableName;
                OleDbDataReader dr1 = cmd1.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr1);
                // Returning before the delete below keeps the existing LANVOZO rows when the
                // source table is empty.
                if (dt.Rows.Count == 0)
                {
                    return 0;
                }
                row = dt.Rows[0];
            }
            // Counts are parsed for all rows before anything is deleted, so one non-numeric Quan
            // or NumDups throws here while looseParts is still intact.
            foreach (DataRow checkRow in dt.Rows)
            {
                int.Parse(checkRow["Quan"].ToString());
                int.Parse(checkRow["NumDups"].ToString());
            }
            SqlUtils.executeNonQuery($"delete from looseParts where origin='LANVOZO';");
            foreach (DataRow itemRow in dt.Rows)
            {
                int quan = int.Parse(   itemRow["Quan"].ToString());
                int dups = int.Parse(   itemRow["NumDups"].ToString());
                string pn =             itemRow["AltPn"].ToString();
                if (pn.Length == 0) pn=             itemRow["PN"].ToString();
                
                // line_name is SectionId, a dot, then RefNum, and qty is Quan times NumDups, so
                // Quan 2 with NumDups 3 stores 6. AltPn is used as the part number unless it is
                // empty.
                SqlUtils.executeNonQuery($@"insert into looseParts (gid,line_name,qty,description,part_number,origin) values (
                    {SqlUtils.SqlGid},
                    '{SqlUtils.fixText(itemRow["SectionId"].ToString())+"."+SqlUtils.fixText(itemRow["RefNum"].ToString())}',
                    '{quan*dups}',
                    '{SqlUtils.fixText(itemRow["Nomenclature"].ToString())}',
                    '{SqlUtils.fixText(pn)}',
                     'LANVOZO'); ");
            }
            return 0;
        }
        internal void export(OleDbConnection conn)
        {
            info(eApp.vList, "Start export table:" + TableName);
            try
            {
                string ddl = "select * from looseParts order by line_name,origin";
                DataTable dt = SqlUtils.read(ddl);
                using (var oleCmd = new OleDbCommand())
                {
                    oleCmd.CommandType = CommandType.Text;
                    oleCmd.Connection = conn;
                    int dups = 1;
                    string lastSectionId = "";
                    foreach (DataRow row in dt.Rows)
                    {
                        string s = (string)row["line_name"];
                        string[] sp = s.Split('.');
                        // The section id is the text before the first dot of line_name, or origin
                        // when that text is empty. The sort keeps a section's rows next to each
                        // other.
                        string sectId = SqlUtils.fixText(sp.Length > 0 ? sp[0] : s);
                        if (sectId == "")
                            sectId = (string)row["origin"];
                        // dups numbers the rows inside a section and becomes RefNum. Line names
                        // A.1, A.2 and B.1 give an A header with RefNums 1 and 2, then a B header
                        // with RefNum 1.
                        if (sectId == lastSectionId) dups++;
                        else
                        {
                            dups = 1;
                            ddl = "insert into MiscHeader (SectionId,NumDups) values ('" + ComponentCommon.fixedLength(sectId, 10) + "','1');";
                            oleCmd.CommandText = ddl;
                            oleCmd.ExecuteNonQuery();
                        }
                        lastSectionId = sectId;
                        long qty = (long)row["qty"];
                        s = (string)row["description"];
                        string pn = (string)row["part_number"];
                        // Quan takes the whole stored qty and NumDups is written as 1, which
                        // undoes the multiplication done on import.
                        ddl = "insert into MiscData (SectionId,RefNum,Quan,NumDups,Nomenclature,AltPn,PN) values ('" + ComponentCommon.fixedLength(sectId, 10) + "','" +
                            ComponentCommon.fixedLength(dups.ToString(), 4) + "','" + qty.ToString() + "','1','" +
                            ComponentCommon.fixedLength(s, 30).Replace("'", "''") + "','" +
                            ComponentCommon.fixedLength(pn, 24).Replace("'", "''") + "',''); ";
                        oleCmd.CommandText = ddl;
                        oleCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is logged, rows already inserted stay, and the end message below is
                // still written.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "Failed export table:" + TableName + " error=" + e.Message, true);
            }
            info(eApp.vList, "End export table:" + TableName);
        }
    }
}
