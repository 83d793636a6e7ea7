/*
 * Checks the project database by running a fixed list of SQL count queries, each looking for rows
 * in one table that have no match in another. check returns the message of the first query whose
 * count is above zero, an empty string when every count is zero, or the exception text with a
 * prefix when a query fails. Checks run in list order, so only the first problem found is
 * reported.
 */
namespace xDesignManagerData;
using System.Collections.Generic;
using System.Data.SQLite;

public class IntegrityCheck
{

	#region the overlay
	/// <summary>
	/// Pairs a query, which must return a single count, with the message to show when that count is
	/// above zero.
	/// </summary>
	public class Check
    {
        public string sql;
        public string msg;
        public Check(string sql , string msg)
        {
            this.sql = sql;
            this.msg = msg;
        }
    }

    // This is to check our database for errors.  Add tests as we need them.
    public static List<Check> checks = new List<Check>()
    {

        new Check("select count() from raumteile left join raeume on raeume.raum=raumteile.raum where raeume.raum IS NULL", "Rooms exist in Raum that are not in Raumteile"),
        new Check("select count() from Druckausgleich left join Raeume on Raeume.raum=Druckausgleich.Raumname where Raeume.raum IS NULL", "Rooms exist in Raeume that are not in Druckausgleich"),
        new Check("select count() from Duesen left join raeume on raeume.raum=Duesen.raum where raeume.raum IS NULL", "Nozzles exist that are not assigned to a valid room." + System.Environment.NewLine+ System.Environment.NewLine +
			"In the nozzles tab delete, then add the nozzles that are assigned to a room that is not in the room volume tab."),
        new Check("select count() from raeume left join Druckausgleich on raeume.raum=Druckausgleich.Raumname where Druckausgleich.Raumname IS NULL", "Rooms exist in Druckausgleich that are not in Raeume")
    };
	#endregion

	public static string check()
	{		// to validate all is well with the design manager and the project.
		string message = "";
		try
		{
			// One command is reused for every query; only its CommandText changes between checks.
			using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
			{
				foreach (var item in checks)
				{
					command.CommandText = item.sql;
					// The cast expects ExecuteScalar to return a long, which the SQLite provider
					// gives for count(). The break stops at the first failing check, so later
					// checks are not run.
					if ((long)command.ExecuteScalar() > 0) { message = item.msg; break; };
				}
			}
		}
		catch (Exception e)
		{
			return "integrityCheck validate " + e.Message;
		}
		return message;

	}
}
