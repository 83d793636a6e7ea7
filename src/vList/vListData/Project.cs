/*
 * Wraps the single row of the SQLite "project" table as typed properties. read() loads that row
 * into dt and row, and each property reads its column through row. Most setters go through
 * write(), which updates the row and passes the change to Update.saveNowProject. Update raises a
 * static property-changed event, and only the most recently constructed Project handles it:
 * changes to listed_by and quoted_by are copied into configuration values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows.Interop;
using ZenbeRel;

namespace vListData
{
	/// <summary>
	/// Stores the project/submittal information that will show up on the plan set.
	/// </summary>
	public class Project
	{
		/// <summary>
		/// The table filled by read(); row points at its first row, so both must be set before any
		/// property is used.
		/// </summary>
		public DataTable dt;
		private DataRow?_row;
		public DataRow row { get => _row;
			set => _row = value;
		}
		/// <summary>
		/// Getters cast the column straight to string, so a DBNull value in the column throws
		/// InvalidCastException instead of returning null.
		/// </summary>
		public string ProjectNumber { get => (string)row["project_number"];
			set => write("project_number", value);
		}
		public string ProjectName { get => (string)row["project_name"];
			set => write("project_name", value);
		}
		public string ProjectDate { get => (string)row["project_date"];
			set => write ("project_date", value);
		}
		public string Area { get => (string)row["area"];
			set => write ("area", value);
		}
		public string ListedBy { get => (string)row["listed_by"];
			set => write ("listed_by", value);
		}
		public string QuotedBy { get => (string)row["quoted_by"];
			set => write("quoted_by", value);
		}
		public string CustomerId { get => (string)row["customer_id"];
			set => write ("customer_id", value);
		}
		public string CustomerName { get => (string)row["customer_name"];
			set => write ("customer_name", value);
		}
		public string CustomerPhone { get => (string)row["customer_phone"];
			set => write ("customer_phone", value);
		}
		public string ContractNumber { get => (string)row["contract_number"];
			set => write ("contract_number", value);
		}
		public string PONumber { get => (string)row["po_number"];
			set => write ("po_number", value);
		}
		public string ShipToJobName { get => (string)row["ship_to_job_name"];
			set => write ("ship_to_job_name", value);
		}
		public string ShipToCustomerName { get => (string)row["ship_to_customer_name"];
			set => write ("ship_to_customer_name", value);
		}
		public string ShipToAddress { get => (string)row["ship_to_address"];
			set => write ("ship_to_address", value);
		}
		public string ShipToCityStateZip { get => (string)row["ship_to_city_state_zip"];
			set => write ("ship_to_city_state_zip", value);
		}
		public string SpecificLocation { get => (string)row["specific_location"];
			set => write ("specific_location", value);
		}
		public string ColorCode { get => (string)row["color_code"];
			set => write ("color_code", value);
		}
		public string Packaging { get => (string)row["packaging"];
			set => write ("packaging", value);
		}
		public string WarehouseCode { get => (string)row["warehouse_code"];
			set => write ("warehouse_code", value);
		}
		public string BranchCode { get => (string)row["branch_code"];
			set => write ("branch_code", value);
		}
		public string OfficeNotes { get => (string)row["office_notes"];
			set => write ("office_notes", value);
		}
		public string PageNotes { get => (string)row["notes"];
			set => write ("notes", value);
		}
		public string ProjectFilePath 
		{
			// Unlike the other properties, this setter writes the row directly and skips write(),
			// so the change is not passed to Update.saveNowProject.
			get => (string)row["project_path"];
			set => row["project_path"] = value;
		}
		/// <summary>
		/// Strips folder and extension, for example "C:\jobs\plant.db" becomes "plant".
		/// </summary>
		public string ProjectFileName => System.IO.Path.GetFileNameWithoutExtension(ProjectFilePath);

		public string ProjectSource
		{
			get => (string)row["project_source"]; 
			set => write("project_source", value); 
		}
		public long InputByCenter
		{
			// Integer columns read back from SQLite as long, which is why these properties use
			// long and not int.
			get => (long)row["input_center"];
			set => write("input_center", value);
		}
		public string IncludeCapsPlugs
		{
			get => (string)row["include_caps_plugs"];
			set => write("include_caps_plugs", value);
		}
		public long CapsMinLen
		{
			// The null-conditional gives null when row is unset, and unboxing that null to long
			// still throws, so row must be loaded first.
			get => (long)row?["caps_min_length"];
			set => write("caps_min_length", value);
		}
		public string Location
		{
			get => (string)row["location_gid"];
			set => write("location_gid", value);
		}
		/// <summary>
		/// These return localized labels for the properties above, looked up again on each access.
		/// </summary>
		public string strProjectNumber => res.Str("Project Number");
		public string strProjectName => res.Str("Project Name");
		public string strProjectDate => res.Str("Project Date");
		public string strArea => res.Str("Area");
		public string strListedBy => res.Str("Listed By");
		public string strQuotedBy => res.Str("Quoted By");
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
		public string RevitProjectPath
		{
			get
			{
				// On first read of an empty gid a new GUID is created and saved through write(),
				// so later reads return that same value. If table.project is null, write() returns
				// early, the GUID is not stored in the row, and each call returns a new one.
				var val = row["gid"];
				if (val is null || val is DBNull)
				{
					val = Guid.NewGuid().ToString();
					write("gid", val);
				}
				return (string)val;
			}
			set => write("gid", value);
		}
		public string FittingStandard { get; internal set; }
		public string created_at_utc
		{
			get => (string)row["created_at_utc"];
			set => write("created_at_utc", value);
		}
		public string saved_at_utc
		{
			get => (string)row["saved_at_utc"];
			set => write("saved_at_utc", value);
		}
		/// <summary>
		/// Matched against the table name in change events, and also passed to saveNowProject as
		/// the table being saved.
		/// </summary>
		public string TableName = "project";
		/// <summary>
		/// Holds the Project whose handler is currently attached, so the next constructor can
		/// detach it.
		/// </summary>
		private static Project subscribedProject;

		/// <summary>
		/// The previous Project's handler is removed before this one's is added, so only the
		/// current Project stays subscribed to the static event.
		/// </summary>
		public Project()
		{
			if (subscribedProject != null) Update.propertyChangedEvent -= subscribedProject.Update_propertyChangedEvent;
			Update.propertyChangedEvent += Update_propertyChangedEvent;
			subscribedProject = this;
		}
		/// <summary>
		/// Read the single project table and write the results to the singular row. 
		/// </summary>
		public void read()
		{
			var sql = "select * from project";
			// Expects at least one row; Rows[0] on an empty result throws
			// IndexOutOfRangeException.
			dt = SqlUtils.read(sql);
			row = dt.Rows[0];
		}

		public void write(string index, object newVal)
		{
			// Does nothing, not even the in-memory update, until table.project has been assigned.
			if (table.project == null)
				return;

			// The row is updated before the save call, so code that reacts to the save reads the
			// new value through the getters.
			row[index] = newVal;
			Update.saveNowProject(TableName, index, newVal);
		}

		private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
		{
			if (tableName == TableName)
			{
				// The handler reads the value back through table.project rather than newValue, so
				// it relies on the row already holding the update that write() made.
				if (columnName == "listed_by")
				{
					configNameSpace.configCommon.userName = table.project.ListedBy;
				}
				if(columnName == "quoted_by")
				{
					configNameSpace.config_vList.QuotedBy = table.project.QuotedBy; 
				}
			}
		}

		/// <summary>
		/// Read all the columns from the project table except the gid.
		/// </summary>
		internal DataTable readRaw()
		{
			// The two timestamp columns are dropped along with gid; List.Remove does nothing when
			// a name is absent, so a missing column does not fail.
			List<string> projectColumnNames = SqlUtils.columnNames("project");
			projectColumnNames.Remove("gid");
			projectColumnNames.Remove("saved_at_utc");
			projectColumnNames.Remove("created_at_utc");
			var projectColumnNamesStr = string.Join(", ", projectColumnNames);
			// The remaining names are joined without quoting, for example "project_number,
			// project_name, ...", so column names must be valid bare SQL identifiers.
			var sql = "select " + projectColumnNamesStr + "  from project";
			var projectTb = SqlUtils.read(sql);
			return projectTb;
		}
	}
}
