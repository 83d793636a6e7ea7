/*
 * Attaches another SQLite file to the project connection under the schema name z, so queries can
 * use its tables as z.name, and detaches it again; detach only works while z is attached.
 */
namespace xDesignManagerData;
using System.Data.SQLite;

public class utils
{
    #region master to project
    public static void detach()
    {
		using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
		{
			command.CommandText = "DETACH z;";
			command.ExecuteNonQuery();
		}
    }
    public static void attach(string filePath)
    {
		using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
		{
			command.CommandText = "Attach @filePath as z; ";
			command.Parameters.AddWithValue("@filePath", filePath);
			command.ExecuteNonQuery();
		}
	}
    #endregion
}
