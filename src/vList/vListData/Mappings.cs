/*
 * Maintains the mappings table, which links Revit family and type names to component gids, and
 * uses the map table as the source of each pipe type's component. resetInUse clears every in_use
 * flag and addPipe sets it again for one pipe type. Running resetInUse before a round of addPipe
 * calls therefore leaves only the types seen in that round flagged. read and get return only
 * in-use Pipe rows. update writes the chosen component into both mappings and map, so a later
 * addPipe for the same type picks it up.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;


namespace vListData
{
    public class Mappings
    {

        /// <summary>
        /// check to see if pipe with this type mathch.
        /// </summary>
        /// <param name="familyName"></param>
        internal void addPipe(string familyName)
        {
            familyName = SqlUtils.fixText(familyName);
            string sqlcmd = "select component_gid from map where family_name='Pipe' and type_name='" + familyName + "';";
            object res = SqlUtils.executeScalar(sqlcmd, true);
            // Takes the component from map for this pipe type, falling back to the configured weld
            // pipe component when map has no row.
            string compGid = res == null ? table.config.WeldPipeCom : (string)res;

            sqlcmd = "select type_name from mappings where family_name='Pipe' and type_name='" + familyName + "';";
            res = SqlUtils.executeScalar(sqlcmd, true);

            // An existing mapping only has in_use set back to 'Y' and keeps its component_gid;
            // compGid is used only when a new row is inserted.
            if (res != null)
            {
                sqlcmd = "update  mappings set in_use='Y' where type_name='" + familyName + "';";
            }
            else
            {
                sqlcmd = "insert into mappings (family_name,type_name,part_id,component_gid,in_use) values ('Pipe','" + familyName + "','0','" + compGid + "','Y');";
            }
            SqlUtils.executeNonQuery(sqlcmd);
        }

        public void resetInUse()
        {
            SqlUtils.executeNonQuery("update mappings set in_use='N' ;");
        }

        internal System.Data.DataTable read()
        {
            // Left joins keep mappings whose component has no category chain; their component_name
            // is then null. The name is built as the category type, "- ", then the component name.
            return SqlUtils.read("Select mappings.*, ptCat.type||'- '||ptC.name as component_name " +
                                 " from mappings left join components ptC " +
                                 " on ptC.gid=component_gid " +
                                 " left join subcategory ptS on ptS.gid=ptC.subcategory_gid " +
                                 " left join category ptCat on ptCat.gid=ptS.category_gid " +
                                 " where in_use='Y' and family_name='Pipe';");

        }

        internal void update(DataRowView dr, string pipe_type_gid)
        {
            // Both statements run in one call. Writing map as well as mappings is what lets
            // addPipe recover this choice later.
            string sqlcmd = "update mappings set component_gid='" + pipe_type_gid + "' where family_name='Pipe' and type_name='" + (string)dr["type_name"] + "';" +
                            "update map      set component_gid='" + pipe_type_gid + "' where family_name='Pipe' and type_name='" + (string)dr["type_name"] + "';";

            SqlUtils.executeNonQuery(sqlcmd);
        }

        internal Dictionary<string, string> get()
        {
            // Builds a type_name to component_gid dictionary. ToDictionary throws if two in-use
            // Pipe rows share a type_name.
            return SqlUtils.read("select type_name,component_gid from mappings where family_name='Pipe' and in_use='Y'").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
        }

        internal void insert(string selectedHangerKitGid, string familyName, string typeName)
        {
            familyName = SqlUtils.fixText(familyName);
            typeName = SqlUtils.fixText(typeName);
            // Returns early only when the same family, type and component already exist. The same
            // family and type with a different component gid is inserted as another row, and
            // in_use is left unset.
            object res = SqlUtils.executeScalar("select family_name from mappings where family_name = '" + familyName + "' and type_name = '" + typeName + "' and component_gid='" + selectedHangerKitGid + "';", true);

            if (res != null)
            {
                return;
            }

            _ = SqlUtils.execute("Insert into mappings ( family_name,type_name, part_id,component_gid ) values ('" + familyName + "','" + typeName + "','0','" + selectedHangerKitGid + "'); ");
        }

        /// <summary>
        /// looks in mappings table for the 
        /// componet link with Revit pipe type name
        /// </summary>
        /// <param name="familyName"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        internal string getGidKitFromRevitFamilyType(string familyName, string typeName)
        {
            familyName = SqlUtils.fixText(familyName);
            typeName = SqlUtils.fixText(typeName);
            object result = SqlUtils.executeScalar("select component_gid from mappings  where family_name = '" + familyName + "' and type_name = '" + typeName + "'; ", true);
            // No mapping yields an empty string rather than null, so callers compare against "".
            if (result == null)
            {
                return "";
            }
            else
            {
                return (string)result;
            }

        }
    }
}
