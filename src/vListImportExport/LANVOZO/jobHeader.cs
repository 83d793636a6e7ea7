/*
 * Maps the single-row JobHeader table of an OleDb job database to and from the shared project
 * record in vListData.table.project, along with a one-column viking table that holds the project's
 * origin tag. Each string property reads one named column of the current row, and its setter
 * passes that column name and the value to write. import loads JobHeader, points row at its first
 * row and copies the properties into the project, then reloads dt and row from viking to get the
 * source tag. export works the other way: it creates and fills viking, then inserts one JobHeader
 * row built from the project using positional parameters. Both methods share dt and row, so a
 * property read gives JobHeader data only while row still holds the JobHeader row.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace LANVOZO
{
    partial class jobHeader
    {
        /// <summary>
        /// Used only to build the export insert statement; the import query names the table
        /// literally, so renaming the table means changing both places.
        /// </summary>
        private const string TableName = "JobHeader";
        /// <summary>
        /// Holds the table most recently loaded by import. It is replaced by the viking result
        /// after the JobHeader copy, so once import returns it holds viking data, not JobHeader.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// The row that every property getter reads. It is null until import has loaded a table, so
        /// reading any property before then throws NullReferenceException.
        /// </summary>
        private DataRow row;

        /// <summary>
        /// Gets or sets the number of the Project.
        /// </summary>
        public string ProjectNumber
        {
            // ToString turns a DBNull column into an empty string, so a missing value reads as ""
            // rather than throwing; import's blank-date check relies on this.
            get { return row["Project Number"].ToString(); }
            set { write("Project Number", value); }
        }
         
        public string ProjectName
        {
            get { return row["Project Name"].ToString(); }
            set { write("Project Name", value); }
        }
         
        public string ProjectDate
        {
            get { return row["Project Date"].ToString(); }
            set { write("Project Date", value); }
        }
         
        public string Area
        {
            get { return row["Area"].ToString(); }
            set { write("Area", value); }
        }
         
        public string ListedBy
        {
            get { return row["ListedBy"].ToString(); }
            set { write("ListedBy", value); }
        }
         
        public string CustomerId
        {
            get { return row["customerid"].ToString(); }
            set { write("customerid", value); }
        }                   
         
        public string CustomerName
        {
            get { return row["CustomerName"].ToString(); }
            set { write("CustomerName", value); }
        }         
         
        public string ContractNumber
        {
            get { return row["ContractNumber"].ToString(); }
            set { write("ContractNumber", value); }
        } 
         
        public string PONumber
        {
            get { return row["PONumber"].ToString(); }
            set { write("PONumber", value); }
        }
         
        public string ShipToJobName
        {
            // The four ShipTo columns are positional, and these properties read ShipTo1 to ShipTo4
            // as job name, customer name, address and city/state/zip.
            get { return row["ShipTo1"].ToString(); }
            set { write("ShipTo1", value); }
        }
         
        public string ShipToCustomerName
        {
            get { return row["ShipTo2"].ToString(); }
            set { write("ShipTo2", value); }
        }
         
        public string ShipToAddress
        {
            get { return row["ShipTo3"].ToString(); }
            set { write("ShipTo3", value); }
        }
         
        public string ShipToCityStateZip
        {
            get { return row["ShipTo4"].ToString(); }
            set { write("ShipTo4", value); }
        } 
         
        public string SpecLoc1
        {
            get { return row["SpecLoc1"].ToString(); }
            set { write("SpecLoc1", value); }
        }
         
        public string SpecLoc2
        {
            get { return row["SpecLoc2"].ToString(); }
            set { write("SpecLoc2", value); }
        }
         
        public string ColorCode
        {
            get { return row["ColorCode"].ToString(); }
            set { write("ColorCode", value); }
        }   
         
        public string Packaging1
        {
            get { return row["Packaging1"].ToString(); }
            set { write("Packaging1", value); }
        }
         
        public string Packaging2
        {
            get { return row["Packaging2"].ToString(); }
            set { write("Packaging2", value); }
        }
         
        public string WarehouseCode
        {
            get { return row["WhseCode"].ToString(); }
            set { write("WhseCode", value); }
        }    
         
        public string BranchCode
        {
            get { return row["BranchCode"].ToString(); }
            set { write("BranchCode", value); }
        }
         
        public string Office1
        {
            get { return row["Office1"].ToString(); }
            set { write("Office1", value); }
        }
         
        public string Office2
        {
            get { return row["Office2"].ToString(); }
            set { write("Office2", value); }
        }
         
        public string PageNote1
        {
            get { return row["PageNote1"].ToString(); }
            set { write("PageNote1", value); }
        }
         
        public string PageNote2
        {
            get { return row["PageNote2"].ToString(); }
            set { write("PageNote2", value); }
        }
         
        public string DiaInchWelds
        {    
            get { return row["DiaInchWelds"].ToString(); }
            set { write("DiaInchWelds", value); }
        }
         
        public string OutletCount
        {
            get { return row["OutletCount"].ToString(); }
            set { write("OutletCount", value); }
        } 
         
        public string CTMCount
        {
            get { return row["CTMCount"].ToString(); }
            set { write("CTMCount", value); }
        } 
         
        public string NumberXProc
        {
            get { return row["NumberXProc"].ToString(); }
            set { write("NumberXProc", value); }
        }
         
        public string KeyField
        {
            get { return row["KeyField"].ToString(); }
            set { write("KeyField", value); }
        } 
         
        public string Extra2
        {
            get { return row["Extra2"].ToString(); }
            set { write("Extra2", value); }
        }
         
        public string ProjectMainUnits
        {
            get { return row["Project Main Units"].ToString(); }
            set { write("Project Main Units", value); }
        }

        public string ProjectUnits
        {
            get { return row["Project Units"].ToString(); }
            set { write("Project Units", value); }
        }
        
        #region Import Export Methods

        /// <summary>
        /// Reads JobHeader and the viking tag from conn and copies them into
        /// vListData.table.project. Only failures in the viking step are absorbed; any failure in
        /// the JobHeader step propagates to the caller.
        /// </summary>
        public int import(OleDbConnection conn)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.vListImportExport,"Start import table:JobHeader");
            using (OleDbCommand cmd = new OleDbCommand ()) {
                cmd.Connection = conn;
                cmd.CommandText = "Select * from JobHeader";

                OleDbDataReader rdr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
                // Only the first row is used. An empty table makes Rows[0] throw, and nothing here
                // catches it, so import exits before any project field is set.
                row = dt.Rows[0];
            }

            // The project number is passed to fixedLength with width 16 here, while export passes
            // it with width 7.
            vListData.table.project.ProjectNumber = vListData.ComponentCommon.fixedLength(ProjectNumber, 16);
            vListData.table.project.ProjectName = ProjectName;
            // A blank date, including a DBNull column, is replaced with today's date in the
            // current culture's short date format.
            vListData.table.project.ProjectDate = ProjectDate == "" ? DateTime.Now.ToShortDateString() : ProjectDate;
            vListData.table.project.Area = Area;
            vListData.table.project.ListedBy = ListedBy;
            vListData.table.project.CustomerId = CustomerId;
            vListData.table.project.CustomerName = CustomerName;
            vListData.table.project.ContractNumber = ContractNumber;
            vListData.table.project.PONumber = PONumber;
            vListData.table.project.ShipToJobName = ShipToJobName;
            vListData.table.project.ShipToCustomerName = ShipToCustomerName;
            vListData.table.project.ShipToAddress = ShipToAddress;
            vListData.table.project.ShipToCityStateZip = ShipToCityStateZip;
            // The two location columns are joined with one space, for example "North" and "Wing"
            // give "North Wing". Export splits this text back into two 40-character parts, not at
            // the space.
            vListData.table.project.SpecificLocation = SpecLoc1 + " " + SpecLoc2;
            vListData.table.project.ColorCode = ColorCode;
            vListData.table.project.Packaging = Packaging1 + " " + Packaging2;
            vListData.table.project.WarehouseCode = WarehouseCode;
            vListData.table.project.BranchCode = BranchCode;
            // Unlike location and packaging, the office and page note parts are joined with no
            // separator.
            vListData.table.project.OfficeNotes = Office1 + Office2;
            vListData.table.project.PageNotes = PageNote1 + PageNote2;

            //NumberXProc exists when project created with LANVOZO
            vListData.table.project.InputByCenter = NumberXProc.Length > 3 ? ((NumberXProc.Substring(3, 1) == "0" ) ? 0 : 1) : 0;

            BelsaVia.log.info(BelsaVia.log.eApp.vListImportExport, "End  import table:JobHeader");
            // This step must come after every property read above, because it replaces dt and row,
            // and from then on the properties would read viking columns.
            using (OleDbCommand cmd = new OleDbCommand())
            {

                try
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "Select * from viking";

                    OleDbDataReader rdr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                    row = dt.Rows[0];
                    // Takes the first column of the first viking row. A DBNull value fails this
                    // cast with InvalidCastException, which the catch below turns into the default
                    // tag.
                    vListData.table.project.ProjectSource = (string)row[0];
                    
                        if (string.IsNullOrEmpty(vListData.table.project.ProjectSource))
                        {
                            //older LANVOZO versions didn't add tag to this variable.
                            vListData.table.project.ProjectSource = "vList_LANVOZO_import";
                        }
                    
                }
                catch
                {
                    // Any failure falls back to the same default tag as an empty value: a missing
                    // viking table, a table with no rows, or a non-string first column.
                    vListData.table.project.ProjectSource = "vList_LANVOZO_import";
                }
            }
            // Always 0 when import returns normally; failures either throw before this point or
            // are absorbed in the viking step.
            return 0;
        }

        /// <summary>
        /// Writes the viking tag, then one JobHeader row built from vListData.table.project. Each
        /// step logs its own failure and the method does not rethrow, so the caller cannot detect a
        /// failed export from the call itself.
        /// </summary>
        internal void export(OleDbConnection conn)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.vListImportExport, "Start export table:JobHeader");
            try
            {
                try
                {
                    using (OleDbCommand vikingCmd = new OleDbCommand())
                    {
                        vikingCmd.Connection = conn;
                        vikingCmd.CommandType = CommandType.Text;
                        // If the table already exists this statement fails. The failure is only
                        // logged, so the tag insert below is still attempted.
                        vikingCmd.CommandText = "CREATE TABLE viking (job_origin TEXT(25))";
                        vikingCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Either already exists or permission denied; continue to insert tag
                    BelsaVia.log.info(BelsaVia.log.eApp.vListImportExport, "viking table create skipped or failed: " + ex.Message);
                }

                try
                {
                    // A null source becomes an empty string, so the inserted parameter always has
                    // a string value.
                    string source = vListData.table.project.ProjectSource ?? string.Empty; // ensure non-null
                    using (OleDbCommand vikingInsert = new OleDbCommand())
                    {
                        vikingInsert.Connection = conn;
                        vikingInsert.CommandType = CommandType.Text;
                        vikingInsert.CommandText = "INSERT INTO viking (job_origin) VALUES (?)";
                        // OleDb binds "?" placeholders by position, not by name, so the name given
                        // here has no effect on which column receives the value.
                        vikingInsert.Parameters.AddWithValue("?", source);
                        vikingInsert.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Column missing or other error, keep export going
                    BelsaVia.log.info(BelsaVia.log.eApp.vListImportExport, "viking insert skipped or failed: " + ex.Message);
                }

                using (OleDbCommand cmd = new OleDbCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    string cName = vListData.table.project.CustomerName.Replace("'", "''").PadRight(40).Substring(0, 40).TrimEnd(' ');
                    // Appending 80 spaces to each split value makes sure the later Substring(30)
                    // or Substring(40) calls cannot throw. For example, an empty Packaging becomes
                    // 80 spaces, Substring(30) then returns 50 spaces, and both packaging columns
                    // receive blanks.
                    string package = vListData.table.project.Packaging + new string(' ', 80);
                    string officeNotes = vListData.table.project.OfficeNotes + new string(' ', 80);
                    string pageNotes = vListData.table.project.PageNotes + new string(' ', 80);
                    string specLocation = vListData.table.project.SpecificLocation + new string(' ', 80);
                    string diaInchWelds = "0";
                    string outletCount = "0";
                    string CTMCount = "0";
                    // Encodes InputByCenter so that import can read it back from the fourth
                    // character: 0 gives "0 10" (fourth char '0'), and any other value gives "0
                    // 11" (fourth char '1').
                    string NumberXProc = vListData.table.project.InputByCenter ==0 ? "0 10" : "0 11";
                    string JobType = "1";
                    string KeyField = "QUOTE";
                    string Extra2 = "inches";
                    string JobLanguage = "English";
                    
                    // The column list names 32 columns and the values clause has 32 placeholders,
                    // four groups of eight. Adding or removing a column means changing both, plus
                    // the parameter list below.
                    string sqlQuery = "insert into " + TableName + " " +
                        "([Project Number]," +
                            "[Project Name],[Project Date],[Area]," +
                            "[ListedBy],[CustomerId],[CustomerName]," +
                            "[ContractNumber],[PONumber], [ShipTo1],[ShipTo2]," +
                            "[ShipTo3],[ShipTo4],[SpecLoc1],[SpecLoc2]," +
                            "[ColorCode],[Packaging1],[Packaging2], " +
                            "[WhseCode],[BranchCode],[Office1],[Office2]," +
                            "[PageNote1],[PageNote2],[DiaInchWelds]," +
                            "[OutletCount],[CTMCount],[NumberXProc]," +
                            "[KeyField],[Extra2],[Project Main Units],[Project Units])" +
                                "values (?,?,?,?,?,?,?,?," +
                                "?,?,?,?,?,?,?,?," +
                                "?,?,?,?,?,?,?,?," +
                                "?,?,?,?,?,?,?,?);";
                    // Parameters bind in the order they are added, so each AddWithValue below must
                    // stay at the same position as its column in the list above.
                    cmd.CommandText = sqlQuery;
                    // Each project field is passed through fixedLength with the width used for its
                    // column, for example 7 for the project number and 40 for the name fields.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ProjectNumber, 7));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ProjectName, 40));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ProjectDate, 10));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.Area, 30));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ListedBy, 30));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.CustomerId, 10));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.CustomerName, 40));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ContractNumber, 10));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.PONumber, 10));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ShipToJobName, 40));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ShipToCustomerName, 40));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ShipToAddress, 40));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ShipToCityStateZip, 40));
                    // The two location columns receive consecutive 40-character parts of specLocation.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(specLocation, 40));
                    // The second location column gets the text that starts at character 40. For
                    // example, a 50-character location sends characters 0-39 to SpecLoc1, and to
                    // SpecLoc2 characters 40-49 followed by the padding spaces.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(specLocation.Substring(40), 40));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.ColorCode, 10));
                    // The two packaging columns receive consecutive 30-character parts of the
                    // padded package value.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(package, 30));
                    // Same split at 30 characters for packaging: the second column starts at
                    // character 30 of the padded value.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(package.Substring(30), 30));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.WarehouseCode, 2));
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(vListData.table.project.BranchCode, 2));
                    // The two office columns receive consecutive 40-character parts of officeNotes.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(officeNotes, 40));
                    // Office notes are split at 40 characters, so Office2 receives whatever
                    // follows the first 40 characters of the combined notes.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(officeNotes.Substring(40), 40));
                    // The two page note columns receive consecutive 30-character parts of pageNotes.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(pageNotes, 30));
                    // Page notes are split at 30 characters, in the same way as packaging.
                    cmd.Parameters.AddWithValue("?", vListData.ComponentCommon.fixedLength(pageNotes.Substring(30), 30));
                    // The locals CTMCount, NumberXProc, KeyField and Extra2 hide the properties of
                    // the same names inside this block. These last eight values are fixed strings,
                    // not data from row or the project.
                    cmd.Parameters.AddWithValue("?", diaInchWelds);
                    cmd.Parameters.AddWithValue("?", outletCount);
                    cmd.Parameters.AddWithValue("?", CTMCount);
                    cmd.Parameters.AddWithValue("?", NumberXProc);
                    cmd.Parameters.AddWithValue("?", JobType);
                    cmd.Parameters.AddWithValue("?", KeyField);
                    cmd.Parameters.AddWithValue("?", Extra2);
                    cmd.Parameters.AddWithValue("?", JobLanguage);

                    // Each call inserts one new row; nothing here removes an existing JobHeader
                    // row first.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Catches failures from the JobHeader insert (the viking steps have their own
                // catches) and logs them as fatal without rethrowing.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vListImportExport, "Failed export table:JobHeader error=" + e.Message, true);
            }
            // Logged on every path, including after a fatal failure above, so this entry does not
            // by itself mean the export succeeded.
            BelsaVia.log.info(BelsaVia.log.eApp.vListImportExport, "End export table:JobHeader");
        }
        #endregion
    }
}
