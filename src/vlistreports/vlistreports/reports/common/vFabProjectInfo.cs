/*
 * Holds order, customer, ship-to, bill-to and other job fields loaded from a JSON file into the
 * shared static instance inf. read replaces inf with the deserialized object, so code that held
 * the earlier object still sees the old values. Properties missing from the JSON keep their
 * defaults: empty strings, "Unknown Project" for the project name, and the preset report,
 * optimization and label values. Unlike Options.read, a missing file counts as an error.
 */
using System;
using System.IO;
using BelsaVia;
using Newtonsoft.Json;

namespace vListReports.reports.common
{
  public class vFabProjectInfo
  {
    /// <summary>
    /// This is a public field, and read overwrites it with the path the data came from.
    /// </summary>
    public string vListReportsJsonFileName = "";
    public string vlist_project_name { get; set; } = "Unknown Project";
    public string vlist_project_number { get; set; } = "";
    public string vlist_project_date { get; set; } = "";
    public string vlist_project_color_code { get; set; } = "";
    public string vlist_listed_by { get; set; } = "";
    public string vlist_po_number { get; set; } = "";
    public string vlist_customer_name { get; set; } = "";
    public string vlist_customer_phone { get; set; } = "";
    public string vlist_customer_id { get; set; } = "";
    public string vlist_job_name { get; set; } = "";
    public string vlist_site_contact { get; set; } = "";
    public string vlist_contract_number { get; set; } = "";
    public string vlist_ship_address { get; set; } = "";
    public string vlist_city_state_zip { get; set; } = "";
    public string vlist_location { get; set; } = "";
    public string vlist_packaging { get; set; } = "";
    public string vlist_notes { get; set; } = "";
    public string vlist_office_instructions { get; set; } = "";

    public string vfab_vfs_csr { get; set; } = "";
    public string vfab_requested_by { get; set; } = "";
    public string vfab_quoted_by { get; set; } = "";
    public string vfab_special_instructions { get; set; } = "";
    public string vfab_notes { get; set; } = "";
    public string vfab_fab_so { get; set; } = "";

    public string vfab_ord_number { get; set; } = "";
    public string vfab_ord_date { get; set; } = "";
    public string vfab_ord_reference { get; set; } = "";
    public string vfab_ord_cust_po { get; set; } = "";
    public string vfab_ord_cust_phone { get; set; } = "";
    public string vfab_ord_cust_no { get; set; } = "";
    public string vfab_ord_by { get; set; } = "";
    public string vfab_ord_taken_by { get; set; } = "";

    /// <summary>
    /// Six free-text lines hold the ship-to address, followed by separate city, state and zip
    /// fields. The bill-to group below uses the same layout.
    /// </summary>
    public string vfab_ord_ship_1 { get; set; } = "";
    public string vfab_ord_ship_2 { get; set; } = "";
    public string vfab_ord_ship_3 { get; set; } = "";
    public string vfab_ord_ship_4 { get; set; } = "";
    public string vfab_ord_ship_5 { get; set; } = "";
    public string vfab_ord_ship_6 { get; set; } = "";
    public string vfab_ord_ship_to_city { get; set; } = "";
    public string vfab_ord_ship_to_state { get; set; } = "";
    public string vfab_ord_ship_to_zip { get; set; } = "";

    public string vfab_ord_bill_to_1 { get; set; } = "";
    public string vfab_ord_bill_to_2 { get; set; } = "";
    public string vfab_ord_bill_to_3 { get; set; } = "";
    public string vfab_ord_bill_to_4 { get; set; } = "";
    public string vfab_ord_bill_to_5 { get; set; } = "";
    public string vfab_ord_bill_to_6 { get; set; } = "";
    public string vfab_ord_bill_to_city { get; set; } = "";
    public string vfab_ord_bill_to_state { get; set; } = "";
    public string vfab_ord_bill_to_zip { get; set; } = "";

    public string vfab_job_location { get; set; } = "";

    public string vfab_po_number { get; set; } = "";

    public string br_location { get; set; } = "";
    public string br_address { get; set; } = "";
    public string br_city { get; set; } = "";
    public string br_state { get; set; } = "";
    public string br_zip { get; set; } = "";
    public string br_phone { get; set; } = "";
    public string br_fax { get; set; } = "";

    public int vfab_report_type { get; set; } = 6;
    public bool vfab_do_optimization { get; set; } = true;

    public int vfab_do_weld_labels { get; set; } = 1;
    public int vfab_do_thread_labels { get; set; } = 1;

    /// <summary>
    /// Has no initializer, so it is 0 unless the JSON supplies it.
    /// </summary>
    public int vfab_optimization_count { get; set; }

    public static vFabProjectInfo inf { get; set; } = new vFabProjectInfo();

    public static int read(string jsonName)
    {
      try
      {
        if (!File.Exists(jsonName))
        {
          log.fatal(log.eApp.vMergeConsole, " vFab Project Information File does not exist");
          // A missing file is logged and returns 1, leaving inf unchanged.
          return 1;
        }
        var json = File.ReadAllText(jsonName);

        // An empty file keeps the current inf and only records the file name.
        if (json.Length > 0)
        {
          inf = JsonConvert.DeserializeObject<vFabProjectInfo>(json);
        }
        inf.vListReportsJsonFileName = jsonName;

        return 0;
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.vMergeConsole, " read/DeserializeObject error:" + ex.Message, true);
        // Deserialization errors are logged and return 1, and inf keeps its previous object.
        return 1;
      }
    }
  }
}
