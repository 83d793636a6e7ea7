/*
 * Builds a bill of materials by reading part numbers and descriptions from the obnenia1230 table
 * and appending billOfMaterial rows to the inherited bom list. createStockList is the entry point:
 * it looks up the cylinder, then adds nozzles, the agent quantity and the fixed accessories. It
 * stops early only when the cylinder lookup fails. The partNumber, description and size fields are
 * scratch state that each lookup overwrites. The size read with the cylinder selects brackets,
 * discharge and switch parts, so the cylinder lookup must run before add1230Parts. Each failed
 * lookup is logged through the fatal log call and its helper returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using 
    System.Data.SQLite;
using xDesignManagerData;

namespace EvraRen
{
    public class OBNENIAProductCatalog1230 : ProductCatalog
    {
        /// <summary>
        /// Overwritten by every lookup helper, so each value is only meaningful right after the
        /// lookup that set it.
        /// </summary>
        string partNumber;
        string description;
        /// <summary>
        /// Set only by getCylinderInformation and later passed to add1230Parts as the size filter.
        /// </summary>
        string size;

        /// <summary>
        /// Reads the first row for part number pn. It returns false when no row exists or the
        /// stored part number differs from pn as text. Otherwise it adds the cylinder, or the
        /// OBNENIA2x1 part plus the cylinder, to bom.
        /// </summary>
        bool getCylinderInformation(string pn, string count)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbvelriRix))
            {
                command.CommandText = "SELECT partnumber,description,category,sub,size from obnenia1230 WHERE partnumber=:partnumber";
                command.Parameters.Add("partnumber", System.Data.DbType.String).Value = pn;
                using (var reader = command.ExecuteReader())
                {
                if (!reader.Read())
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "Could not find clyinder in caa products db", true);
                    return false;
                }
                partNumber = reader.GetString(0);
                // A row is accepted only when the text read back equals pn exactly.
                if (partNumber != pn)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "Could not find clyinder " + pn + "in caa products db", true);
                    return false;
                }
                description = reader.GetString(1);
                // The cylinder's size is kept for the accessory lookups that createStockList makes
                // afterwards.
                size = reader.GetString(4);
             
                // When a OBNENIA2x1 part number is set, that part goes in with quantity 1 and the
                // looked-up cylinder is listed with quantity "0", so the passed count is not used.
                if (xDesignManagerData.table.velriRix.OBNENIA2x1PartNumber != "")
                {
                    bom.Add(new billOfMaterial(xDesignManagerData.table.velriRix.OBNENIA2x1PartNumber, xDesignManagerData.table.velriRix.OBNENIA2x1Desc, "1"));
                    bom.Add(new billOfMaterial(partNumber, description, "0"));
                }
                else
                {
                    bom.Add(new billOfMaterial(partNumber, description, count));
                }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs one lookup per dictionary value and uses each value's count as the quantity. At the
        /// first part that cannot be found it returns false, and the nozzles already added stay in
        /// bom.
        /// </summary>
        private bool addnozzles(Dictionary<string, pnDesc> parts)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbvelriRix))
            {
                command.CommandText = "SELECT partnumber,description from obnenia1230 WHERE partnumber=:partnumber";
                foreach (var value in parts.Values)
                {
                    string pn = value.partNumber;
                    // The command is reused for each nozzle, so the parameters are cleared first
                    // to bind only the current part number.
                    command.Parameters.Clear();
                    command.Parameters.Add("partnumber", System.Data.DbType.String).Value = pn;
                    using (var reader = command.ExecuteReader())
                    {
                    if (!reader.Read())
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "Could not find nozzle in caa products db", true);
                        return false;
                    }
                    partNumber = reader.GetString(0);
                    if (partNumber != pn)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "Could not find nozzle " + pn + "in caa products db", true);
                        return false;
                    }
                    description = reader.GetString(1);
                    bom.Add(new billOfMaterial(partNumber, description, value.count.ToString()));
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Takes the first row whose sub is 'agent'. Its quantity is the required amount with two
        /// decimals plus the pound label; for example 12.5 becomes "12.50" followed by the label,
        /// with digit grouping that follows the current culture.
        /// </summary>
        private bool addAgent(double v)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbvelriRix))
            {
                command.CommandText = "SELECT partnumber,description from obnenia1230 WHERE sub='agent'";
                using (var reader = command.ExecuteReader())
                {
                if (!reader.Read())
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "Could not find agent in caa products db", true);
                    return false;
                }
                partNumber = reader.GetString(0);
                description = reader.GetString(1);
                bom.Add(new billOfMaterial(partNumber, description, v.ToString("N2")+" "+ConvertMetricImperialCAA.convertMetricImperialCAA.strLbL));
                }
            }
            return true;
        }

        /// <summary>
        /// Always filters on category and adds the sub and size filters only when they are not
        /// null. Every matching row is added with quantity strCount.ToString(), so 2 gives "2".
        /// When no row matches, the loop body never runs, nothing is added and true is returned.
        /// </summary>
        private bool addItem(string cat,string sub, string size, double strCount=1)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbvelriRix))
            {
                command.CommandText = "SELECT partnumber,description from obnenia1230 WHERE category=:category";
                command.Parameters.Add("category", System.Data.DbType.String).Value = cat;
                if (sub != null)
                {
                    // The filters are appended with "and" because the base query already has a
                    // WHERE clause on category.
                    command.CommandText = command.CommandText + " and sub=:sub";
                    command.Parameters.Add("sub", System.Data.DbType.String).Value = sub;
                }
                if (size != null)
                {
                    command.CommandText = command.CommandText + " and size=:size";
                    command.Parameters.Add("size", System.Data.DbType.String).Value = size;
                }
                using (var reader = command.ExecuteReader())
                {
                // Several rows can match one filter set, for example a category with no sub or
                // size given, and each one becomes its own bom line.
                while (reader.Read())
                {
                    if (reader == null || reader.HasRows==false)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.unknown, "Could not find agent in caa products db", true);
                        return false;
                    }
                    partNumber = reader.GetString(0);
                    description = reader.GetString(1);
                    bom.Add(new billOfMaterial(partNumber, description, strCount.ToString()));
                }
                }
            }
            return true;
        }

        /// <summary>
        /// The connection type is read from the flask data before any lookup. Only the cylinder
        /// result is checked; if a nozzle is missing, the remaining nozzles are skipped, but the
        /// agent and accessories are still added.
        /// </summary>
        public override void createStockList(string strAgent, string strPsi, long containerPartNumber, long containerCount,
            Dictionary<string, pnDesc> nozzles, double totalRequredAgent)
        {
            string connectionType = xDesignManagerData.table.flask.containerConnectionType;
            if (!getCylinderInformation(containerPartNumber.ToString(), containerCount.ToString()))
                return;

            // The passed agent name is replaced, so the sign lookup always queries the category
            // "OBNENIA1230".
            strAgent = "OBNENIA1230";
            addnozzles(nozzles);
            addAgent(totalRequredAgent); 
            // size here is the field filled by the cylinder lookup, not a parameter of this
            // method.
            add1230Parts(strAgent,size,containerCount, connectionType);
         }

        /// <summary>
        /// Adds the accessory set, with quantities scaled by containerCount. One each of sign,
        /// electric actuation, switch and tool is always added, and brackets match the container
        /// count. A single container gets a swivel when the connection type is "S" and a discharge
        /// part otherwise.
        /// </summary>
        private void add1230Parts(string strAgent,string siz, long containerCount, string connectionType)
        {
            addItem(strAgent, "sign",null);
            addItem("bracket", null, siz,containerCount);
            if (containerCount == 1)
            {
                if (connectionType == "S")
                {
                    addItem("swivel",null, siz);
                }
                else
                {
                    addItem("discharge", null, siz,containerCount);
                }
                addItem("actuation", "electric", null);
                addItem("actuation", "switch", siz);
            }
            else
            {
                addItem("discharge", null, siz, containerCount);
                addItem("actuation", "electric", null);
                addItem("actuation", "switch",siz);
                // Worked example for 3 containers: bracket 3, discharge 3, hose 2, adapter 4,
                // check valve 3 and release 2, plus one each of sign, electric, switch, saftey and
                // tool.
                addItem("actuation", "hose", null, containerCount - 1);
                addItem("actuation", "adapter", null, (containerCount - 1) * 2);
                addItem("checkvalve", null, null, containerCount);
                addItem("actuation", "release", null, containerCount - 1);
                addItem("actuation", "saftey", null);
            }
            addItem("actuation", "tool", null);
        }
    }
}
