/*
 * Compares a source database, attached under the c schema, with the destination opened through
 * table, and reports which categories, subcategories and components would be added, removed or
 * changed, as a three-level tree of MergeTreeNode. GetMergeChanges runs a category pass, a
 * subcategory pass and a component pass against one dictionary keyed by category gid, then turns
 * each collected category into a node with its children. Each pass runs three queries (deleted,
 * new, changed), and the GetOrCreate helpers give every child a parent node, adding a placeholder
 * parent when that parent had no change of its own. Whatever setup succeeded is undone in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BelsaVia;
using SqlUtils = LorneBex.SqlUtils;
using table = LorneBex.table;

namespace vMergeCommon
{
    /// <summary>
    /// Enhanced merge details that returns structured tree data for MergeForm
    /// </summary>
    public class vListMergeDetails
    {
        /// <summary>
        /// Gets the structured changes between source and destination databases
        /// </summary>
        public static List<MergeTreeNode> GetMergeChanges(string SourceDbPath, string DestDbPath)
        {
            // rootNodes is the only output and is never empty on return: it holds the category
            // nodes, a single "No changes detected" node, or an error node after any nodes already
            // added.
            var rootNodes = new List<MergeTreeNode>();
            // Keyed by category gid and shared by all three passes, so a subcategory or component
            // change lands under the CategoryNode the category pass made, or under a new one if
            // that category had no change itself.
            var categoryTree = new Dictionary<string, CategoryNode>();
            // The two flags record how far setup got, so finally undoes only that much; if attach
            // throws, detach is skipped but the destination is still closed.
            bool opened = false;
            bool attached = false;

            try
            {
                // table.open logs a failure instead of throwing, so opened becomes true even when
                // opening failed; close catches its own errors and always clears the shared
                // reference, so calling it then is harmless.
                table.open(DestDbPath);
                opened = true;
                MergeTable.attach(SourceDbPath);
                attached = true;

                // Process changes in hierarchical order: Categories -> SubCategories -> Components
                ProcessCategoryChanges(categoryTree);
                // Runs after the category pass so that categories keep the ChangeType that pass
                // set; a category first met here or in the component pass keeps its default
                // ChangeType, since only ProcessCategoryChanges assigns one to categories.
                ProcessSubCategoryChanges(categoryTree);
                ProcessComponentChanges(categoryTree);

                // Convert internal tree to TreeNode structure
                foreach (var categoryNode in categoryTree.Values)
                {
                    // Categories come out in the dictionary's enumeration order, not sorted by
                    // name; each one converts its subcategories, and those convert their
                    // components, giving the whole tree.
                    rootNodes.Add(categoryNode.ToTreeNode());
                }

                // Zero means all nine queries gave no rows; SqlUtils.read returns an empty table
                // when a query fails, so a failing query shows up here as no changes rather than
                // as an error.
                if (rootNodes.Count == 0)
                {
                    rootNodes.Add(new MergeTreeNode { DisplayName = "No changes detected", ChangeType = MergeChangeType.None });
                }
            }
            catch (Exception ex)
            {
                // Casts such as (string)row["name"] throw when a column holds DBNull, and that
                // ends up here; the message is logged and also added as a visible node.
                log.fatal(log.eApp.MERGE, "GetMergeChanges error: " + ex.Message, true);
                rootNodes.Add(new MergeTreeNode { DisplayName = "Error retrieving changes: " + ex.Message, ChangeType = MergeChangeType.None });
            }
            finally
            {
                // Detach runs before close so the c schema is removed while the connection still
                // exists.
                if (attached)
                    MergeTable.detach();
                if (opened)
                    table.close();
            }

            return rootNodes;
        }

        // Helper classes for building the tree structure
        private class CategoryNode
        {
            public string Gid { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Only the changed query sets OldName, and a non-empty OldName is what switches the
            /// display text to the arrow form.
            /// </summary>
            public string OldName { get; set; }
            public MergeChangeType ChangeType { get; set; }
            /// <summary>
            /// Subcategories are held by gid, so a subcategory that several queries report still
            /// appears once.
            /// </summary>
            public Dictionary<string, SubCategoryNode> SubCategories { get; set; } = new Dictionary<string, SubCategoryNode>();

            /// <summary>
            /// The first name given for a gid sticks: later calls with another name return the
            /// existing node untouched, so the name comes from whichever query reached that gid
            /// first.
            /// </summary>
            public SubCategoryNode GetOrCreateSubCategory(string gid, string name)
            {
                if (!SubCategories.ContainsKey(gid))
                {
                    SubCategories[gid] = new SubCategoryNode { Gid = gid, Name = name };
                }
                return SubCategories[gid];
            }

            public MergeTreeNode ToTreeNode()
            {
                // Example: OldName "Tee" and Name "Tee Reducing" give "'Tee' -> 'Tee Reducing'";
                // when only notes or owner changed, both sides match, as in "'Tee' -> 'Tee'". New
                // and deleted nodes show just Name.
                string displayName = !string.IsNullOrEmpty(OldName)
                    ? $"'{OldName}' -> '{Name}'"
                    : Name;

                // Children is always created, even when empty, so callers can walk it without a
                // null check.
                var node = new MergeTreeNode
                {
                    Gid = Gid,
                    DisplayName = displayName,
                    Name = Name,
                    OldName = OldName,
                    ChangeType = ChangeType,
                    NodeType = MergeNodeType.Category,
                    Children = new List<MergeTreeNode>()
                };

                foreach (var subCategory in SubCategories.Values)
                {
                    node.Children.Add(subCategory.ToTreeNode());
                }

                return node;
            }
        }

        /// <summary>
        /// Same shape as CategoryNode one level down: components are held by gid and the node is
        /// built with NodeType SubCategory.
        /// </summary>
        private class SubCategoryNode
        {
            public string Gid { get; set; }
            public string Name { get; set; }
            public string OldName { get; set; }
            public MergeChangeType ChangeType { get; set; }
            public Dictionary<string, ComponentNode> Components { get; set; } = new Dictionary<string, ComponentNode>();

            /// <summary>
            /// Same first-name-wins rule as GetOrCreateSubCategory: a later call with another name
            /// for the same gid returns the existing node.
            /// </summary>
            public ComponentNode GetOrCreateComponent(string gid, string name)
            {
                if (!Components.ContainsKey(gid))
                {
                    Components[gid] = new ComponentNode { Gid = gid, Name = name };
                }
                return Components[gid];
            }

            public MergeTreeNode ToTreeNode()
            {
                string displayName = !string.IsNullOrEmpty(OldName)
                    ? $"'{OldName}' -> '{Name}'"
                    : Name;

                var node = new MergeTreeNode
                {
                    Gid = Gid,
                    DisplayName = displayName,
                    Name = Name,
                    OldName = OldName,
                    ChangeType = ChangeType,
                    NodeType = MergeNodeType.SubCategory,
                    Children = new List<MergeTreeNode>()
                };

                foreach (var component in Components.Values)
                {
                    node.Children.Add(component.ToTreeNode());
                }

                return node;
            }
        }

        /// <summary>
        /// The leaf level: it holds no children dictionary, only its own gid, names and change
        /// type.
        /// </summary>
        private class ComponentNode
        {
            public string Gid { get; set; }
            public string Name { get; set; }
            public string OldName { get; set; }
            public MergeChangeType ChangeType { get; set; }

            public MergeTreeNode ToTreeNode()
            {
                string displayName = !string.IsNullOrEmpty(OldName)
                    ? $"'{OldName}' -> '{Name}'"
                    : Name;

                // Components get an empty Children list too, so every level of the tree has the
                // same shape.
                return new MergeTreeNode
                {
                    Gid = Gid,
                    DisplayName = displayName,
                    Name = Name,
                    OldName = OldName,
                    ChangeType = ChangeType,
                    NodeType = MergeNodeType.Component,
                    Children = new List<MergeTreeNode>()
                };
            }
        }

        private static void ProcessCategoryChanges(Dictionary<string, CategoryNode> categoryTree)
        {
            // Find deleted categories
            string deletedCategoriesSql = @"SELECT dg.gid, cat.name, dg.description
                FROM c.deleted_gids dg
                LEFT JOIN category cat ON cat.gid = dg.gid
                WHERE dg.table_name = 'category' AND dg.gid IN (SELECT gid FROM category);";

            var deletedCategories = SqlUtils.read(deletedCategoriesSql);
            foreach (DataRow row in deletedCategories.Rows)
            {
                string gid = (string)row["gid"];
                string name = row["name"] != DBNull.Value ? (string)row["name"] : (string)row["description"];

                var categoryNode = GetOrCreateCategory(categoryTree, gid, name);
                // A later query for the same gid overwrites this. New and deleted cannot meet,
                // since new needs the gid missing from the destination, but deleted and changed
                // can: a category listed in c.deleted_gids and renamed in the source ends as
                // Changed, with OldName set.
                categoryNode.ChangeType = MergeChangeType.Delete;
            }

            // Find new categories
            string newCategoriesSql = @"SELECT c.gid, c.name FROM c.category c WHERE c.gid NOT IN (SELECT gid FROM category);";

            var newCategories = SqlUtils.read(newCategoriesSql);
            foreach (DataRow row in newCategories.Rows)
            {
                string gid = (string)row["gid"];
                string name = (string)row["name"];

                var categoryNode = GetOrCreateCategory(categoryTree, gid, name);
                categoryNode.ChangeType = MergeChangeType.New;
            }

            // Find changed categories
            string changedCategoriesSql = @"SELECT c.gid, c.name, d.name as old_name
                FROM c.category c 
                JOIN category d ON c.gid = d.gid 
                WHERE c.name != d.name 
                   OR IFNULL(c.notes,'') != IFNULL(d.notes,'')
                   OR IFNULL(c.owner,'') != IFNULL(d.owner,'')
                   OR IFNULL(c.short_name,'') != IFNULL(d.short_name,'')
                   OR IFNULL(c.encoded_part_number,'') != IFNULL(d.encoded_part_number,'')
                   OR c.e_type != d.e_type;";

            var changedCategories = SqlUtils.read(changedCategoriesSql);
            foreach (DataRow row in changedCategories.Rows)
            {
                string gid = (string)row["gid"];
                string newName = (string)row["name"];
                string oldName = (string)row["old_name"];

                var categoryNode = GetOrCreateCategory(categoryTree, gid, newName);
                categoryNode.ChangeType = MergeChangeType.Changed;
                // OldName comes from the destination row, Name from the source row.
                categoryNode.OldName = oldName;
            }
        }

        private static void ProcessSubCategoryChanges(Dictionary<string, CategoryNode> categoryTree)
        {
            // Find deleted subcategories
            string deletedSubCategoriesSql = @"SELECT dg.gid, sc.name, dg.description, sc.category_gid, cat.name as category_name
                FROM c.deleted_gids dg
                LEFT JOIN subcategory sc ON sc.gid = dg.gid
                LEFT JOIN category cat ON sc.category_gid = cat.gid
                WHERE dg.table_name = 'subcategory' AND dg.gid IN (SELECT gid FROM subcategory);";

            var deletedSubCategories = SqlUtils.read(deletedSubCategoriesSql);
            foreach (DataRow row in deletedSubCategories.Rows)
            {
                string gid = (string)row["gid"];
                string name = row["name"] != DBNull.Value ? (string)row["name"] : (string)row["description"];
                // A missing parent becomes gid "" with name "Unknown", so all such subcategories
                // share one placeholder category keyed by the empty string.
                string categoryGid = row["category_gid"] != DBNull.Value ? (string)row["category_gid"] : "";
                string categoryName = row["category_name"] != DBNull.Value ? (string)row["category_name"] : "Unknown";

                // Reuses the node from the category pass when that category itself changed, so the
                // subcategory appears under it.
                var categoryNode = GetOrCreateCategory(categoryTree, categoryGid, categoryName);

                var subCategoryNode = categoryNode.GetOrCreateSubCategory(gid, name);
                subCategoryNode.ChangeType = MergeChangeType.Delete;
            }

            // Find new subcategories
            string newSubCategoriesSql = @"SELECT sc.gid, sc.name, sc.category_gid, cat.name as category_name
                FROM c.subcategory sc
                JOIN c.category cat ON sc.category_gid = cat.gid
                WHERE sc.gid NOT IN (SELECT gid FROM subcategory);";

            var newSubCategories = SqlUtils.read(newSubCategoriesSql);
            foreach (DataRow row in newSubCategories.Rows)
            {
                string gid = (string)row["gid"];
                string name = (string)row["name"];
                string categoryGid = (string)row["category_gid"];
                string categoryName = (string)row["category_name"];

                var categoryNode = GetOrCreateCategory(categoryTree, categoryGid, categoryName);

                var subCategoryNode = categoryNode.GetOrCreateSubCategory(gid, name);
                subCategoryNode.ChangeType = MergeChangeType.New;
            }

            // Find changed subcategories
            string changedSubCategoriesSql = @"SELECT c.gid, c.name, d.name as old_name, c.category_gid, cat.name as category_name
                FROM c.subcategory c 
                JOIN subcategory d ON c.gid = d.gid 
                JOIN c.category cat ON c.category_gid = cat.gid
                WHERE c.name != d.name 
                   OR IFNULL(c.notes,'') != IFNULL(d.notes,'')
                   OR IFNULL(c.owner,'') != IFNULL(d.owner,'')
                   OR IFNULL(c.short_name,'') != IFNULL(d.short_name,'')
                   OR c.category_gid != d.category_gid
                   OR c.type_code != d.type_code;";

            var changedSubCategories = SqlUtils.read(changedSubCategoriesSql);
            foreach (DataRow row in changedSubCategories.Rows)
            {
                string gid = (string)row["gid"];
                string newName = (string)row["name"];
                string oldName = (string)row["old_name"];
                string categoryGid = (string)row["category_gid"];
                string categoryName = (string)row["category_name"];

                var categoryNode = GetOrCreateCategory(categoryTree, categoryGid, categoryName);

                var subCategoryNode = categoryNode.GetOrCreateSubCategory(gid, newName);
                subCategoryNode.ChangeType = MergeChangeType.Changed;
                subCategoryNode.OldName = oldName;
            }
        }

        private static void ProcessComponentChanges(Dictionary<string, CategoryNode> categoryTree)
        {
            // Find deleted components
            string deletedComponentsSql = @"SELECT dg.gid, comp.name, dg.description, comp.subcategory_gid, 
                    sc.name as subcategory_name, sc.category_gid, cat.name as category_name
                FROM c.deleted_gids dg
                LEFT JOIN components comp ON comp.gid = dg.gid
                LEFT JOIN subcategory sc ON comp.subcategory_gid = sc.gid
                LEFT JOIN category cat ON sc.category_gid = cat.gid
                WHERE dg.table_name = 'components' AND dg.gid IN (SELECT gid FROM components);";

            var deletedComponents = SqlUtils.read(deletedComponentsSql);
            foreach (DataRow row in deletedComponents.Rows)
            {
                string gid = (string)row["gid"];
                string name = row["name"] != DBNull.Value ? (string)row["name"] : (string)row["description"];
                // Example: a component whose subcategory row is gone gets subcategory "" /
                // "Unknown", and since its category_gid is NULL too it gets category "" /
                // "Unknown", so it sits under the shared placeholder category in a placeholder
                // subcategory.
                string subCategoryGid = row["subcategory_gid"] != DBNull.Value ? (string)row["subcategory_gid"] : "";
                string subCategoryName = row["subcategory_name"] != DBNull.Value ? (string)row["subcategory_name"] : "Unknown";
                string categoryGid = row["category_gid"] != DBNull.Value ? (string)row["category_gid"] : "";
                string categoryName = row["category_name"] != DBNull.Value ? (string)row["category_name"] : "Unknown";

                var categoryNode = GetOrCreateCategory(categoryTree, categoryGid, categoryName);
                var subCategoryNode = categoryNode.GetOrCreateSubCategory(subCategoryGid, subCategoryName);

                var componentNode = subCategoryNode.GetOrCreateComponent(gid, name);
                componentNode.ChangeType = MergeChangeType.Delete;
            }

            // Find new components
            string newComponentsSql = @"SELECT comp.gid, comp.name, comp.subcategory_gid, sc.name as subcategory_name, 
                    sc.category_gid, cat.name as category_name
                FROM c.components comp
                JOIN c.subcategory sc ON comp.subcategory_gid = sc.gid
                JOIN c.category cat ON sc.category_gid = cat.gid
                WHERE comp.gid NOT IN (SELECT gid FROM components);";

            var newComponents = SqlUtils.read(newComponentsSql);
            foreach (DataRow row in newComponents.Rows)
            {
                string gid = (string)row["gid"];
                string name = (string)row["name"];
                string subCategoryGid = (string)row["subcategory_gid"];
                string subCategoryName = (string)row["subcategory_name"];
                string categoryGid = (string)row["category_gid"];
                string categoryName = (string)row["category_name"];

                var categoryNode = GetOrCreateCategory(categoryTree, categoryGid, categoryName);
                var subCategoryNode = categoryNode.GetOrCreateSubCategory(subCategoryGid, subCategoryName);

                var componentNode = subCategoryNode.GetOrCreateComponent(gid, name);
                componentNode.ChangeType = MergeChangeType.New;
            }

            // Find changed components
            string changedComponentsSql = @"SELECT c.gid, c.name, d.name as old_name, c.subcategory_gid, sc.name as subcategory_name,
                    sc.category_gid, cat.name as category_name
                FROM c.components c 
                JOIN components d ON c.gid = d.gid 
                JOIN c.subcategory sc ON c.subcategory_gid = sc.gid
                JOIN c.category cat ON sc.category_gid = cat.gid
                WHERE c.name != d.name 
                   OR IFNULL(c.notes,'') != IFNULL(d.notes,'')
                   OR IFNULL(c.short_name,'') != IFNULL(d.short_name,'')
                   OR IFNULL(c.owner,'') != IFNULL(d.owner,'')
                   OR c.component_type != d.component_type
                   OR c.fitting_id != d.fitting_id
                   OR c.subcategory_gid != d.subcategory_gid;";

            var changedComponents = SqlUtils.read(changedComponentsSql);
            foreach (DataRow row in changedComponents.Rows)
            {
                string gid = (string)row["gid"];
                string newName = (string)row["name"];
                string oldName = (string)row["old_name"];
                string subCategoryGid = (string)row["subcategory_gid"];
                string subCategoryName = (string)row["subcategory_name"];
                string categoryGid = (string)row["category_gid"];
                string categoryName = (string)row["category_name"];

                var categoryNode = GetOrCreateCategory(categoryTree, categoryGid, categoryName);
                var subCategoryNode = categoryNode.GetOrCreateSubCategory(subCategoryGid, subCategoryName);

                var componentNode = subCategoryNode.GetOrCreateComponent(gid, newName);
                componentNode.ChangeType = MergeChangeType.Changed;
                // As with categories, a component both deleted and changed ends as Changed, since
                // this query runs last in the pass.
                componentNode.OldName = oldName;
            }
        }

        // Helper methods for building the tree structure
        private static CategoryNode GetOrCreateCategory(Dictionary<string, CategoryNode> tree, string gid, string name)
        {
            // The same first-name-wins rule as the node helpers; the empty-string gid used for
            // missing parents is an ordinary key here, while a null gid would make the dictionary
            // throw.
            if (!tree.ContainsKey(gid))
            {
                tree[gid] = new CategoryNode { Gid = gid, Name = name };
            }
            return tree[gid];
        }
    }
}
