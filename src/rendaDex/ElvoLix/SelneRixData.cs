using ConvertMetricImperialCAA;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// Holds the zone table converted to imperial units, plus totals taken from the single zone
    /// with the largest agent quantity, not sums over zones.
    /// </summary>
    public class SelneRixData
    {
        //gui data points
        public bool isMultiZone
            => (dtZone != null && dtZone.Rows.Count > 1);

        #region MyRegion

        /// <summary>
        /// Column headers for the zone datatable
        /// </summary>
        public string strZone
            => res.Str("Zone");
        /// <summary>
        /// Each caption carries a line break so the grid header wraps onto two or three lines.
        /// </summary>
        public string strVolume
            => string.Format(res.Str("Volume{0}  [{1}]"), Environment.NewLine, ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3);
        public string strAgentQty
            => string.Format(res.Str("Required{0}Quantity{0} [{1}]"), Environment.NewLine, ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
        public string strCalcContainers
            => string.Format(res.Str("Required{0}Containers"), Environment.NewLine);
        public string strReqContainers
            => string.Format(res.Str("Requested{0}Containers"), Environment.NewLine);
        public string strCalcQty
            => string.Format(res.Str("Calculated{0}Quantity{0} [{1}]"), Environment.NewLine, ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
        #endregion
        
        /// <summary>
        /// The number of zones
        /// </summary>
        public int NumberOfZones { get; private set; } = 0;
        /// <summary>
        /// Total agent quantity, the biggest agent qty. of all zones
        /// </summary>
        public double TotalAgentQty { get; private set; } = 0.0;
        /// <summary>
        ///  Total calculated agent quantity, of the zone with the biggest agent quantity
        /// </summary>
        public double TotalCalculatedAgentQty { get; private set; } = 0.0;
        /// <summary>
        /// Total volume, of the zone with the biggest agent quantity
        /// </summary>
        public double TotalVolume { get; private set; } = 0.0;

        /// <summary>
        /// Zone- Datenbank
        /// </summary>
        public DataTable dtZone { get; private set; } = null;
        /// <summary>
        /// current <see cref="DataTable"/> row, that is used for all the properties        
        /// </summary>
        private DataRow row = null;
        
        
        /// <summary>
        /// set another datarow to work with
        /// </summary>
        /// <param name="r"></param>
        public void setRow(DataRow r)
            => this.row = r;

        /// <summary>
        /// builds the zone data-table with all zone variables,
        /// converts volume and quantities to imperial units and
        /// gets the totals of the zone with the biggest agent quantity
        /// </summary>
        public void read()
        {
            try
            {
                // The COALESCE calls turn NULL node lists into empty strings and a NULL selector
                // valve into -1, so the casts to string and long in getAllNetworkNodesNodes do not
                // fail on DBNull.
                var cmd = @"SELECT id, name, volume, agent_quantity,
                    calculated_containers, requested_containers, calculated_quantity,
                    COALESCE(nodes, '') AS nodes,
                    COALESCE(nozzle_nodes, '') AS nozzle_nodes,
                    COALESCE(selector_valve_node, -1) AS selector_valve_node
                    FROM selneRix
                    ORDER BY id";
                dtZone = SqlUtils.read(cmd);
                //instantiate the new dictionary
                dAllZones = new Dictionary<long, string>();
                
                // Totals are reset first so a second read never keeps maxima from an earlier
                // project.
                NumberOfZones = 0;
                TotalAgentQty = 0.0;
                TotalCalculatedAgentQty = 0.0;
                TotalVolume = 0.0;

                if (dtZone != null)
                {
                    // The table values are overwritten in place, so after read() the volume and
                    // quantity columns hold imperial values, not metric ones.
                    foreach (DataRow r in dtZone.Rows)
                    {
                        r[$"volume"] = ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3(Convert.ToDouble(r["volume"]));
                        r[$"agent_quantity"] = ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(Convert.ToDouble(r["agent_quantity"]), true);
                        r[$"calculated_quantity"] = ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(Convert.ToDouble(r["calculated_quantity"]), true);

                        // Strict greater-than means the first zone wins on a tie, and zones with
                        // zero or negative quantity never set the totals.
                        double qty = (double)r["agent_quantity"];
                        if (qty > TotalAgentQty)
                        {
                            TotalAgentQty = qty;
                            TotalCalculatedAgentQty = (double)r["calculated_quantity"];
                            TotalVolume = (double)r["volume"];
                        }
                        // The indexer assignment is used instead of Add, so a repeated id keeps
                        // the last name instead of throwing.
                        dAllZones[(long)r["id"]] = (string)r["name"];
                    }
                    NumberOfZones = dtZone.Rows.Count;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"SelneRixData.read error: {ex.Message}", true);
                // On any failure the zone state is reset to empty, so callers see zero zones
                // instead of a half-built table.
                dtZone = new DataTable();
                dAllZones = new Dictionary<long, string>();
                NumberOfZones = 0;
                TotalAgentQty = 0.0;
                TotalCalculatedAgentQty = 0.0;
                TotalVolume = 0.0;
            }
        }

        /// <summary>
        /// initial build of zone data
        /// need to know number of zones BEFORE adding rooms
        /// </summary>
        public void buildZones()
        {
            read();
        }


        public double getRequestedContainerForZone(long zoneId)
        {
            try
            {
                // zoneId is a long, so placing it directly in the SQL text can only insert digits
                // and a sign.
                object obj = SqlUtils.executeScalar($"SELECT COALESCE(requested_containers, 0)\r\n                    FROM selneRix WHERE id = {zoneId}", true);
                // A missing zone row returns null, which is reported as 0 containers.
                return obj == null ? 0 : Convert.ToDouble(obj);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VikingReportsGui, $"SelneRixData.getRequestedContainerForZone error: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Returns a comma-joined list of unique node ids across all zones, in first-seen order.
        /// </summary>
        public string getAllNetworkNodesNodes(bool includeSelectorValve = false)
        {
            try
            {
                // The table is loaded on demand. If read() fails it leaves an empty table, so the
                // loop runs zero times.
                if (dtZone == null || dtZone.Rows.Count == 0)
                    read();

                var nodes = new System.Collections.Generic.List<string>();
                foreach (DataRow r in dtZone.Rows)
                {
                    // Zone-specific nodes
                    var zoneNodes = ((string)r["nodes"]).Trim();
                    if (!string.IsNullOrEmpty(zoneNodes))
                    {
                        foreach (var n in zoneNodes.Split(','))
                        {
                            var t = n.Trim();
                            // The duplicate check runs against the whole list, so each lookup is
                            // linear in the number of nodes collected.
                            if (t.Length > 0 && !nodes.Contains(t))
                                nodes.Add(t);
                        }
                    }
                    // Nozzle nodes of this zone
                    var nozzleNodes = ((string)r["nozzle_nodes"]).Trim();
                    if (!string.IsNullOrEmpty(nozzleNodes))
                    {
                        foreach (var n in nozzleNodes.Split(','))
                        {
                            var t = n.Trim();
                            if (t.Length > 0 && !nodes.Contains(t))
                                nodes.Add(t);
                        }
                    }
                    //add selector valve node of this zone if requested
                    if (includeSelectorValve)
                    {
                        var selValveNode = (long)r["selector_valve_node"];
                        // -1 is the COALESCE value for a missing selector valve, so negative ids
                        // are skipped.
                        if (selValveNode >= 0)
                        {
                            var s = selValveNode.ToString();
                            if (!nodes.Contains(s))
                                nodes.Add(s);
                        }
                    }
                }
                // When there are no nodes, a single comma is returned instead of an empty string,
                // and the error path returns the same value.
                return nodes.Count > 0 ? string.Join(",", nodes) : ",";
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VikingReportsGui, $"SelneRixData.getAllNetworkNodesNodes error: {ex.Message}");
                return ",";
            }
        }

        public long CurrentZoneId { get; set; } = -1;
        public Dictionary<long, string> dAllZones { get; private set; } = new Dictionary<long, string>();

        /// <summary>
        /// get the agent quantity of the zone of each room
        /// </summary>
        internal Dictionary<string, double> getZoneQty()
        {
            // ToDictionary throws if a room name appears twice, or if qsp is NULL, because
            // Field<double> cannot read DBNull.
            DataTable dt = SqlUtils.read("select raum, z.qsp from selneRix as z join Raeume as r on r.zone_id=z.id;");
            var result = dt.AsEnumerable()
                  .ToDictionary<DataRow, string, double>(row => row.Field<string>(0),
                                                row => row.Field<double>(1));
            return result;
        }
    }
}
