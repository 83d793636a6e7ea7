/*
 * Wraps the single row of the project table as typed properties. read loads the table and keeps
 * its first row, and the getters read columns from that row. Most setters go through write, which
 * updates the row and passes the column and value to Update.saveNowProject, while the str
 * properties supply localized labels for the same fields. Each constructor subscribes the new
 * instance to Update.propertyChangedEvent and removes the previous instance's handler, so only the
 * latest instance copies listed_by and quoted_by changes into configuration. readRaw returns the
 * project table without its gid and timestamp columns.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZenbeRel;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;

namespace vListData
{
    public class Project
    {
        /// <summary>
        /// Table filled by read; row points into it, so assigning through row changes this table's
        /// data.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Every column property dereferences this row, so read (or a direct assignment) must
        /// happen before any of them is used.
        /// </summary>
        public DataRow row { get; set; }

        /// <summary>
        /// Each getter casts the stored value directly, so the column must hold a string (a long
        /// for InputByCenter and CapsMinLen) for the cast to succeed.
        /// </summary>
        public string ProjectNumber { get { return (string)row["project_number"]; } set { write("project_number", value); } }
        public string ProjectName { get { return (string)row["project_name"]; } set { write("project_name", value); } }
        public string ProjectDate { get { return (string)row["project_date"]; } set { write("project_date", value); } }
        public string Area { get { return (string)row["area"]; } set { write("area", value); } }
        public string ListedBy { get { return (string)row["listed_by"]; } set { write("listed_by", value); } }
        public string QuotedBy { get { return (string)row["quoted_by"]; } set { write("quoted_by", value); } }
        public string CustomerId { get { return (string)row["customer_id"]; } set { write("customer_id", value); } }
        public string CustomerName { get { return (string)row["customer_name"]; } set { write("customer_name", value); } }
        public string CustomerPhone { get { return (string)row["customer_phone"]; } set { write("customer_phone", value); } }
        public string ContractNumber { get { return (string)row["contract_number"]; } set { write("contract_number", value); } }
        public string PONumber { get { return (string)row["po_number"]; } set { write("po_number", value); } }
        public string ShipToJobName { get { return (string)row["ship_to_job_name"]; } set { write("ship_to_job_name", value); } }
        public string ShipToCustomerName { get { return (string)row["ship_to_customer_name"]; } set { write("ship_to_customer_name", value); } }
        public string ShipToAddress { get { return (string)row["ship_to_address"]; } set { write("ship_to_address", value); } }
        public string ShipToCityStateZip { get { return (string)row["ship_to_city_state_zip"]; } set { write("ship_to_city_state_zip", value); } }
        public string SpecificLocation { get { return (string)row["specific_location"]; } set { write("specific_location", value); } }
        public string ColorCode { get { return (string)row["color_code"]; } set { write("color_code", value); } }
        public string Packaging { get { return (string)row["packaging"]; } set { write("packaging", value); } }
        public string WarehouseCode { get { return (string)row["warehouse_code"]; } set { write("warehouse_code", value); } }
        public string BranchCode { get { return (string)row["branch_code"]; } set { write("branch_code", value); } }
        public string OfficeNotes { get { return (string)row["office_notes"]; } set { write("office_notes", value); } }
        public string PageNotes { get { return (string)row["notes"]; } set { write("notes", value); } }
        /// <summary>
        /// Unlike the other setters, this one assigns only the in-memory row and bypasses write, so
        /// it neither checks table.project nor calls Update.saveNowProject.
        /// </summary>
        public string ProjectFilePath { get { return (string)row["project_path"]; } set { row["project_path"] = value; } }
        /// <summary>
        /// Example: a path of C:\jobs\plant.prj gives plant.
        /// </summary>
        public string ProjectFileName { get { return System.IO.Path.GetFileNameWithoutExtension(ProjectFilePath); } }
        public string ProjectSource { get { return (string)row["project_source"]; } set { write("project_source", value); } }
        public long InputByCenter { get { return (long)row["input_center"]; } set { write("input_center", value); } }
        public string IncludeCapsPlugs { get { return (string)row["include_caps_plugs"]; } set { write("include_caps_plugs", value); } }
        public long CapsMinLen
        {
            get
            {
                return (long)row?["caps_min_length"];
            }
            set { write("caps_min_length", value); }
        }
        public string Location { get { return (string)row["location_gid"]; } set { write("location_gid", value); } }
        /// <summary>
        /// Display labels for the fields above, looked up by their English text through res.Str;
        /// they read nothing from the row.
        /// </summary>
        public string strProjectNumber { get { return res.Str("Project Number"); } }
        public string strProjectName { get { return res.Str("Project Name"); } }
        public string strProjectDate { get { return res.Str("Project Date"); } }
        public string strArea { get { return res.Str("Area"); } }
        public string strListedBy { get { return res.Str("Listed By"); } }
        public string strQuotedBy { get { return res.Str("Quoted By"); } }
        public string strCustomerId { get { return res.Str("Customer Id"); } }
        public string strCustomerName { get { return res.Str("Customer Name"); } }
        public string strContractNumber { get { return res.Str("Contract Number"); } }
        public string strCustomerPhone { get { return res.Str("Phone Number"); } }
        public string strPONumber { get { return res.Str("P.O. Number"); } }
        public string strShipToJobName { get { return res.Str("Job Name"); } }
        public string strShipToCustomerName { get { return res.Str("Site Contact"); } }
        public string strShipToAddress { get { return res.Str("Address"); } }
        public string strShipToCityStateZip { get { return res.Str("City/State/Zip"); } }
        public string strSpecificLocation { get { return res.Str("Location"); } }
        public string strColorCode { get { return res.Str("Color Code"); } }
        public string strPackaging { get { return res.Str("Packaging"); } }
        public string strWarehouseCode { get { return res.Str("Warehouse Code"); } }
        public string strBranchCode { get { return res.Str("Branch Code"); } }
        public string strOfficeNotes { get { return res.Str("Office Instructions"); } }
        public string strPageNotes { get { return res.Str("Notes"); } }
        public string RevitProjectPath
        {
            get
            {
                // Assigns a new GUID string when the column is empty. The value is kept only if
                // write stores it, which requires table.project to be set; otherwise each read
                // returns a different GUID.
                var gid = row["gid"];
                if (gid == null || gid == DBNull.Value)
                {
                    gid = Guid.NewGuid().ToString();
                    write("gid", gid);
                }
                return (string)gid;
            }
            set { write("gid", value); }
        }
        /// <summary>
        /// Not backed by a column, so it is neither loaded by read nor saved through write.
        /// </summary>
        public string FittingStandard { get; internal set; }
        public string created_at_utc { get { return (string)row["created_at_utc"]; } set { write("created_at_utc", value); } }
        public string saved_at_utc { get { return (string)row["saved_at_utc"]; } set { write("saved_at_utc", value); } }
        /// <summary>
        /// Serves both as the table name passed to Update.saveNowProject and as the filter for this
        /// table's events in Update_propertyChangedEvent.
        /// </summary>
        public string TableName = "project";
        /// <summary>
        /// Last constructed instance, kept so the next constructor can detach its handler from the
        /// static event.
        /// </summary>
        private static Project subscribedProject;

        public Project()
        {
            // Removes the previously subscribed instance's handler and this one's before adding it
            // so several Project instances or repeated construction do not stack handlers on the
            // static event.
            if (subscribedProject != null) Update.propertyChangedEvent -= subscribedProject.Update_propertyChangedEvent;
            Update.propertyChangedEvent -= Update_propertyChangedEvent;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            subscribedProject = this;
        }

        /// <summary>
        /// Keeps only the first returned row; an empty result makes Rows[0] throw
        /// IndexOutOfRangeException.
        /// </summary>
        public void read()
        {
            string query = "select * from project";
            dt = SqlUtils.read(query);
            row = dt.Rows[0];
        }

        /// <summary>
        /// Does nothing, not even updating the row, while table.project is null. The row is updated
        /// before the save call, so the matching getter returns the new value at once.
        /// </summary>
        public void write(string index, object newVal)
        {
            if (table.project == null) return;
            row[index] = newVal;
            Update.saveNowProject(TableName, index, newVal, "", "");
        }

        /// <summary>
        /// Reacts only to events for this table, and reads the new value back from table.project
        /// rather than from newValue or this instance's row.
        /// </summary>
        void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            if (tableName == TableName)
            {
                if (columnName == "listed_by") { configNameSpace.configCommon.userName = table.project.ListedBy; }
                if (columnName == "quoted_by") { configNameSpace.config_vList.QuotedBy = table.project.QuotedBy; }
            }
        }

        /// <summary>
        /// Column names are joined unquoted into the SQL text. Example: columns project_number, gid
        /// and project_name give "select project_number, project_name  from project".
        /// </summary>
        internal DataTable readRaw()
        {
            var colNames = SqlUtils.columnNames("project");
            colNames.Remove("gid");
            colNames.Remove("saved_at_utc");
            colNames.Remove("created_at_utc");

            string query = $"select {string.Join(", ", colNames)}  from project";

            return SqlUtils.read(query);
        }
    }
}
