/*
 * Looks up pipe specifications in the design manager database's RohreALL table and exposes the
 * columns of one current row as typed properties. read selects the rows for a pipe class,
 * dimension, nominal pressure and connection, loads them into dt and makes the first one the
 * current row. setRow can point the properties at any other row. Each property reads row directly,
 * so none of them can be used before a successful read or a setRow call, because row starts out
 * null.
 */
namespace xDesignManagerData;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;
using System.Windows.Forms;

public class RohreALL
{

    /// <summary>
    /// Replaced with a new table on every read, so it only ever holds the rows from the latest
    /// query.
    /// </summary>
    public DataTable dt = new DataTable();
    public DataTable dtView = new DataTable();// this is a limited version for display.
	private const string TableName = "RohreALL";
	/// <summary>
	/// Set by read or setRow; every property below reads from it.
	/// </summary>
	public DataRow row;// current row

	public RohreALL()
    {
        eventsOn();
    }
    public void eventsOn()
    {

    }

    public void eventsOff()
    {
        
    }
    public void setRow(DataRow r)
    {
        row = r;
    }
    /// <summary>
    /// Each property uses a direct cast, so it throws if the column is DBNull or is stored as a
    /// different type.
    /// </summary>
    public int ArtNr
    {
        get { return (int)row["ArtNr"]; }
    }
    public string PipeClass
    {
        get { return (string)row["PipeClass"]; }
    }
    public string Quality
    {
        get { return (string)row["Quality"]; }
    }
    public int Dimension
    {
        get { return (int)row["Dimension"]; }
    }
    public double k_s
    {
        get { return (double)row["k_s"]; }
    }
    public double NomPressure
    {
        get { return (double)row["nomPressure"]; }
    }

    public string Connection
    {
        get { return (string)row["Connection"]; }
    }
    public double D
    {
        get { return (double)row["D"]; }
    }
    public double s
    {
        get { return (double)row["s"]; }
    }
    public double d_1
    {
        get { return (double)row["d_1"]; }
    }
    public double weight
    {

        get { return (double)row["weight"]; }
    }
    public double length
    {

        get { return (double)row["length"]; }
    }

    public string TextDeutsch
    {
        get { return (string)row["TextDeutsch"]; }
    }
    public string TextEnglish
    {
        get { return (string)row["TextEnglish"]; }
    }

    /// <summary>
    /// Returns 0 when at least one row matches and 1 when none does. startNode and endNode are used
    /// only in the error message, to say which pipe was not found.
    /// </summary>
    public int read(string pipeClass, long dimension, double nomPressure, string connection, int startNode,int endNode)
    {
        using (SQLiteCommand command = new SQLiteCommand("select * from RohreALL where PipeClass=:PipeClass and Dimension=:Dimension and nomPressure=:nomPressure  and Connection=:Connection order by s DESC", table.dbDesignManager))
		{
			command.Parameters.Add("PipeClass", DbType.String).Value = pipeClass;
			command.Parameters.Add("Dimension", DbType.Int32).Value = dimension;
			command.Parameters.Add("nomPressure", DbType.String).Value = nomPressure;
			command.Parameters.Add("Connection", DbType.String).Value = connection;

			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				dt = new DataTable();
				dt.Load(reader);

				// With no match, it logs twice, the second time through res.Str, and returns 1
				// without changing row, so row keeps its earlier value.
				if (dt.Rows.Count == 0)
				{
					log.fatal(log.eApp.alter, "Pipe information was not found :" + pipeClass + " " + dimension.ToString() + " " + connection+" "+nomPressure.ToString(), false);
					log.fatal(log.eApp.alter, res.Str($"Pipe information was not found for pipe class {pipeClass} dimension {dimension} pressure {nomPressure} connection {connection}.\r\nThis means that the pipe at {startNode}-{endNode} is not in the database."),true);
					return 1;
				}
				// Because of the ORDER BY s DESC, the first row is the match with the largest s.
				row = dt.Rows[0];

			}
		}
		return 0;
	}
}
