/*
 * Wraps the one row of the project table as typed properties. read loads every row of "project"
 * into dt and binds row to the first. Each property then gets or sets a column on that row.
 * Setters go through write, which changes only the in-memory DataRow. The str* properties return
 * display labels from res.Str. read must run before any column property is used, or row is null.
 */
using System;
using System.Data;
using System.IO;
using vListReports.reports.common;
using ZenbeRel;

namespace vListReportManager
{
    public class Project
    {
        /// <summary>
        /// Kept so the bound row stays attached to the table it was read from.
        /// </summary>
        public DataTable dt;
        public  DataRow row { get; set; }
        /// <summary>
        /// Each getter casts the column value directly, so a DBNull value throws
        /// InvalidCastException on the string cast.
        /// </summary>
        public string ProjectNumber { get => (string)row["project_number"]; set { write("project_number", value); } }
        public string ProjectName { get => (string)row["project_name"]; set { write("project_name", value); } }
        public string ProjectDate { get => (string)row["project_date"]; set { write("project_date", value); } }
        public string Area { get => (string)row["area"]; set { write("area", value); } }
        public string ListedBy { get => (string)row["listed_by"]; set { write("listed_by", value); } }
        public string CustomerId { get => (string)row["customer_id"]; set { write("customer_id", value); } }
        public string CustomerName { get => (string)row["customer_name"]; set { write("customer_name", value); } }
        public string CustomerPhone { get => (string)row["customer_phone"]; set { write("customer_phone", value); } }
        public string ContractNumber { get => (string)row["contract_number"]; set { write("contract_number", value); } }
        public string PONumber { get => (string)row["po_number"]; set { write("po_number", value); } }
        public string ShipToJobName { get => (string)row["ship_to_job_name"]; set { write("ship_to_job_name", value); } }
        public string ShipToCustomerName { get => (string)row["ship_to_customer_name"]; set { write("ship_to_customer_name", value); } }
        public string ShipToAddress { get => (string)row["ship_to_address"]; set { write("ship_to_address", value); } }
        public string ShipToCityStateZip { get => (string)row["ship_to_city_state_zip"]; set { write("ship_to_city_state_zip", value); } }
        public string SpecificLocation { get => (string)row["specific_location"]; set { write("specific_location", value); } }
        public string ColorCode { get => (string)row["color_code"]; set { write("color_code", value); } }
        public string Packaging { get => (string)row["packaging"]; set { write("packaging", value); } }
        public string WarehouseCode { get => (string)row["warehouse_code"]; set { write("warehouse_code", value); } }
        public string BranchCode { get => (string)row["branch_code"]; set { write("branch_code", value); } }
        public string OfficeNotes { get => (string)row["office_notes"]; set { write("office_notes", value); } }
        public string PageNotes { get => (string)row["notes"]; set { write("notes", value); } }
        /// <summary>
        /// Assigns the row directly instead of calling write, which has the same effect on the row.
        /// </summary>
        public string ProjectFilePath { get => (string)row["project_path"]; set { row["project_path"] = value; } }
        /// <summary>
        /// For example "C:\\jobs\\A12.vlist" gives "A12"; a null path gives null.
        /// </summary>
        public string ProjectFileName => Path.GetFileNameWithoutExtension(ProjectFilePath);
        /// <summary>
        /// The cast unboxes, so the column must hold a boxed long; an int or DBNull throws.
        /// </summary>
        public Int64 InputByCenter { get => (Int64)row["input_center"]; set { write("input_center", value); } }
        public string IncludeCapsPlugs { get => (string)row["include_caps_plugs"]; set { write("include_caps_plugs", value); } }
        public Int64 CapsMinLen { get => (Int64)row?["caps_min_length"]; set { write("caps_min_length", value); } }
        public string Location { get => (string)row["location_gid"]; set { write("location_gid", value); } }


        public string strProjectNumber => res.Str("Project Number");
        public string strProjectName => res.Str("Project Name");
        public string strProjectDate => res.Str("Project Date");
        public string strArea => res.Str("Area");
        public string strListedBy => res.Str("Listed By");
        public string strCustomerId => res.Str("Customer Id");
        public string strCustomerName => res.Str("Customer Name");
        public string strContractNumber => res.Str("Contract Number");
        public string strCustomerPhone => res.Str("Phone Number");
        public string strPONumber => res.Str("P.O. Number");
        public string strShipToJobName => res.Str("Job Name");
        public string strShipToCustomerName => res.Str("Site Contact");
        public string strShipToAddress => res.Str("Address");
        public string strShipToCityStateZip => res.Str("City/State/Zip");
        public string strSpecificLocation => res.Str("Location");
        public string strColorCode => res.Str("Color Code");
        public string strPackaging => res.Str("Packaging");
        public string strWarehouseCode => res.Str("Warehouse Code");
        public string strBranchCode => res.Str("Branch Code");
        public string strOfficeNotes => res.Str("Office Instructions");
        public string strPageNotes => res.Str("Notes");
        
        /// <summary>
        /// Backed by the "gid" column.
        /// </summary>
        public string RevitProjectPath { get => (string)row["gid"]; set { write("gid", value); } }

        /// <summary>
        /// Not stored in the row, so read does not load it.
        /// </summary>
        public string FittingStandard { get; internal set; }

        /// <summary>
        /// read builds its query with the literal table name rather than this field.
        /// </summary>
        public string TableName = "project";

        public Project()
        {
         

        }

        public void read()
        {
            string sql = "select * from project";
            dt = SqlUtils.read(sql);
            // An empty table throws IndexOutOfRangeException here; rows after the first are
            // ignored.
            row = dt.Rows[0];
        }

        /// <summary>
        /// The column name must exist in dt or the indexer throws. Only the DataRow changes; no
        /// database write happens here.
        /// </summary>
        public void write(string index, object newVal)
        {
            row[index] = newVal;
        }
    }
}
