/*
 * Builds a tree describing how an attached source database differs from an opened destination
 * database, grouped as category, member, component and detail lines. GetMergeChanges opens the
 * destination, attaches the source, then runs the category, member and component passes in that
 * order. Each pass runs SQL that matches c.-prefixed source tables against unprefixed destination
 * tables by gid, and records deletions, additions and edits in one shared dictionary of
 * CategoryNode objects. Nodes are found or created through GetOrCreate helpers, so later passes
 * hang children on nodes made earlier and can overwrite a ChangeType set before. The private nodes
 * are finally flattened into public MergeTreeNode objects, whose ChangeColor gives a colour per
 * change type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using LorneBex;

namespace vMergeCommon {
    /// <summary>
    /// Stateless entry point: the only state is the category dictionary created inside
    /// GetMergeChanges and passed down to the private passes.
    /// </summary>
    public class vCalcMergeDetails {
        /// <summary>
        /// Returns one top-level node per touched category, or a single placeholder node when
        /// nothing differs or an exception escapes. The destination must be opened before the
        /// source is attached, and the three passes must run categories, then members, then
        /// components. That order matters because GetOrCreate keeps the first name given for a gid,
        /// and each pass's ChangeType assignments overwrite those of earlier loops.
        /// </summary>
        public static List<MergeTreeNode> GetMergeChanges(string SourceDbPath, string DestDbPath) {
            var result = new List<MergeTreeNode>();
            var categoryTree = new Dictionary<string, CategoryNode>();
            // These flags let the finally block undo only the steps that succeeded; if attach
            // throws, the destination is still closed, but no detach is attempted.
            bool opened = false, attached = false;

            try {
                table.open(DestDbPath);
                opened = true;
                MergeTable.attach(SourceDbPath);
                attached = true;

                // Process Categories
                ProcessCategoryChanges(categoryTree);

                // Process Category Members
                ProcessCategoryMemberChanges(categoryTree);

                // Process Components
                ProcessComponentChanges(categoryTree);

                // Convert to tree
                foreach (var cat in categoryTree.Values) {
                    // Conversion happens only after all three passes, so every member and
                    // component has been attached to its category before the tree is flattened.
                    result.Add(cat.ToTreeNode());
                }

                // This placeholder and the error node below never set Children, so it stays null
                // on them, unlike nodes built by ToTreeNode, which get an empty list.
                if (result.Count == 0) {
                    result.Add(new MergeTreeNode {
                        DisplayName = "No changes detected",
                        ChangeType = MergeChangeType.None
                    });
                }

            } catch (Exception ex) {
                // The error is logged and returned as a display node instead of thrown. An
                // exception raised during the passes leaves result holding only this node, because
                // the conversion loop has not run yet.
                BelsaVia.log.fatal(BelsaVia.log.eApp.alter, "GetMergeChanges error: " + ex.Message, true);
                result.Add(new MergeTreeNode {
                    DisplayName = "Error retrieving changes: " + ex.Message,
                    ChangeType = MergeChangeType.None
                });
            } finally {
                // The source is detached before the destination connection it was attached to is
                // closed.
                if (attached) MergeTable.detach();
                if (opened) table.close();
            }

            return result;
        }

        /// <summary>
        /// A category counts as deleted when the source's deleted_gids lists it and the destination
        /// still has it. It counts as new when the source has a gid the destination lacks. It
        /// counts as changed when both have it and the name differs, or notes, owner or type
        /// differ, with NULL treated as ''.
        /// </summary>
        private static void ProcessCategoryChanges(Dictionary<string, CategoryNode> categoryTree) {
            // Deleted categories
            var deleted = SqlUtils.read(@"SELECT dg.gid, cat.name, dg.description
                FROM c.deleted_gids dg
                LEFT JOIN category cat ON cat.gid = dg.gid
                WHERE dg.table_name = 'category' AND dg.gid IN (SELECT gid FROM category);");

            // The name comes from the destination category row; the description stored with the
            // deletion record is used when that name is NULL.
            foreach (DataRow dr in deleted.Rows) {
                var gid = (string)dr["gid"];
                var name = dr["name"] != DBNull.Value ? (string)dr["name"] : (string)dr["description"];
                var node = GetOrCreateCategory(categoryTree, gid, name);
                node.ChangeType = MergeChangeType.Delete;
            }

            // New categories
            var newCats = SqlUtils.read(@"SELECT c.gid, c.name FROM c.category c WHERE c.gid NOT IN (SELECT gid FROM category);");
            // Later loops in this method overwrite ChangeType, so a gid matched by more than one
            // query ends with the last loop's value.
            foreach (DataRow dr in newCats.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var node = GetOrCreateCategory(categoryTree, gid, name);
                node.ChangeType = MergeChangeType.New;
            }

            // Changed categories
            var changed = SqlUtils.read(@"SELECT c.gid, c.name, d.name as old_name
                FROM c.category c 
                JOIN category d ON c.gid = d.gid 
                WHERE c.name != d.name 
                   OR IFNULL(c.notes,'') != IFNULL(d.notes,'')
                   OR IFNULL(c.owner,'') != IFNULL(d.owner,'')
                   OR IFNULL(c.type,'') != IFNULL(d.type,'');");

            // OldName is always set from the destination row, even when only notes, owner or type
            // changed. For example, a notes-only edit of "Pipes" later displays "'Pipes' ->
            // 'Pipes'".
            foreach (DataRow dr in changed.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var oldName = (string)dr["old_name"];
                var node = GetOrCreateCategory(categoryTree, gid, name);
                node.ChangeType = MergeChangeType.Changed;
                node.OldName = oldName;
            }
        }

        /// <summary>
        /// Same three-way comparison as categories, but each member is filed under its category
        /// node, and a change of category_gid also counts as a change. The deleted-member query
        /// reads the member from the destination and its category name from the source.
        /// </summary>
        private static void ProcessCategoryMemberChanges(Dictionary<string, CategoryNode> categoryTree) {
            // Deleted members
            var deleted = SqlUtils.read(@"SELECT dg.gid, cm.name, dg.description, cm.category_gid, cat.name as category_name
                FROM c.deleted_gids dg
                LEFT JOIN category_members cm ON cm.gid = dg.gid
                LEFT JOIN c.category cat ON cm.category_gid = cat.gid
                WHERE dg.table_name = 'category_members' AND dg.gid IN (SELECT gid FROM category_members);");

            // When the destination has no member row, catGid becomes "" and the member is grouped
            // under a category keyed "". When only the source category is missing, the real gid is
            // kept with the name "Unknown". If that gid was already added by the category pass,
            // its earlier name stays, because GetOrCreateCategory never renames.
            foreach (DataRow dr in deleted.Rows) {
                var gid = (string)dr["gid"];
                var name = dr["name"] != DBNull.Value ? (string)dr["name"] : (string)dr["description"];
                var catGid = dr["category_gid"] != DBNull.Value ? (string)dr["category_gid"] : "";
                var catName = dr["category_name"] != DBNull.Value ? (string)dr["category_name"] : "Unknown";

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(gid, name);
                memNode.ChangeType = MergeChangeType.Delete;
            }

            // New members (from c.db that don't exist in Main db)
            var newMembers = SqlUtils.read(@"SELECT cm.gid, cm.name, cm.category_gid, cat.name as category_name
                FROM c.category_members cm
                JOIN c.category cat ON cm.category_gid = cat.gid
                WHERE cm.gid NOT IN (SELECT gid FROM category_members);");
            // The inner join to c.category drops new members whose category is absent from the
            // source, so they never appear in the tree.
            foreach (DataRow dr in newMembers.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var catGid = (string)dr["category_gid"];
                var catName = (string)dr["category_name"];

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(gid, name);
                memNode.ChangeType = MergeChangeType.New;
            }

            // Changed members
            var changed = SqlUtils.read(@"SELECT c.gid, c.name, d.name as old_name, c.category_gid, cat.name as category_name
                FROM c.category_members c 
                JOIN category_members d ON c.gid = d.gid 
                JOIN c.category cat ON c.category_gid = cat.gid
                WHERE c.name != d.name 
                   OR IFNULL(c.notes,'') != IFNULL(d.notes,'')
                   OR IFNULL(c.owner,'') != IFNULL(d.owner,'')
                   OR c.category_gid != d.category_gid;");

            // For a member moved between categories, category_gid and its name come from the
            // source, so the member is shown under its new category only.
            foreach (DataRow dr in changed.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var oldName = (string)dr["old_name"];
                var catGid = (string)dr["category_gid"];
                var catName = (string)dr["category_name"];

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(gid, name);
                memNode.ChangeType = MergeChangeType.Changed;
                memNode.OldName = oldName;
            }
        }

        /// <summary>
        /// Components are compared like members, one level deeper: each is placed under member and
        /// category nodes, and edited components also get detail lines. A final query catches
        /// components whose own row is unchanged but whose EQL or curve rows differ.
        /// </summary>
        private static void ProcessComponentChanges(Dictionary<string, CategoryNode> categoryTree) {
            // Deleted components
            var deleted = SqlUtils.read(@"SELECT dg.gid, comp.name, dg.description, comp.member_gid, 
                    cm.name as member_name, cm.category_gid, cat.name as category_name
                FROM c.deleted_gids dg
                LEFT JOIN components comp ON comp.gid = dg.gid
                LEFT JOIN category_members cm ON comp.member_gid = cm.gid
                LEFT JOIN category cat ON cm.category_gid = cat.gid
                WHERE dg.table_name = 'components' AND dg.gid IN (SELECT gid FROM components);");

            // Every lookup in the deleted-component query comes from destination tables. Any
            // missing link falls back to "" for gids and "Unknown" for names, so orphaned
            // components collect under a member keyed "" inside a category keyed "".
            foreach (DataRow dr in deleted.Rows) {
                var gid = (string)dr["gid"];
                var name = dr["name"] != DBNull.Value ? (string)dr["name"] : (string)dr["description"];
                var memGid = dr["member_gid"] != DBNull.Value ? (string)dr["member_gid"] : "";
                var memName = dr["member_name"] != DBNull.Value ? (string)dr["member_name"] : "Unknown";
                var catGid = dr["category_gid"] != DBNull.Value ? (string)dr["category_gid"] : "";
                var catName = dr["category_name"] != DBNull.Value ? (string)dr["category_name"] : "Unknown";

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(memGid, memName);
                var compNode = memNode.GetOrCreateComponent(gid, name);
                compNode.ChangeType = MergeChangeType.Delete;
            }

            // New components (from c.db that don't exist in Main db)
            var newComps = SqlUtils.read(@"SELECT comp.gid, comp.name, comp.member_gid, cm.name as member_name, 
                    cm.category_gid, cat.name as category_name
                FROM c.components comp
                JOIN c.category_members cm ON comp.member_gid = cm.gid
                JOIN c.category cat ON cm.category_gid = cat.gid
                WHERE comp.gid NOT IN (SELECT gid FROM components);");
            // Inner joins on source members and categories exclude new components whose parent
            // rows are absent from the source.
            foreach (DataRow dr in newComps.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var memGid = (string)dr["member_gid"];
                var memName = (string)dr["member_name"];
                var catGid = (string)dr["category_gid"];
                var catName = (string)dr["category_name"];

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(memGid, memName);
                var compNode = memNode.GetOrCreateComponent(gid, name);
                compNode.ChangeType = MergeChangeType.New;
            }

            // Changed components
            var changed = SqlUtils.read(@"SELECT c.gid, c.name, d.name as old_name, c.member_gid, cm.name as member_name,
                    cm.category_gid, cat.name as category_name,
                    c.cfactor, d.cfactor as old_cfactor,
                    c.roughness, d.roughness as old_roughness,
                    c.component_type, d.component_type as old_component_type
                FROM c.components c 
                JOIN components d ON c.gid = d.gid 
                JOIN c.category_members cm ON c.member_gid = cm.gid
                JOIN c.category cat ON cm.category_gid = cat.gid
                WHERE c.name != d.name 
                   OR IFNULL(c.notes,'') != IFNULL(d.notes,'')
                   OR IFNULL(c.short_name,'') != IFNULL(d.short_name,'')
                   OR IFNULL(c.owner,'') != IFNULL(d.owner,'')
                   OR c.cfactor != d.cfactor 
                   OR c.roughness != d.roughness
                   OR c.component_type != d.component_type
                   OR c.check_valve != d.check_valve
                   OR c.dry_pipe != d.dry_pipe
                   OR c.fitting_id != d.fitting_id
                   OR c.flex_min_distance != d.flex_min_distance
                   OR c.member_gid != d.member_gid;");

            // The SQL flags many columns (check_valve, dry_pipe, fitting_id and others), but only
            // cfactor and roughness produce detail lines. A component changed in another column
            // shows only as Changed with its old and new names. EQL and curve details are added
            // here as well, which is why the later loop skips nodes already marked Changed.
            foreach (DataRow dr in changed.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var oldName = (string)dr["old_name"];
                var memGid = (string)dr["member_gid"];
                var memName = (string)dr["member_name"];
                var catGid = (string)dr["category_gid"];
                var catName = (string)dr["category_name"];

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(memGid, memName);
                var compNode = memNode.GetOrCreateComponent(gid, name);
                compNode.ChangeType = MergeChangeType.Changed;
                compNode.OldName = oldName;

                // Add detail changes for cfactor/roughness
                AddComponentDetailChanges(compNode, dr);

                // Add EQL size-level changes
                AddEqlChanges(compNode, gid);

                // Add EQL curve point changes
                AddCurveChanges(compNode, gid);
            }

            // Components with EQL/curve changes but no component row changes
            var eqlCurveChangedGids = SqlUtils.read(@"SELECT DISTINCT csrc.gid, csrc.name, csrc.member_gid, cm.name as member_name,
                    cm.category_gid, cat.name as category_name
                FROM c.components csrc 
                JOIN components d ON csrc.gid = d.gid 
                JOIN c.category_members cm ON csrc.member_gid = cm.gid
                JOIN c.category cat ON cm.category_gid = cat.gid
                WHERE csrc.gid IN (
                    SELECT ec1.component_gid FROM c.eqlcurve ec1
                    JOIN eqlcurve ec2 ON ec1.gid = ec2.gid
                    WHERE ABS(ec1.eql - ec2.eql) > 0.0001
                    UNION
                    SELECT component_gid FROM c.eqlcurve
                    WHERE gid NOT IN (SELECT gid FROM eqlcurve)
                    UNION
                    SELECT component_gid FROM eqlcurve
                    WHERE gid NOT IN (SELECT gid FROM c.eqlcurve)
                    UNION
                    SELECT ec.component_gid FROM c.curves cv1
                    JOIN curves cv2 ON cv1.gid = cv2.gid
                    JOIN c.eqlcurve ec ON cv1.eqlcurve_gid = ec.gid
                    WHERE ABS(cv1.x - cv2.x) > 0.0001 OR ABS(cv1.y - cv2.y) > 0.0001
                    UNION
                    SELECT ec.component_gid FROM c.curves cv
                    JOIN c.eqlcurve ec ON cv.eqlcurve_gid = ec.gid
                    WHERE cv.gid NOT IN (SELECT gid FROM curves)
                    UNION
                    SELECT ec.component_gid FROM curves cv
                    JOIN eqlcurve ec ON cv.eqlcurve_gid = ec.gid
                    WHERE cv.gid NOT IN (SELECT gid FROM c.curves)
                );");
            // The subquery selects components present in both databases where any EQL value
            // differs by more than 0.0001, where an EQL row exists on only one side, or where the
            // same is true of a curve point. Matches are by gid, across the six UNION branches.
            foreach (DataRow dr in eqlCurveChangedGids.Rows) {
                var gid = (string)dr["gid"];
                var name = (string)dr["name"];
                var memGid = (string)dr["member_gid"];
                var memName = (string)dr["member_name"];
                var catGid = (string)dr["category_gid"];
                var catName = (string)dr["category_name"];

                var catNode = GetOrCreateCategory(categoryTree, catGid, catName);
                var memNode = catNode.GetOrCreateMember(memGid, memName);
                var compNode = memNode.GetOrCreateComponent(gid, name);

                // Only promote to Changed if the component row itself is unchanged
                if (compNode.ChangeType == MergeChangeType.None) {
                    // The detail count guards against selection without a detail. An EQL going
                    // from 0 to 12.5 differs by 12.5, so the component is selected here.
                    // AddEqlChanges skips zero values, though, so no line is added and the node
                    // stays None. GetOrCreate has already created the node, so it still appears in
                    // the tree. Components already New or Delete fall to the else branch and get
                    // the details without a type change.
                    int detailCountBefore = compNode.Details.Count;
                    AddEqlChanges(compNode, gid);
                    AddCurveChanges(compNode, gid);
                    // If details were actually added, mark as changed
                    if (compNode.Details.Count > detailCountBefore) {
                        compNode.ChangeType = MergeChangeType.Changed;
                    }
                } else if (compNode.ChangeType != MergeChangeType.Changed) {
                    // Component already has changes, still add EQL/curve details
                    AddEqlChanges(compNode, gid);
                    AddCurveChanges(compNode, gid);
                }
            }
        }

        /// <summary>
        /// Reads the paired new/old columns that the changed-components query selects, and adds one
        /// detail line per differing value. Nothing is added when both match.
        /// </summary>
        private static void AddComponentDetailChanges(ComponentNode compNode, DataRow dr) {
            var cfactor = (long)dr["cfactor"];
            var oldCfactor = (long)dr["old_cfactor"];
            // CFactor is compared exactly as an integer.
            if (cfactor != oldCfactor) {
                compNode.AddDetail($"CFactor: {oldCfactor} -> {cfactor}", MergeChangeType.Changed);
            }

            var roughness = (double)dr["roughness"];
            var oldRoughness = (double)dr["old_roughness"];
            // Roughness uses a 0.0001 tolerance in stored units, while the SQL used exact
            // inequality. For example, 0.00015 against 0.0002 differs by 0.00005, so the row can
            // be marked Changed without a roughness line. Both values pass through InchtoMm and
            // are printed to six decimals with the strInch label.
            if (Math.Abs(roughness - oldRoughness) > 0.0001) {
                var newValue = ConvertMetricImperial.InchtoMm(roughness);
                var oldValue = ConvertMetricImperial.InchtoMm(oldRoughness);
                compNode.AddDetail($"Roughness: {oldValue:F6} {ConvertMetricImperial.strInch} -> {newValue:F6} {ConvertMetricImperial.strInch}", MergeChangeType.Changed);
            }
        }

        /// <summary>
        /// Doubling single quotes lets a gid sit inside a '...' SQL literal, so O'Brien becomes
        /// O''Brien. A null input returns null, which C# concatenation turns into an empty literal.
        /// </summary>
        private static string EscapeSql(string value) {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds per-size EQL detail lines for one component, with the size label chosen by the
        /// current metric setting. Changed rows need the eqlcurve gid in both databases, a
        /// difference over 0.0001 and non-zero values on both sides. New and deleted rows exist on
        /// one side only and must be non-zero, so transitions to or from 0 never produce a line.
        /// </summary>
        private static void AddEqlChanges(ComponentNode compNode, string componentGid) {
            bool isMetric = ConvertMetricImperial.isMetric;

            string eqlSql = @"SELECT 
                    s.imperial_desc,
                    s.metric_desc,
                    c.eql as new_eql, 
                    d.eql as old_eql
                FROM c.eqlcurve c
                JOIN eqlcurve d ON c.gid = d.gid
                JOIN c.sizes2 s ON c.size_id = s.id
                WHERE c.component_gid = '" + EscapeSql(componentGid) + @"'
                AND ABS(c.eql - d.eql) > 0.0001
                AND c.eql != 0 AND d.eql != 0;";

            // All three queries share one try. A failure logs a warning and keeps any lines
            // already added, so one bad component does not abort the whole comparison.
            try {
                // Changed EQL values
                var changedEql = SqlUtils.read(eqlSql);
                foreach (DataRow eqlDr in changedEql.Rows) {
                    var sizeDesc = isMetric ? (string)eqlDr["metric_desc"] : (string)eqlDr["imperial_desc"];
                    // Values go through FtoM, are labelled with strFeet and are formatted to two
                    // decimals.
                    var newEql = ConvertMetricImperial.FtoM((double)eqlDr["new_eql"]);
                    var oldEql = ConvertMetricImperial.FtoM((double)eqlDr["old_eql"]);
                    compNode.AddDetail($"Size {sizeDesc}: EQL {oldEql:F2} {ConvertMetricImperial.strFeet} -> {newEql:F2} {ConvertMetricImperial.strFeet}", MergeChangeType.Changed);
                }

                // New EQL values (not in Main db)
                string newEqlSql = @"SELECT 
                        s.imperial_desc,
                        s.metric_desc,
                        c.eql as new_eql
                    FROM c.eqlcurve c
                    JOIN c.sizes2 s ON c.size_id = s.id
                    WHERE c.component_gid = '" + EscapeSql(componentGid) + @"'
                    AND c.gid NOT IN (SELECT gid FROM eqlcurve)
                    AND c.eql != 0;";
                // Source-only rows use the source sizes2 for their description.
                var newEqlTable = SqlUtils.read(newEqlSql);
                foreach (DataRow eqlDr in newEqlTable.Rows) {
                    var sizeDesc = isMetric ? (string)eqlDr["metric_desc"] : (string)eqlDr["imperial_desc"];
                    var newEqlVal = ConvertMetricImperial.FtoM((double)eqlDr["new_eql"]);
                    compNode.AddDetail($"Size {sizeDesc}: EQL {newEqlVal:F2} {ConvertMetricImperial.strFeet}", MergeChangeType.New);
                }

                // Deleted EQL values (in Main db but not in c.db)
                string deletedEqlSql = @"SELECT 
                        s.imperial_desc,
                        s.metric_desc,
                        d.eql as old_eql
                    FROM eqlcurve d
                    JOIN sizes2 s ON d.size_id = s.id
                    WHERE d.component_gid = '" + EscapeSql(componentGid) + @"'
                    AND d.gid NOT IN (SELECT gid FROM c.eqlcurve)
                    AND d.eql != 0;";
                // Deleted rows exist only in the destination, so their size description is joined
                // from the destination's sizes2.
                var deletedEql = SqlUtils.read(deletedEqlSql);
                foreach (DataRow eqlDr in deletedEql.Rows) {
                    var sizeDesc = isMetric ? (string)eqlDr["metric_desc"] : (string)eqlDr["imperial_desc"];
                    var oldEqlVal = ConvertMetricImperial.FtoM((double)eqlDr["old_eql"]);
                    compNode.AddDetail($"Size {sizeDesc}: EQL {oldEqlVal:F2} {ConvertMetricImperial.strFeet}", MergeChangeType.Delete);
                }
            } catch (Exception ex) {
                // Logged as a warning rather than fatal, unlike the top-level handler, so the
                // caller's loop keeps going.
                BelsaVia.log.warn(BelsaVia.log.eApp.alter, $"AddEqlChanges error for component {componentGid}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs one UNION ALL query with three branches tagged 'Changed', 'New' and 'Deleted'.
        /// Changed curve points exist on both sides with x or y differing by more than 0.0001. New
        /// points exist only in the source, deleted points only in the destination. Only the
        /// non-NULL side of each branch is read.
        /// </summary>
        private static void AddCurveChanges(ComponentNode compNode, string componentGid) {
            try {
                bool isMetric = ConvertMetricImperial.isMetric;

                var curveChangesSql = @"SELECT 
                        'Changed' as change_type,
                        s.imperial_desc,
                        s.metric_desc,
                        c.x as new_x, c.y as new_y,
                        d.x as old_x, d.y as old_y
                    FROM c.curves c
                    JOIN curves d ON c.gid = d.gid
                    JOIN c.eqlcurve ec ON c.eqlcurve_gid = ec.gid
                    JOIN c.sizes2 s ON ec.size_id = s.id
                    WHERE ec.component_gid = '" + EscapeSql(componentGid) + @"'
                    AND (ABS(c.x - d.x) > 0.0001 OR ABS(c.y - d.y) > 0.0001)
                    UNION ALL
                    SELECT 
                        'New' as change_type,
                        s.imperial_desc,
                        s.metric_desc,
                        c.x as new_x, c.y as new_y,
                        NULL as old_x, NULL as old_y
                    FROM c.curves c
                    JOIN c.eqlcurve ec ON c.eqlcurve_gid = ec.gid
                    JOIN c.sizes2 s ON ec.size_id = s.id
                    WHERE ec.component_gid = '" + EscapeSql(componentGid) + @"'
                    AND c.gid NOT IN (SELECT gid FROM curves)
                    UNION ALL
                    SELECT 
                        'Deleted' as change_type,
                        s.imperial_desc,
                        s.metric_desc,
                        NULL as new_x, NULL as new_y,
                        d.x as old_x, d.y as old_y
                    FROM curves d
                    JOIN eqlcurve ec ON d.eqlcurve_gid = ec.gid
                    JOIN sizes2 s ON ec.size_id = s.id
                    WHERE ec.component_gid = '" + EscapeSql(componentGid) + @"'
                    AND d.gid NOT IN (SELECT gid FROM c.curves);";

                var curveChanges = SqlUtils.read(curveChangesSql);
                // Each tag produces one detail line: x is converted with gpmToLpm and labelled
                // strGpm, y with psiToBar and labelled strPsi, both to two decimals. A tag other
                // than the three in the SQL is ignored.
                foreach (DataRow curveDr in curveChanges.Rows) {
                    var changeType = (string)curveDr["change_type"];
                    var sizeDesc = isMetric ? (string)curveDr["metric_desc"] : (string)curveDr["imperial_desc"];

                    if (changeType == "Changed") {
                        var newX = ConvertMetricImperial.gpmToLpm(Convert.ToDouble(curveDr["new_x"]));
                        var newY = ConvertMetricImperial.psiToBar(Convert.ToDouble(curveDr["new_y"]));
                        var oldX = ConvertMetricImperial.gpmToLpm(Convert.ToDouble(curveDr["old_x"]));
                        var oldY = ConvertMetricImperial.psiToBar(Convert.ToDouble(curveDr["old_y"]));
                        compNode.AddDetail($"Size {sizeDesc} - Curve point: ({oldX:F2} {ConvertMetricImperial.strGpm}, {oldY:F2} {ConvertMetricImperial.strPsi}) -> ({newX:F2} {ConvertMetricImperial.strGpm}, {newY:F2} {ConvertMetricImperial.strPsi})", MergeChangeType.Changed);
                    } else if (changeType == "New") {
                        var newX = ConvertMetricImperial.gpmToLpm(Convert.ToDouble(curveDr["new_x"]));
                        var newY = ConvertMetricImperial.psiToBar(Convert.ToDouble(curveDr["new_y"]));
                        compNode.AddDetail($"Size {sizeDesc} - Curve point: ({newX:F2} {ConvertMetricImperial.strGpm}, {newY:F2} {ConvertMetricImperial.strPsi})", MergeChangeType.New);
                    } else if (changeType == "Deleted") {
                        var oldX = ConvertMetricImperial.gpmToLpm(Convert.ToDouble(curveDr["old_x"]));
                        var oldY = ConvertMetricImperial.psiToBar(Convert.ToDouble(curveDr["old_y"]));
                        compNode.AddDetail($"Size {sizeDesc} - Curve point: ({oldX:F2} {ConvertMetricImperial.strGpm}, {oldY:F2} {ConvertMetricImperial.strPsi})", MergeChangeType.Delete);
                    }
                }
            } catch (Exception ex) {
                // As in AddEqlChanges, points added before a failure remain on the node.
                BelsaVia.log.warn(BelsaVia.log.eApp.alter, $"AddCurveChanges error for component {componentGid}: {ex.Message}");
            }
        }

        /// <summary>
        /// The first caller to supply a gid fixes that node's name; later calls with a different
        /// name get the same node back unchanged. Keys are compared exactly, so "" forms its own
        /// bucket for orphaned rows.
        /// </summary>
        private static CategoryNode GetOrCreateCategory(Dictionary<string, CategoryNode> tree, string gid, string name) {
            if (!tree.ContainsKey(gid)) {
                tree[gid] = new CategoryNode { Gid = gid, Name = name };
            }
            return tree[gid];
        }

        /// <summary>
        /// Working node for one category, holding its members keyed by gid. ChangeType stays at the
        /// enum's default when the node was created only as a parent for a member or component.
        /// </summary>
        private class CategoryNode {
            public string Gid { get; set; }
            public string Name { get; set; }
            public string OldName { get; set; }
            public MergeChangeType ChangeType { get; set; }
            public Dictionary<string, MemberNode> Members { get; set; } = new Dictionary<string, MemberNode>();

            /// <summary>
            /// Same first-name-wins rule as GetOrCreateCategory, one level down.
            /// </summary>
            public MemberNode GetOrCreateMember(string gid, string name) {
                if (!Members.ContainsKey(gid)) {
                    Members[gid] = new MemberNode { Gid = gid, Name = name };
                }
                return Members[gid];
            }

            public MergeTreeNode ToTreeNode() {
                // A non-empty OldName produces a quoted rename, so OldName "Pipes" and Name
                // "Piping" display as "'Pipes' -> 'Piping'". Otherwise only Name is shown.
                string display = !string.IsNullOrEmpty(OldName) ? $"'{OldName}' -> '{Name}'" : Name;
                var node = new MergeTreeNode {
                    Gid = Gid,
                    DisplayName = display,
                    Name = Name,
                    OldName = OldName,
                    ChangeType = ChangeType,
                    NodeType = MergeNodeType.Category,
                    Children = new List<MergeTreeNode>()
                };

                // Children follow the dictionary's enumeration order, not the order of any SQL
                // result.
                foreach (var member in Members.Values) {
                    node.Children.Add(member.ToTreeNode());
                }
                return node;
            }
        }

        /// <summary>
        /// Working node for one category member, mapped to MergeNodeType.SubCategory in the output
        /// tree.
        /// </summary>
        private class MemberNode {
            public string Gid { get; set; }
            public string Name { get; set; }
            public string OldName { get; set; }
            public MergeChangeType ChangeType { get; set; }
            public Dictionary<string, ComponentNode> Components { get; set; } = new Dictionary<string, ComponentNode>();

            public ComponentNode GetOrCreateComponent(string gid, string name) {
                if (!Components.ContainsKey(gid)) {
                    Components[gid] = new ComponentNode { Gid = gid, Name = name };
                }
                return Components[gid];
            }

            public MergeTreeNode ToTreeNode() {
                string display = !string.IsNullOrEmpty(OldName) ? $"'{OldName}' -> '{Name}'" : Name;
                var node = new MergeTreeNode {
                    Gid = Gid,
                    DisplayName = display,
                    Name = Name,
                    OldName = OldName,
                    ChangeType = ChangeType,
                    NodeType = MergeNodeType.SubCategory,
                    Children = new List<MergeTreeNode>()
                };

                foreach (var comp in Components.Values) {
                    node.Children.Add(comp.ToTreeNode());
                }
                return node;
            }
        }

        /// <summary>
        /// Working node for one component. Its children are plain text details instead of further
        /// keyed nodes, so repeated AddDetail calls with the same text produce duplicate lines.
        /// </summary>
        private class ComponentNode {
            public string Gid { get; set; }
            public string Name { get; set; }
            public string OldName { get; set; }
            public MergeChangeType ChangeType { get; set; }
            /// <summary>
            /// The eql/curve loop reads Details.Count before and after adding, to decide whether a
            /// component with an unchanged row becomes Changed.
            /// </summary>
            public List<DetailInfo> Details { get; set; } = new List<DetailInfo>();

            public void AddDetail(string detail, MergeChangeType changeType) {
                Details.Add(new DetailInfo { Text = detail, ChangeType = changeType });
            }

            public MergeTreeNode ToTreeNode() {
                string display = !string.IsNullOrEmpty(OldName) ? $"'{OldName}' -> '{Name}'" : Name;
                var node = new MergeTreeNode {
                    Gid = Gid,
                    DisplayName = display,
                    Name = Name,
                    OldName = OldName,
                    ChangeType = ChangeType,
                    NodeType = MergeNodeType.Component,
                    Children = new List<MergeTreeNode>()
                };

                // Detail nodes carry only display text, change type and an empty child list; Gid,
                // Name and OldName stay null.
                foreach (var detail in Details) {
                    node.Children.Add(new MergeTreeNode {
                        DisplayName = detail.Text,
                        ChangeType = detail.ChangeType,
                        NodeType = MergeNodeType.Detail,
                        Children = new List<MergeTreeNode>()
                    });
                }
                return node;
            }
        }

        /// <summary>
        /// One line of component detail paired with its own change type, which can differ from the
        /// component's, for example a New curve point on a Changed component.
        /// </summary>
        private class DetailInfo {
            public string Text { get; set; }
            public MergeChangeType ChangeType { get; set; }
        }

    }

    /// <summary>
    /// Public result shape consumed by the UI. Each level sets NodeType so the consumer can tell
    /// categories, members, components and detail lines apart.
    /// </summary>
    public class MergeTreeNode {
        public string Gid { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string OldName { get; set; }
        public MergeChangeType ChangeType { get; set; }
        public MergeNodeType NodeType { get; set; }
        /// <summary>
        /// Null on the placeholder and error nodes returned by GetMergeChanges, and an empty list
        /// on every node built by ToTreeNode.
        /// </summary>
        public List<MergeTreeNode> Children { get; set; }

        // Computed properties for UI
        public string ChangeIcon { get { return ""; } }
        /// <summary>
        /// Any change type other than New, Delete or Changed, including None, falls to the default
        /// Black.
        /// </summary>
        public string ChangeColor {
            get {
                switch (ChangeType) {
                    case MergeChangeType.New: return "Green";
                    case MergeChangeType.Delete: return "Red";
                    case MergeChangeType.Changed: return "DarkBlue";
                    default: return "Black";
                }
            }
        }
    }
}
