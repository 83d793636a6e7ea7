/*
 * Keeps the storage layout in the project database's vikingStorage table, one row per rack entry
 * with container count, rows, spacing, offset, bank flag and pipe length. The properties read from
 * whichever row was assigned. read loads dt and then checks the total container count against
 * table.plant.FlaschenAnzahl, clearing the viking BOM when they differ. If the select fails, the
 * table is recreated empty and the check is skipped. delete removes all rows, and it recreates the
 * table when the delete fails.
 */
using System;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace xDesignManagerData

{
    public class xVikingStorage  //table.vikingStorage;
    {
        private const string TableName = "vikingStorage";
        public DataTable dt;
        public DataRow row;

        public long Id { get => (long)row["id"]; }
        public string RackingType { get => (string)row["racking_type"]; }
        public long ContainerQty { get => (long)row["container_qty"]; }
        public long Rows { get => (long)row["rows"]; }
        /// <summary>
        /// REAL columns come back as double and are narrowed to float here.
        /// </summary>
        public float Spacing { get => (float)(double)row["spacing"]; }
        public float Offset { get => (float)(double)row["offset"]; }
        public float PressureReducingPipeLength { get => (float)(double)row["pressure_reducing_pipe_length"]; }
        /// <summary>
        /// Any stored value above 0 reads as true.
        /// </summary>
        public bool SingleBank { get => ((long)row["single_bank"] > 0); }

        public xVikingStorage()
        {
        }

        /// <summary>
        /// The early return after create leaves dt as it was before this call.
        /// </summary>
        public void read()
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = @"select * from vikingStorage";
                try
                {
                    SQLiteDataReader r = c.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(r);
                }
                catch
                {
                    create();
                    return;
                }
                checkValid();
            }
        }

        /// <summary>
        /// An empty table skips the check, so the BOM is kept. Otherwise container_qty is summed
        /// over all rows. For example, rows of 4 and 6 give 10; if FlaschenAnzahl is 12, the BOM
        /// table is recreated empty and reread.
        /// </summary>
        private void checkValid()
        {
            if (this.dt.Rows.Count == 0)
                return;
            long ContainerQtyTotal = 0;
            foreach (DataRow row in this.dt.Rows)
            {
                ContainerQtyTotal += (long)row["container_qty"];
            }
            if (ContainerQtyTotal != table.plant.FlaschenAnzahl)  //validation test. 
            {
                table.vikingBOM.create(); //clear out the BOM which is no good
                table.vikingBOM.read();
            }
        }

        /// <summary>
        /// Dropping first means every existing storage row is discarded, not only a missing table
        /// replaced.
        /// </summary>
        public void create()
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = @"
                    DROP TABLE IF EXISTS 'vikingStorage';
                    CREATE TABLE 'vikingStorage' (
	                    'id'	INTEGER,
	                    'racking_type'	TEXT,
	                    'container_qty'	INTEGER,
	                    'rows'	INTEGER,
	                    'spacing'	REAL,
	                    'offset'	REAL,
	                    'single_bank'	INTEGER,
                        'pressure_reducing_pipe_length' REAL,
	                    PRIMARY KEY('id')
                    );
                ";
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// id is the primary key, so a second insert with the same id fails, and this method does
        /// not catch that.
        /// </summary>
        public void insert(long id, string racking_type, long container_qty, long rows, double spacing, double offset, bool single_bank, double pressure_reducing_pipe_length)
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = @"INSERT INTO `vikingStorage` (id, racking_type, container_qty, rows, spacing, offset, single_bank, pressure_reducing_pipe_length)
                values(:id, :racking_type, :container_qty, :rows, :spacing, :offset, :single_bank, :pressure_reducing_pipe_length);";
                c.Parameters.Add("id", DbType.Int32).Value = (id);
                c.Parameters.Add("racking_type", DbType.String).Value = (racking_type);
                c.Parameters.Add("container_qty", DbType.Int32).Value = (container_qty);
                c.Parameters.Add("rows", DbType.Int32).Value = (rows);
                c.Parameters.Add("spacing", DbType.Double).Value = (spacing);
                c.Parameters.Add("offset", DbType.Double).Value = (offset);
                c.Parameters.Add("single_bank", DbType.Int32).Value = (single_bank);
                c.Parameters.Add("pressure_reducing_pipe_length", DbType.Double).Value = (pressure_reducing_pipe_length);
                c.ExecuteNonQuery();
            }
        }

        public void delete()
        {
            try
            {
                using (var c = new SQLiteCommand(table.dbProject))
                {
                    c.CommandText = @"delete from vikingStorage";
                    c.ExecuteNonQuery();
                }
            }
            catch
            {
                this.create();  //if storage table does not exist then we create it...
            }
        }
    }
}
