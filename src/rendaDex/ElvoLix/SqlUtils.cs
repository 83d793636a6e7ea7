/*
 * Runs SQL text on the shared connection in table.SqlConnection and turns results into scalars,
 * tables, lists and dictionaries. Statements are built by joining strings, with fixText and inline
 * Replace calls doubling single quotes in values placed inside quoted literals. When the
 * connection is null, the helpers run nothing and return null or an empty result. Errors are
 * logged and turned into null or empty results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace ElvoLix
{
	public static class SqlUtils
	{
		public static string SqlGid
		{
			get
			{
				// Evaluated by SQLite itself, so each row gets a fresh lowercase random hex
				// identifier in 8-4-4-4-12 groups, with a fixed 4 at the start of the third group.
				return "lower( hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || '4' || substr(hex( randomblob(2)), 2) || '-' || substr('ab89', 1 + (abs(random()) % 4) , 1) || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)) )  ";
			}
		}

		internal static string updateChangeSql()
		{
			// The sortable "s" format writes local time as yyyy-MM-ddTHH:mm:ss.
			return "update version set components ='" + DateTime.Now.ToString("s") + "' ;";
		}

		public static string fixText(string name)
		{
			// Null becomes an empty string; otherwise it's becomes it''s and surrounding spaces
			// are dropped.
			if (name != null)
				return name.Replace("'", "''").Trim();
			return "";
		}

		public static int execute(string strSql)
		{
			object o = executeScalar(strSql);
			// Returns 0 when the statement yields a value and 1 when it yields null, which also
			// covers errors and a missing connection.
			return o == null ? 1 : 0;
		}
		public static object executeScalar(string strSql, bool logError = true)
		{
			try
			{
				if (ElvoLix.table.SqlConnection != null)
				{
					using (SQLiteCommand command = new SQLiteCommand(ElvoLix.table.SqlConnection))
					{
						command.CommandText = strSql;
						return command.ExecuteScalar();
					}
				}
			}
			catch (Exception ex)
			{
				if (logError)
					BelsaVia.log.fatal(BelsaVia.log.eApp.REPORTS, "execSql " + strSql + " error:" + ex.Message, true);
				return null;
			}
			return null;
		}
		public static void executeNonQuery(string strSql)
		{
			try
			{
				if (ElvoLix.table.SqlConnection != null)
				{
					using (SQLiteCommand command = new SQLiteCommand(ElvoLix.table.SqlConnection))
					{
						command.CommandText = strSql;
						command.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.REPORTS, "execSql " + strSql + " error:" + ex.Message, true);
			}
		}

		public static System.Data.DataTable read(string strSql)
		{
			DataTable dt = new DataTable();
			try
			{
				// Any failure, including a null reader, leaves an empty table.
				dt.Load(reader(strSql));
			}
			catch { }
			return dt;
		}
		public static SQLiteDataReader reader(string strSql)
		{
			try
			{
				if (ElvoLix.table.SqlConnection != null)
				{
					using (SQLiteCommand cmd = new SQLiteCommand(ElvoLix.table.SqlConnection))
					{
						cmd.CommandText = strSql;
						return cmd.ExecuteReader();
					}
				}
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.REPORTS, "reader SQL:" + strSql + " ex:" + ex.Message, true);
			}
			return null;
		}

		public static bool isEmpty(string tableName)
		{
			return (long)executeScalar("SELECT COUNT(rowid) from " + tableName) == 0;
		}

		public static List<string> getList(string strSql)
		{
			return read(strSql).AsEnumerable().Select(p => { return p.Field<string>(0); }).ToList();
		}

		public static Dictionary<string, string> getDict(string strSql)
		{
			// Takes the first two columns as key and value; a repeated key makes ToDictionary
			// throw.
			return read(strSql).AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
						row => row.Field<string>(1));
		}

		public static List<string> columnNames(string tableName)
		{
			return read("PRAGMA table_info(" + tableName + ")").AsEnumerable().Select(p => { return p.Field<string>("name"); }).ToList();
		}

		public static string getCreateTable(string tableName)
		{
			return executeScalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name ='" + tableName?.Replace("'", "''") + "';")?.ToString();
		}

		public static List<string> tableNames()
		{
			return read("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;").AsEnumerable().Select(p => { return p.Field<string>("name"); }).ToList();
		}
		public static bool Exists(string tableName)
		{
			// The name comparison ignores case on both sides.
			return executeScalar("SELECT name FROM sqlite_master WHERE type='table' AND Lower(name)='" + tableName.ToLower().Replace("'", "''") + "';") != null;
		}
		public static bool IsEmpty(string tableName)
		{
			// A missing table counts as empty, as does a null count result.
			if (!Exists(tableName))
				return true;
			object o = executeScalar("select count(1) from  " + tableName.ToLower() + ";");
			return (o == null || (long)o == 0);
		}

		public static bool DatabaseIsValid(string filename)
		{
		
			// FailIfMissing makes a nonexistent file fail to open instead of being created.
			// Opening and rolling back an empty transaction tests that the file is usable.
			using (System.Data.SQLite.SQLiteConnection db = new System.Data.SQLite.SQLiteConnection(@"Data Source=" + filename + ";FailIfMissing=True;"))
			{
				try
				{
					db.Open();
					using (System.Data.SQLite.SQLiteTransaction trans = db.BeginTransaction())
					{
						trans.Rollback();
					}
					db.Close();
				}
				catch (Exception ex)
				{
					BelsaVia.log.fatal(BelsaVia.log.eApp.REPORTS, ex.Message, true);
					return false;
				}
			}
			return true;
		}
	}
}
