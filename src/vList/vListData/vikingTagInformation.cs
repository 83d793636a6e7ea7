using System;
using System.Collections.Generic;
using System.Data;
using BelsaVia;

namespace vListData
{
    /// <summary>
    /// Stores, per drawing view, which annotation tag belongs to which pipe element and of which
    /// type.
    /// </summary>
    public class VikingTagInformation
    {

        public VikingTagInformation()
        {
#pragma warning disable IDE0001 // Simplify Names
            // The table is created whenever the project changes, except on "close". initComponents
            // builds this object only once, so it subscribes only once.
            vList.helpers.fileManager.projectChangedEvent += new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
#pragma warning restore IDE0001 // Simplify Names
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;
            create();
        }

        /// <summary>
        /// Escapes single quotes so a value can be placed inside a quoted SQL literal
        /// </summary>
        private static string sqlText(string value)
        {
            // Doubles each quote, so a'b becomes a''b. A null value stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Creates the viking tag information if it does not exist
        /// Columns include the element id which is the pipe element 
        /// view id which is the view the tag element is related to
        /// the tag id which is the actual tag element id
        /// and the tag type which is piece or line
        /// If the table does not exist this method will create it otherwise nothing is done
        /// </summary>
        public void create()
        {
            // The key allows one tag per element, tag type and view. The same element can still
            // carry tags in several views.
            SqlUtils.executeNonQuery("CREATE TABLE IF NOT EXISTS  vikingTagInformation('view_id' LONG,'element_id' LONG, 'tag_id' LONG,'tag_type' TEXT,X REAL default 0, Y  REAL default 0, Z  REAL default 0, PRIMARY KEY('view_id','element_id','tag_type'));");
        }


        /// <summary>
        /// Inserts or Replaces the row into the vikingTagInformation table
        /// See create() for column information
        /// </summary>
        /// <param name="viewId"></param>
        /// <param name="elementId"></param>
        /// <param name="tagId"></param>
        /// <param name="tagType"></param>
        public void replace(long viewId, long elementId, long tagId, string tagType)
        {
            // REPLACE deletes any row with the same view, element and type and inserts a new one.
            // Because X, Y and Z are not supplied, they return to their default of 0.
            SqlUtils.executeNonQuery(" replace INTO vikingTagInformation (view_id, element_id,tag_id,tag_type) Values('" + viewId.ToString() + "','" + elementId.ToString() + "','" + tagId.ToString() + "','" + sqlText(tagType) + "');");
        }

        /// <summary>
        /// If the tag exists we return the id
        /// otherwise we return 0
        /// </summary>
        /// <param name="viewId"></param>
        /// <param name="elementId"></param>
        /// <param name="tagType"></param>
        /// <returns></returns>
        internal long checkForExistingTag(long viewId, long elementId, string tagType)
        {
            // The scalar is null when no row matches, and 0 is returned in that case.
            object turnVal = SqlUtils.executeScalar("select tag_id from vikingTagInformation where element_id ='" + elementId.ToString() + "' and view_id='" + viewId.ToString() + "' and tag_type='" + sqlText(tagType) + "';", true);
            if (turnVal == null) return 0;
            // The result is cast directly to long, so the stored tag_id must come back as a 64-bit
            // integer.
            return (long)turnVal;
        }

        /// <summary>
        /// Gets a list of all pipe and piece tag pairs
        /// read as piece_name, element_id_tag, element_id_pipe  if there is no piece tag in the view element_id_tag is 0
        /// </summary>
        /// <param name="lineName"></param>
        /// <param name="tagType"></param>
        /// <returns></returns>
        internal DataTable getPipe(string lineName, string tagType)
        {
            string whereClasue = "";
            string whereClasue2 = "";
            string whereClasue3 = "";
            // An empty lineName applies no line filter and returns rows for all lines.
            if (lineName != "")
            {
                whereClasue = " and l.line_name='" + sqlText(lineName) + "' ";
                whereClasue2 = " and tl.line_name='" + sqlText(lineName) + "' ";
                whereClasue3 = " and wl.line_name='" + sqlText(lineName) + "' ";
            }
            //The tags for pipes in the tag table is by elementId and not element_id5.  see vikingtag::createtag()
            //It is not possible to have two tags for the same element (pipe (sch40) or piece(weld tag)) in current project perspective, however
            //in the same project there could be multiple views in which the tag was displayed. plugin does not consider deletion of views.
            //Because of this we need an inner join that is on rowid and not just the element_id
            string sqlBase = " select l.line_name,p.piece_name,p.element_id, p.element_id as pipe_element_id from '" + table.threadLines.TableName + "' l " +
                " join '" + table.threadLines.TableNamePieces + "' p on p.line_gid=l.gid " +
                    "where p.element_id>0 and p.deleted_at IS NULL " + whereClasue +
                " union " +
                " select l.line_name,p.piece_name,p.element_id, p.element_id as pipe_element_id from '" + table.weldLines.TableName + "' l " +
                " join '" + table.weldLines.TableNamePieces + "' p on p.line_gid=l.gid " +
                    "where p.element_id>0  and p.deleted_at IS NULL " + whereClasue;

            //The tags for outlets in the tag table has the element_id tag but the outlet element_id represents the pipe that the outlet belongs to.
            if (tagType != "line")
            {
                // An outlet's name is its piece name plus the outlet id, so piece P1 with outlet 3
                // gives "P1.3". Its pipe_element_id is the pipe that owns the outlet.
                sqlBase = sqlBase +
                " union " +
                " select  l.line_name,p.piece_name||'.'||o.outlet_id as piece_name,o.element_id,o.pipe_element_id from '" + table.weldLines.TableName + "' l " +
                " join '" + table.weldLines.TableNamePieces + "' p on p.line_gid=l.gid " +
                " join '" + table.weldLines.TableNameOutlet + "' o on o.weld_piece_gid=p.gid " +
                    "where o.pipe_element_id>0  and o.deleted_at IS NULL " + whereClasue;
            }

            // Add typicalTags query if the table exists
            if (SqlUtils.Exists("typicalTags"))
            {
                sqlBase += $@"
                    union
                    select tl.line_name, tt.piece_name, tt.element_id, tt.element_id as pipe_element_id 
                    from typicalTags tt
                    left join threadLines tl on tl.gid = tt.line_gid
                    where tl.gid is not null and tt.element_id > 0 and tt.deleted_at IS NULL 
                    {whereClasue2}
                    union
                    select wl.line_name, tt.piece_name, tt.element_id, tt.element_id as pipe_element_id 
                    from typicalTags tt
                    left join weldLines wl on wl.gid = tt.line_gid
                    where wl.gid is not null and tt.element_id > 0 and tt.deleted_at IS NULL 
                    {whereClasue3};";
            }

            return SqlUtils.read(sqlBase);
        }

        /// <summary>
        /// Get ALL tag ids in a view for Pipes and/or Pieces
        /// </summary>
        /// <param name="tagType"></param>
        /// <param name="viewId"></param>
        /// <returns></returns>
        internal DataTable getAllTags(string tagType, long viewId)
        {
            string sql = "select tag_id from vikingTagInformation where view_id='" + viewId.ToString() + "'";
            // An empty tagType returns tags of every type in the view.
            if (tagType != "") sql = sql + " and tag_type='" + sqlText(tagType) + "'";
            return SqlUtils.read(sql);
        }

        /// <summary>
        /// get all tag ids in a view for a Pipe
        /// </summary>
        /// <param name="eId"></param>
        /// <param name="viewId"></param>
        /// <returns></returns>
        internal DataTable getAllTag(long eId, long viewId)
        {
            return SqlUtils.read("select tag_id from vikingTagInformation where view_id='" + viewId.ToString() + "' and element_id='" + eId.ToString() + "';"); 

        }

        internal void deleteList(List<long> removedKeys)
        {
            /*
                STOPS Stuff
            */
            table.stops.deleteList(removedKeys);


            // Builds a quoted IN list, so the ids 5 and 7 give '5','7'.
            string ids = "'" + string.Join("','", removedKeys) + "'";
            SqlUtils.executeScalar("delete from vikingTagInformation where tag_id in("+ids+");", true);
        }
    }
}
