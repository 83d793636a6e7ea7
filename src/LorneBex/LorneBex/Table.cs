using System;
using System.Data.SQLite;
using BelsaVia;

namespace LorneBex
{
    /// <summary>
    /// Gets an the table of a project file
    /// </summary>
    public static class table
    {
        /// <summary>
        /// gets the sql connection of the alter project specified in open()
        /// </summary>
        public static SQLiteConnection alterSqlConnection { get; set; }

        /// <summary>
        /// Opens a project
        /// </summary>
        /// <param name="prjFilePath"></param>
        public static void open(string prjFilePath)
        {

            // Failures are logged and not thrown; alterSqlConnection may then hold an unopened
            // connection.
            try
            {
                // Only one project connection exists at a time, so the previous one is closed
                // first.
                close();
                // Foreign keys are enabled on every connection, so merge inserts and deletes are
                // checked against them.
                alterSqlConnection = new SQLiteConnection(
                    @"Data Source=" + prjFilePath + ";Version=3;foreign keys=true");

                alterSqlConnection.Open();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingDraw, "Failed to open :" + prjFilePath + Environment.NewLine + ex.Message, true);
            }
        }
        /// <summary>
        /// Closes a project or does nothing if no project is open
        /// </summary>
        public static void close()
        {
            try
            {
                alterSqlConnection?.Close();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VikingDraw, "Error closing alter connection: " + ex.Message);
            }
            finally
            {
                // Cleared even if Close threw, so later calls see no connection.
                alterSqlConnection = null;
                // Clear ADO.NET connection pools to release file handles
                SQLiteConnection.ClearAllPools();
            }
        }
    }
}
