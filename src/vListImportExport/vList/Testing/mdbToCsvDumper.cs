/*
 * Exports a fixed set of seven tables from an Access database, opened through the ACE OLE DB
 * provider, into one CSV file per table, and can also list the user tables the database holds.
 * DumpMdbToCsv checks the paths, opens one connection and passes it to DumpTableToCsv for each
 * table in turn. That method checks the name with TableExists, then streams every row through
 * EscapeCsvField into <table>.csv. Errors are reported through tests.Msg, which logs the message
 * and returns the code it was given, so each message call also supplies the return value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;
namespace vList.Testing
{
    /// <summary>
    /// Quick test utility to dump the core MDB tables to CSV format for comparison testing
    /// </summary>
    public static class MdbToCsvDumper
    {
        /// <summary>
        /// Dumps the core tables from the MDB file to CSV format
        /// </summary>
        /// <param name="mdbFilePath">Path to the MDB file</param>
        /// <param name="outputDirectory">Directory to save CSV files (optional, defaults to the directory of the MDB file)</param>
        /// <returns>0 on success, negative on error</returns>
        public static int DumpMdbToCsv(string mdbFilePath, string outputDirectory = null)
        {
            // A null or empty path returns -1 before the file system is touched, and a path to a
            // missing file returns -2.
            if (string.IsNullOrEmpty(mdbFilePath))
            {
                return tests.Msg(-1, "MDB file path cannot be empty");
            }

            if (!File.Exists(mdbFilePath))
            {
                return tests.Msg(-2, "MDB file not found: " + mdbFilePath);
            }

            // Set default output directory
            if (string.IsNullOrEmpty(outputDirectory))
            {
                // With no output directory, the files land beside the database: C:\data\a.mdb
                // writes C:\data\mainheader.csv, C:\data\maindata.csv and so on.
                outputDirectory = Path.GetDirectoryName(mdbFilePath);
            }

            // Ensure output directory exists
            if (!Directory.Exists(outputDirectory))
            {
                try
                {
                    Directory.CreateDirectory(outputDirectory);
                }
                catch (Exception ex)
                {
                    return tests.Msg(-3, "Failed to create output directory: " + ex.Message);
                }
            }

            // The ACE OLE DB 12.0 provider must be installed on the machine; if it is not, Open
            // throws and the method returns -4.
            string connectionString = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={mdbFilePath};Jet OLEDB:Database Password={"<db-password>"};";
            
            // Core tables to dump
            List<string> coreTablesToDump = new List<string>
            {
                "mainheader",
                "maindata", 
                "lineheader",
                "linedata",
                "hangerheader",
                "hangerdata",
                "miscdata"
            };

            try
            {
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    connection.Open();

                    // Dump core tables
                    foreach (string tableName in coreTablesToDump)
                    {
                        // A table that is missing or fails to dump is only logged as a warning,
                        // and the loop moves on to the next table. The method still returns 0, so
                        // callers must check the CSV files themselves.
                        int result = DumpTableToCsv(connection, tableName, outputDirectory);
                        if (result != 0)
                        {
                            tests.Msg(0, $"Warning: Failed to dump table {tableName} (error {result})");
                        }
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                // This catch covers failures to open the connection. Per-table errors are caught
                // inside DumpTableToCsv and never reach it.
                return tests.Msg(-4, "Error accessing MDB file: " + ex.Message);
            }
        }

        /// <summary>
        /// Dumps a single table to CSV format
        /// </summary>
        private static int DumpTableToCsv(OleDbConnection connection, string tableName, string outputDirectory)
        {
            try
            {
                // Check if table exists
                if (!TableExists(connection, tableName))
                {
                    // TableExists also returns false when the schema query itself fails, so that
                    // case is reported here as -5 as well.
                    return tests.Msg(-5, $"Table '{tableName}' not found in database");
                }

                // An existing file with the same name is overwritten, because the StreamWriter
                // below is opened with append set to false.
                string outputFile = Path.Combine(outputDirectory, $"{tableName}.csv");
                
                // The name is quoted in square brackets with any ] doubled, so a name such as a]b
                // becomes [a]]b].
                using (OleDbCommand command = new OleDbCommand($"SELECT * FROM [{tableName.Replace("]", "]]")}]", connection))
                using (OleDbDataReader reader = command.ExecuteReader())
                using (StreamWriter writer = new StreamWriter(outputFile, false, Encoding.UTF8))
                {
                    // Write header
                    List<string> headers = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        headers.Add(reader.GetName(i));
                    }
                    // The header row uses the reader's column names, escaped the same way as the
                    // data fields.
                    writer.WriteLine(string.Join(",", headers.ConvertAll(EscapeCsvField)));

                    // Write data rows
                    int rowCount = 0;
                    while (reader.Read())
                    {
                        List<string> rowData = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // DBNull and an empty string both become an empty field, so the two
                            // can't be told apart in the output. ToString uses the current
                            // culture, so dates and numbers are formatted according to the
                            // thread's culture.
                            string value = reader.IsDBNull(i) ? string.Empty : reader.GetValue(i).ToString();
                            rowData.Add(EscapeCsvField(value));
                        }
                        writer.WriteLine(string.Join(",", rowData));
                        rowCount++;
                    }

                    return 0; // Success
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query, the reader or the writer ends here and returns -6.
                return tests.Msg(-6, $"Error dumping table '{tableName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if a table exists in the database
        /// </summary>
        private static bool TableExists(OleDbConnection connection, string tableName)
        {
            try
            {
                // A null restriction fetches every schema entry, not only user tables. The name
                // match ignores case, so MAINDATA matches maindata.
                DataTable tables = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                foreach (DataRow row in tables.Rows)
                {
                    if (string.Equals(row["TABLE_NAME"].ToString(), tableName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // The failure is logged with code 0 and answered with false, which the caller then
                // reports as a missing table.
                tests.Msg(0, $"Error checking table existence for '{tableName}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Escapes CSV field values containing commas, quotes, or newlines
        /// </summary>
        private static string EscapeCsvField(string field)
        {
            // Null and empty input both give an empty field.
            if (string.IsNullOrEmpty(field))
                return string.Empty;
                
            // A field containing a comma, quote, CR or LF is wrapped in quotes, with any inner
            // quotes doubled: a,"b" becomes "a,""b""". Other fields, including those with leading
            // spaces, pass through unchanged.
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }
            return field;
        }

        /// <summary>
        /// Gets all table names from the MDB file
        /// </summary>
        public static List<string> GetTableNames(string mdbFilePath)
        {
            // Unlike DumpMdbToCsv, this method returns null on failure rather than an error code.
            // A valid database with no user tables yields an empty list.
            if (!File.Exists(mdbFilePath))
            {
                tests.Msg(-1, "MDB file not found: " + mdbFilePath);
                return null;
            }

            string connectionString = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={mdbFilePath};Jet OLEDB:Database Password={"<db-password>"};";
            
            try
            {
                using (OleDbConnection connection = new OleDbConnection(connectionString))
                {
                    connection.Open();
                    List<string> tableNames = new List<string>();
                    
                    DataTable tables = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                    foreach (DataRow row in tables.Rows)
                    {
                        string tableName = row["TABLE_NAME"].ToString();
                        // Only entries whose type is TABLE are kept, which drops views and system
                        // tables. Any name beginning with MSys is skipped as well.
                        if (row["TABLE_TYPE"].ToString() == "TABLE" && !tableName.StartsWith("MSys"))
                        {
                            tableNames.Add(tableName);
                        }
                    }
                    
                    return tableNames;
                }
            }
            catch (Exception ex)
            {
                tests.Msg(-2, "Error reading table names from MDB: " + ex.Message);
                return null;
            }
        }
    }
}
