/*
 * Keeps pairs of a viewId and a tagggedElement id in the vikingTagInformation SQLite table. init()
 * creates the table when it is missing, read() loads all pairs or one view's pairs into dt, add()
 * inserts one pair and delete() removes all pairs or one view's pairs. Errors in create and delete
 * are swallowed, and a failed read() calls create() with its default, which drops and recreates
 * the table empty.
 */
using Autodesk.Revit.DB;
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace vCalcData
{
	public class VikingTagInformation
	{
		DataRow row;
		public DataTable dt;
		public long viewId
		{
			get { return ((long)row["viewId"]); }
			set { row["viewId"] = value; }
		}
		public long tagggedElement
		{
			get { return ((long)row["tagggedElement"]); }
			set { row["tagggedElement"] = value; }
		}

		public VikingTagInformation()
		{
		}
		public void setRow(DataRow r)
		{
			row = r;
		}

		public void init()
		{
			create(false);
		}
		public void create(bool forceNew = true)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
			{
				try
				{
					// With forceNew the table and its pairs are dropped first; init() passes false
					// so existing pairs are kept.
					cmd.CommandText = forceNew ? "DROP TABLE IF EXISTS vikingTagInformation;" : "";
					cmd.CommandText += "CREATE TABLE IF NOT EXISTS  vikingTagInformation('viewId' LONG,'tagggedElement' LONG);";
					cmd.ExecuteReader();
				}
				catch
				{

				}
			}
		}

		public void read(long viewId = -1)
		{
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					// -1 selects every pair and any other value filters to that view; delete()
					// uses the same convention.
					if (viewId == -1)
					{
						cmd.CommandText = "select viewId,tagggedElement from vikingTagInformation";
					}
					else
					{
						cmd.CommandText = "select viewId,tagggedElement from vikingTagInformation where viewId=:viewId";
						cmd.Parameters.Add("viewId", DbType.Int64).Value = viewId;
					}
					SQLiteDataReader reader = cmd.ExecuteReader();
					dt = new DataTable();
					dt.Load(reader);
				}

			}
			catch
			{
				// create() defaults to forceNew, so a failed select empties the table, and dt is
				// not reloaded.
				create();
			}
		}

		public void add(long vId, long eId)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
			{
				cmd.CommandText = " INSERT INTO `vikingTagInformation` (viewId, tagggedElement) Values(:viewId,:tagggedElement);";
				cmd.Parameters.Add("viewId", DbType.Int64).Value = vId;
				cmd.Parameters.Add("tagggedElement", DbType.Int64).Value = eId;
				cmd.ExecuteNonQuery();
			}

		}

		public void delete(long viewId = -1)
		{
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					if (viewId == -1)
					{
						cmd.CommandText = "Delete from vikingTagInformation";
					}
					else
					{
						cmd.CommandText = "Delete from vikingTagInformation where viewId=:viewId";
						cmd.Parameters.Add("viewId", DbType.Int64).Value = viewId;
					}
					cmd.ExecuteNonQuery();
				}

			}
			catch
			{

			}
		}

	}
}
