/*
 * Keeps the project database's vikingScreenshots table, which holds at most six named images, each
 * with a selected_for_print flag. The constructor subscribes to table.pipe's change event, so
 * table.pipe must exist when an instance is created. After that, any pipe change deletes every
 * stored screenshot. Every database error in this class is logged as fatal rather than thrown.
 */
using System;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace xDesignManagerData
{
    public class VikingScreenshots
    {
        public DataTable dt;

        public VikingScreenshots()
        {
            table.pipe.pipeChangeEvent += Pipe_pipeChangeEvent;
        }

        /// <summary>
        /// The only action that keeps the screenshots is "resetResults"; every other action string
        /// clears the table.
        /// </summary>
        private void Pipe_pipeChangeEvent(string action)
        {
            if (action == "resetResults")
            {
                return;  //will reset results - no point deleting screenshots!
            }
            delete();
        }

        /// <summary>
        /// Replaces dt with all rows ordered by id. If the query fails, dt is not replaced.
        /// </summary>
        public void read()
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    c.CommandText = @"select * from vikingScreenshots order by id";
                    SQLiteDataReader r = c.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(r);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.DESIGN_MANAGER, "vikingscreenshots read " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// After inserting, the method repeatedly counts rows and deletes the one with the lowest
        /// id while more than six remain. The count starts at 99 only so the loop is entered. For
        /// example, with 8 rows, two passes each delete the oldest row, and a third pass counts 6
        /// and stops.
        /// </summary>
        public void insert(string name, string image)
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    c.CommandText = @"insert into vikingScreenshots (  name, image) VALUES( :name, :image)";
                    c.Parameters.Add("name", DbType.String).Value = name;
                    c.Parameters.Add("image", DbType.String).Value = image;
                    c.ExecuteNonQuery();

                    //now delete 1 row if count greater than 6. Must do this so we only have 6 screenshots.
                    long imageCount = 99;
                    while (imageCount > 6)
                    {
                        c.CommandText = @"select count() from vikingScreenShots;";
                        imageCount = (long)c.ExecuteScalar();
                        if (imageCount > 6)
                        {
                            c.CommandText = @"delete from vikingScreenshots where id=(select min(id) from vikingscreenshots)";
                            c.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.DESIGN_MANAGER, "vikingscreenshots insert " + ex.Message, true);
                }
            }
        }

        internal void delete()
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    c.CommandText = @"delete from vikingScreenshots";
                    c.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.DESIGN_MANAGER, "vikingscreenshots delete" + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// A null isChecked stores NULL in selected_for_print. A null id is bound as NULL, which
        /// matches no row.
        /// </summary>
        internal void set(string id, bool? isChecked)
        {
            using (var c = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    c.CommandText = @"update vikingScreenshots set selected_for_print=:selected where id=:id";
                    c.Parameters.Add("selected", DbType.Boolean).Value = isChecked.HasValue ? (object)isChecked.Value : DBNull.Value;
                    c.Parameters.Add("id", DbType.String).Value = (object)id ?? DBNull.Value;
                    c.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.DESIGN_MANAGER, "vikingscreenshots set " + ex.Message, true);
                }
            }
        }
    }
}
