/*
 * Wraps the single row of the project table. read() loads the table and keeps its first row; the
 * getters cast columns straight from that row, and the str properties return labels through
 * res.Str. The two setters that go through write update the in-memory row, run an UPDATE that has
 * no WHERE clause, so it changes every row of the project table, and then raise
 * propertyChangedEvent. Getters need read() to have run, since row starts null.
 */
using System.Data;
using System.Globalization;
using System.IO;
using ZenbeRel;

namespace vListReports.reports.common
{
    public class Project
    {
        public string TableName = "project";
        public DataTable dt;

        public DataRow row { get; set; }
        /// <summary>
        /// Setting this goes through write: the row, the database and the event are all updated.
        /// </summary>
        public string ProjectNumber { get => (string)row["project_number"]; set => write("project_number", value); }
        public string ProjectName { get => (string)row["project_name"]; set => write("project_name", value); }
        public string ProjectDate { get => (string)row["project_date"]; }
        public string Area { get => (string)row["area"];  }
        public string ListedBy { get => (string)row["listed_by"];  }
        public string CustomerId { get => (string)row["customer_id"]; }
        /// <summary>
        /// Direct string casts throw InvalidCastException when the column holds DBNull.
        /// </summary>
        public string CustomerName { get => (string)row["customer_name"];   }
        public string CustomerPhone { get => (string)row["customer_phone"];}
        public string ContractNumber { get => (string)row["contract_number"]; }
        public string PONumber { get => (string)row["po_number"];}
        public string ShipToJobName { get => (string)row["ship_to_job_name"];  }
        public string ShipToCustomerName { get => (string)row["ship_to_customer_name"]; }
        public string ShipToAddress { get => (string)row["ship_to_address"]; }
        public string ShipToCityStateZip { get => (string)row["ship_to_city_state_zip"]; }
        public string SpecificLocation { get => (string)row["specific_location"]; }
        public string ColorCode { get => (string)row["color_code"]; }
        public string Packaging { get => (string)row["packaging"];}
        public string WarehouseCode { get => (string)row["warehouse_code"]; }
        public string BranchCode { get => (string)row["branch_code"]; }
        public string OfficeNotes { get => (string)row["office_notes"]; }
        public string PageNotes { get => (string)row["notes"];}
        /// <summary>
        /// The setter changes only the in-memory row: no database write and no event.
        /// </summary>
        public string ProjectFilePath { get => (string)row["project_path"]; set => row["project_path"] = value; }
        public string ProjectFileName { get => Path.GetFileNameWithoutExtension(ProjectFilePath); }

        /// <summary>
        /// SQLite integers come back as Int64, hence the cast to long; DBNull here throws.
        /// </summary>
        public long InputByCenter { get => (long)row["input_center"]; }
        public string IncludeCapsPlugs { get => (string)row["include_caps_plugs"]; }
        /// <summary>
        /// The ?. only covers a null row. The result is then null, and unboxing null to long
        /// throws, so a loaded row is still required.
        /// </summary>
        public long CapsMinLen { get => (long)row?["caps_min_length"]; }
        public string Location { get => (string)row["location_gid"]; }
        public string ProjectSource { get => (string)row["project_source"]; }

        //
        // Strings
        // 

        public string strProjectNumber { get => res.Str("Project Number"); }
        public string strProjectName { get => res.Str("Project Name"); }
        public string strProjectDate { get => res.Str("Project Date"); }
        public string strArea { get => res.Str("Area"); }
        public string strListedBy { get => res.Str("Listed By"); }
        public string strCustomerId { get => res.Str("Customer Id"); }
        public string strCustomerName { get => res.Str("Customer Name"); }
        public string strContractNumber { get => res.Str("Contract Number"); }
        public string strCustomerPhone { get => res.Str("Phone Number"); }
        public string strPONumber { get => res.Str("P.O. Number"); }
        public string strShipToJobName { get => res.Str("Job Name"); }
        public string strShipToCustomerName { get => res.Str("Site Contact"); }
        public string strShipToAddress { get => res.Str("Address"); }
        public string strShipToCityStateZip { get => res.Str("City/State/Zip"); }
        public string strSpecificLocation { get => res.Str("Location"); }
        public string strColorCode { get => res.Str("Color Code"); }
        public string strPackaging { get => res.Str("Packaging"); }
        public string strWarehouseCode { get => res.Str("Warehouse Code"); }
        public string strBranchCode { get => res.Str("Branch Code"); }
        public string strOfficeNotes { get => res.Str("Office Instructions"); }
        public string strPageNotes { get => res.Str("Notes"); }

        public string RevitProjectPath { get => (string)row["gid"]; }

        /// <summary>
        /// Not backed by the row; it can be set only from within the assembly.
        /// </summary>
        public string FittingStandard { get; internal set; }
        public string CreatedAtUtc
        {
            // DBNull.ToString() gives an empty string, so a missing value yields "" as well.
            get { return row["created_at_utc"]?.ToString() ?? string.Empty; }
        }
        /// //////////////////////////////////////////////////////////////////////

        /// Event handling
        ///

        public delegate void propertyChangedDelegate(string tableName, string columnName, object newValue);
        /// <summary>
        /// Static, so it fires for writes made through any Project instance. Handlers get
        /// "project", the column name and the new value.
        /// </summary>
        public static event propertyChangedDelegate propertyChangedEvent;

        ///
        /// Now the read section
        ///

        public void read()
        {
            string query = "select * from project";
            dt = SqlUtils.read(query);
            // An empty project table makes Rows[0] throw. With several rows, only the first is
            // used.
            row = dt.Rows[0];
        }

        public void write(string index,object newVal)
        {
            // The in-memory row changes before the database. If the query throws, the row keeps
            // the new value and no event is raised.
            row[index] = newVal;
            // The value is formatted with the invariant culture, so 1.5 is stored as "1.5" in any
            // locale, and it passes through fixText. The column name goes in unquoted, so it must
            // be a real column name.
            string query = "update project set " + index + "='" + SqlUtils.fixText(string.Format(CultureInfo.InvariantCulture, "{0}",newVal))+"'";
            SqlUtils.executeScalar(query, true);
            propertyChangedEvent?.Invoke("project", index, newVal);
        }
    }
}
