using System;
using System.Data;
using System.Linq;
using System.Windows;
using BelsaVia;
using vListData;
using configNameSpace;

namespace vListData
{
    /// <summary>
    /// Reads and saves the mapping between loose part descriptions and part numbers. `read` builds
    /// the editing grid, and `SaveChanges` writes the edited grid back to LooseParts and
    /// map_loose_parts, then raises `Event` with "savechanges". Both the read and the saved scripts
    /// pair rows by matching the loose part description against the map's desc.
    /// </summary>
    public class MapLooseParts
    {
        public readonly string TableName = "map_loose_parts";

        /// <summary>
        /// Static, so subscribers hear about saves from every instance.
        /// </summary>
        public static event mapLoosePartsEventDelegate Event;
        public delegate void mapLoosePartsEventDelegate(string actionName);

        /// <summary>
        /// For each description, one mapping is chosen per desc: a row whose owner is not 'V' beats
        /// an owner-'V' row, and ties go to the lowest gid. A loose part's own part_number
        /// overrides the mapped one, and isBlank is 'Y' when it has none. Rows sort by the text
        /// after the first double quote, so `1/2" tee` sorts as ` tee`.
        /// </summary>
        internal DataTable read()
        {
            // Read MapLooseParts table joined with LooseParts
            DataTable dt = SqlUtils.read(
                @"
                WITH RankedMapParts AS (
                    SELECT 
                        mlp.desc,
                        mlp.part_number,
                        mlp.gid,
                        mlp.owner,
                        ROW_NUMBER() OVER (
                            PARTITION BY mlp.desc 
                            ORDER BY 
                                CASE WHEN mlp.owner != 'V' THEN 0 ELSE 1 END,
                                mlp.gid
                        ) as rn
                    FROM map_loose_parts mlp
                    WHERE mlp.part_number IS NOT NULL AND mlp.part_number != ''
                )
                SELECT DISTINCT 
                    lp.description,
                    CASE 
                        WHEN lp.part_number IS NOT NULL AND lp.part_number != '' THEN lp.part_number
                        ELSE rp.part_number
                    END as part_number,
                    rp.gid as map_gid,
                    CASE 
                        WHEN lp.part_number IS NULL OR lp.part_number = '' THEN 'Y'
                        ELSE 'N'
                    END as isBlank
                    " + configCommon.find_image + @"
                FROM LooseParts lp
                LEFT JOIN RankedMapParts rp ON rp.desc = lp.description AND rp.rn = 1
                WHERE lp.description IS NOT NULL AND lp.description != ''
                ORDER BY 
                    CASE 
                        WHEN INSTR(lp.description, '""') > 0 THEN SUBSTR(lp.description, INSTR(lp.description, '""') + 1)
                        ELSE lp.description
                    END");

            return dt;
        }

        /// <summary>
        /// Accumulates two transaction scripts, one for LooseParts and one for map_loose_parts. The
        /// local script runs first and unconditionally, so its changes stay applied even when the
        /// global script fails. Returns false when the global script reports a nonzero status or
        /// when anything throws.
        /// </summary>
        internal bool SaveChanges(DataTable dtMapData, bool updateGlobally)
        {
            try
            {
                string localUpdates = "BEGIN TRANSACTION;";
                string globalUpdates = "BEGIN TRANSACTION;";

                foreach (DataRow row in dtMapData.Rows)
                {
                    // A DBNull cell converts to an empty string, so null and empty are handled
                    // alike. Rows with no description are skipped entirely.
                    string description = row["description"]?.ToString() ?? string.Empty;
                    string partNumber = row["part_number"]?.ToString()?.Trim() ?? string.Empty;
                    string mapGid = row["map_gid"]?.ToString() ?? string.Empty;

                    if (!string.IsNullOrEmpty(description))
                    {
                        // Update LooseParts table
                        localUpdates += $@"
                        UPDATE LooseParts 
                        SET part_number = '{SqlUtils.fixText(partNumber)}'
                        WHERE description = '{SqlUtils.fixText(description)}';";

                        // Handle MapLooseParts table
                        if (!string.IsNullOrEmpty(partNumber))
                        {
                            // Generate new GID if none exists
                            if (string.IsNullOrEmpty(mapGid))
                            {
                                mapGid = Guid.NewGuid().ToString();
                            }

                            // REPLACE with owner 'U' keeps the row's existing price and cost
                            // through the COALESCE subqueries, and uses 0.0 for a new gid.
                            globalUpdates += $@"
                            REPLACE INTO map_loose_parts (gid, desc, part_number, owner, price, cost)
                            VALUES (
                                '{SqlUtils.fixText(mapGid)}', 
                                '{SqlUtils.fixText(description)}', 
                                '{SqlUtils.fixText(partNumber)}', 
                                'U',
                                COALESCE((SELECT price FROM map_loose_parts WHERE gid = '{SqlUtils.fixText(mapGid)}'), 0.0),
                                COALESCE((SELECT cost FROM map_loose_parts WHERE gid = '{SqlUtils.fixText(mapGid)}'), 0.0)
                            );";
                        }
                        else if (!string.IsNullOrEmpty(mapGid))
                        {
                            // If part number is empty, delete from map_loose_parts
                            globalUpdates += $@"
                            DELETE FROM map_loose_parts 
                            WHERE gid = '{SqlUtils.fixText(mapGid)}';";
                        }
                    }
                }

                localUpdates += "COMMIT;";
                globalUpdates += "COMMIT;";

                // Always update local LooseParts
                SqlUtils.executeNonQuery(localUpdates);

                // Update global MapLooseParts if requested
                if (updateGlobally)
                {
                    // With a global update, a failure returns false; success fires the event and
                    // returns true.
                    if (SqlUtils.execute(globalUpdates) != 0)
                    {
                        return false;
                    }
                    Event?.Invoke("savechanges");
                }
                else
                {
                    SqlUtils.executeNonQuery(globalUpdates);
                    Event?.Invoke("savechanges");
                }

                return true;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, $"MapLooseParts.SaveChanges() error: {ex.Message}", true);
                return false;
            }
        }
    }

}
