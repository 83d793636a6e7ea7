/*
 * Fills the project header from the first row of the staged TYL jobs table and the first row of
 * the lists table. This covers numbers, names, contractor, ship-to contact and address, location,
 * color and notes. processJob returns 0 without touching the project when either table is empty, 0
 * on success, and 1 after logging a failure. FieldToString and TruncateString turn database values
 * into bounded strings.
 */
using System;
using System.Data;
using System.Transactions;
using BelsaVia;
using vListData;
using static BelsaVia.log;

namespace TYL
{
    internal class Job
    {
        internal int processJob()
        {
            if (SqlUtils.isEmpty("tyl_jobs"))
            {
                return 0;
            }
            if (SqlUtils.isEmpty("tyl_lists"))
            {
                return 0;
            }

            try
            {
                DataRow job = SqlUtils.read("Select * from tyl_jobs").Rows[0];
                DataRow jobList = SqlUtils.read("Select * from tyl_lists").Rows[0];

                // The project assignments below run between this begin and the commit that
                // follows. The error path also commits before it returns 1.
                SqlUtils.executeNonQuery("begin transaction;");

                table.project.ProjectNumber = FieldToString(job["JobNo"]);
                table.project.ProjectName = TruncateString(FieldToString(job["JobName"]), 40);

                // The project date is the local current date, and ListedBy is the signed-in user
                // name rather than a value from the file.
                table.project.ProjectDate = DateTime.Now.ToShortDateString();
                table.project.Area = "";
                table.project.ListedBy = System.Environment.UserName;
                table.project.CustomerId = "";
                table.project.CustomerName = FieldToString(jobList["ContractorName"]);

                table.project.ContractNumber = FieldToString(jobList["Contract"]);
                table.project.PONumber = FieldToString(jobList["CustomerPO"]);
                table.project.ShipToJobName = TruncateString(FieldToString(job["JobName"]), 40);
                table.project.ShipToCustomerName = FieldToString(jobList["Notify"])
                    + " " + FieldToString(jobList["Phone"])
                    + " " + FieldToString(jobList["Fax"]);
                table.project.ShipToAddress = FieldToString(jobList["ShipAddress1"]) + " " + FieldToString(jobList["ShipAddress2"]);
                table.project.ShipToCityStateZip = FieldToString(jobList["ShipCity"]) + " " + FieldToString(jobList["ShipState"]) + " " + FieldToString(jobList["ShipZip"]);
                table.project.SpecificLocation = FieldToString(job["Address1"]) + " " + FieldToString(job["Address2"]);

                table.project.ColorCode = FieldToString(jobList["Color"]);
                table.project.Packaging = "";
                table.project.WarehouseCode = "";
                table.project.BranchCode = "";
                table.project.OfficeNotes = "";
                table.project.PageNotes = FieldToString(jobList["Instructions"]);

                // UseCutLength '1' gives InputByCenter 0. Any other value, empty included, gives
                // 1.
                table.project.InputByCenter = FieldToString(jobList["UseCutLength"]) == "1" ? 0 : 1;
            }
            catch (Exception e)
            {
                fatal(eApp.vList, "tyl processJob error:" + e.Message, true);
                SqlUtils.executeNonQuery("commit");
                return 1;
            }
            SqlUtils.executeNonQuery("commit");
            return 0;
        }

        private static string FieldToString(object value)
        {
            // Null and DBNull both become an empty string, so the space-joined fields above still
            // build when a column has no value.
            return value == null || value == DBNull.Value ? string.Empty : value.ToString();
        }

        private static string TruncateString(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            if (maxLength <= 0)
            {
                return string.Empty;
            }

            // For example, ABCDEFG with maxLength 3 gives ABC. Values no longer than maxLength
            // come back unchanged.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }

}
