/*
 * Keeps the vikingBOM table of part numbers and quantities in the project database. read reloads
 * dt; if the select fails, it recreates the table empty and returns an empty dt. create drops and
 * recreates the table, so it also serves to clear the bill of materials, as xVikingStorage does.
 * partnumber is the primary key, so inserting the same part number twice fails, and insert does
 * not catch that.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using ZenbeRel;
using BelsaVia;
using xDesignManagerData;

namespace xDesignManagerData
{
    public class xVikingBOM
    {
        private const string TableName = "vikingBOM";
        public DataTable dt;
        public DataRow row;

        public string PartNumber { get => (string)row["partnumber"]; }
        public double Quantity { get => (double)row["quantity"]; }

        public xVikingBOM()
        {
        }

        public DataTable read()
        {
            dt = new DataTable();
            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = @"select * from vikingBOM";
                try
                {
                    SQLiteDataReader r = c.ExecuteReader();
                    dt.Load(r);
                }
                catch
                {
                    create();
                }
            }
            return dt;
        }

        public void create()
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = @"
                    DROP TABLE IF EXISTS 'vikingBOM';
                    CREATE TABLE 'vikingBOM' ('partnumber'	TEXT,'quantity'	REAL,PRIMARY KEY('partnumber'));";
                c.ExecuteNonQuery();
            }
        }

        public void insert(string partnumber, double quantity)
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = @"INSERT INTO `vikingBOM` (partnumber, quantity)
                values(:partnumber, :quantity);";
                c.Parameters.Add("partnumber", DbType.String).Value = (partnumber);
                c.Parameters.Add("quantity", DbType.Double).Value = (quantity);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true, meaning stop, only when the BOM has no rows, FlaschenAnzahl is above 1 and
        /// the user answers anything but Yes. It returns false in every other case. Calling it also
        /// reloads dt through read.
        /// </summary>
        public bool noManifoldMaterialsWarning()
        {
            if ((read().Rows.Count == 0) && (table.plant.FlaschenAnzahl > 1))
                if (MsgBox.Show(res.Str("Your system has a manifold, but you have not run the storage layout generator to create the manifold materials. Do you want to continue anyway?"),
                   MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return true;
            return false;
        }
    }
}
