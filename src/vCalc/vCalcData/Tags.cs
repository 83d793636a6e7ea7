/*
 * Loads the tags table into a static map from each stored key to its tag id, and rewrites the
 * whole table from that map. read fills dTags, allTags and dt. save replaces every row from dTags
 * inside one transaction and then calls read, so after it succeeds the in-memory state matches the
 * stored rows. delete empties both the table and dTags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BelsaVia;
using System.Data.SQLite;
using configNameSpace;

namespace vCalcData
{
    public class Tags
    {
        readonly string TableName = "tags";

        /// <summary>
        /// Shared by all instances; read replaces it with a newly built map rather than clearing
        /// it, so a reference taken earlier keeps the old contents.
        /// </summary>
        public static Dictionary<string, long> dTags = new Dictionary<string, long>();
        public HashSet<long> allTags = new HashSet<long>();
        DataRow row;
        public DataTable dt;

        public long Id
        {
            get { return (long)row["id"]; }
        }

        public long TagId
        {
            get { return (long)row["tag_id"]; }
        }

        public string Key
        {
            get { return (string)row["key"]; }
        }

        /// <summary>
        /// Joins tagId and viewId with configHA.qtyIdxSeperator, the same separator read splits on
        /// to recover the tag part.
        /// </summary>
        public static string getKey(long tagId, long viewId)
        {
            return tagId.ToString() + configHA.qtyIdxSeperator + viewId.ToString();
        }
        public int read()
        {
            allTags.Clear();
            Dictionary<string, long> keyTagId = new Dictionary<string, long>();

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select * from " + TableName;
                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
                foreach (DataRow dr in dt.Rows)
                {
                    // Key and TagId read from the row field, so it must point at the current row
                    // before they are used.
                    row = dr;
                    keyTagId[Key] = TagId;
                    // Only the separator's first character is used for splitting; if the first
                    // segment does not parse, id stays 0 and 0 is added.
                    long.TryParse(Key.Split(configHA.qtyIdxSeperator[0])[0], out long id);
                    allTags.Add(id);
                }
            }
            dTags = keyTagId;
            return dt.Rows.Count;
        }

        public void save()
        {
            try
            {
                using (SQLiteTransaction transaction = table.vCalcProjectSqlConnection.BeginTransaction())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                    {
                        // Deleting the sqlite_sequence entry resets the autoincrement counter, so
                        // ids of the rows inserted below start over.
                        cmd.CommandText = "delete from '" + TableName + "';";
                        cmd.CommandText += "delete from sqlite_sequence where name ='" + TableName + "';";
                        cmd.ExecuteNonQuery();

                        foreach (string key in dTags.Keys)
                        {
                            cmd.CommandText = "insert into " + TableName + " ( key,tag_id) VALUES(:key,:tag_id)";
                            cmd.Parameters.Add("key", DbType.String).Value = key;
                            cmd.Parameters.Add("tag_id", DbType.Int64).Value = dTags[key];
                            cmd.ExecuteNonQuery();
                        }

                    }
                    transaction.Commit();
                }
                // On an exception read is skipped, the uncommitted transaction is rolled back when
                // disposed, and the failure is only logged.
                read();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.SQLData, TableName + " save() error:" + ex.Message);
            }
        }

        public void delete()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "delete from " + TableName;
                    cmd.ExecuteNonQuery();
                    // dTags is emptied only after the delete statement has succeeded.
                    dTags = new Dictionary<string, long>();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.SQLData, TableName + " delete() error:" + ex.Message);
            }
        }
    }
}
