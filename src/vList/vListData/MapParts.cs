/*
 * Keeps the map_parts table, whose rows tie an outside fitting text (a size plus class name, or a
 * tyl_desc string) to a component part for one owner, and builds the DataTables that the mapping
 * grids show. The import readers collect distinct texts from source tables, load the rows already
 * mapped, drop duplicate names, hide blank ones and number the unmapped texts ahead of the mapped
 * rows. The edit methods write rows for config_vList.CurrentOwner, and most raise the static
 * mapChangedEvent. The apply methods copy the map as it stands into WeldOutlets, ThreadPieces and
 * HangerParts.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Linq;
using LorneBex;
using System.Data;
using System.Windows.Forms;
using log = BelsaVia.log;
using configNameSpace;
using static vListData.MapParts;

namespace vListData
{
    /// <summary>
    /// Holds no instance state besides TableName; every method reads or writes the database through
    /// SqlUtils on each call, so any instance gives the same results.
    /// </summary>
    public class MapParts
    {
        /// <summary>
        /// Pairs the size and class name taken from one import key, so unmapped rows in
        /// readPartsImport can fill their size and class_name columns; rewritten DRILL keys get an
        /// empty pair.
        /// </summary>
        internal class SizeClassName
        {
            public string Size { get; set; } = "";
            public string ClassName { get; set; } = "";
            public SizeClassName(string size, string className)
            {
                Size = size;
                ClassName = className;
            }
        }

        /// <summary>
        /// Table name passed to Update.saveNowComponent and to the delete SQL; the other queries
        /// spell map_parts out directly, so a rename touches both.
        /// </summary>
        public readonly string TableName = "map_parts";
        public delegate void mapChangedEventDelegate(string actionName);
        /// <summary>
        /// Static, so a handler sees changes made through any MapParts instance. The action text is
        /// "update", "sizeclassname", "tyl_desc" or "delete"; add and duplicate write rows without
        /// raising it.
        /// </summary>
        public static event mapChangedEventDelegate mapChangedEvent;
        public MapParts()
        {
        }

        /// <summary>
        /// Builds the grid for the size-and-class import: keys come from the lanvozo line and main
        /// tables, known ones are found through part_numbers, mapped rows come from map_parts, and
        /// unmapped keys are appended with idx 1..n so they list ahead of the mapped rows, which
        /// are numbered from n+1.
        /// </summary>
        internal DataTable readPartsImport()     // for vlist import 
        {
            List<string> owners = new List<string>();
            owners.Add("U");
            owners.Add("V");

            // Each key is the size and fitting text joined by one space, after the query rewrites
            // BULL HEAD to RED. TEE and BULL HD. to TEE and leaves out empty, NO FITTING and ID
            // PIECE HOLDER fittings. UNION drops repeated pairs, but ToDictionary still throws if
            // two distinct pairs build the same key string.
            Dictionary<string, SizeClassName> partsDic = SqlUtils.read("select fitting_sizes,Replace(Replace(fitting,'BULL HEAD', 'RED. TEE'),'BULL HD.', 'TEE') as fitting from lanvozo_lineData " +
                    " where fitting not like '%NO FITTING%' and fitting not like '%ID PIECE HOLDER%' and fitting <>''" +
                    " UNION " +
                    " select            fitting_sizes,Replace(Replace(fitting,'BULL HEAD', 'RED. TEE'),'BULL HD.', 'TEE') as fitting  from lanvozo_mainData " +
                    " where fitting not like '%NO FITTING%' and fitting not like '%ID PIECE HOLDER%'and fitting <>'' group by fitting_sizes||' '||fitting")
                .AsEnumerable().ToDictionary(row => $"{row.Field<string>(0)} {row.Field<string>(1)}", row => new SizeClassName(row.Field<string>(0),  row.Field<string>(1)));

            // Loops over a copy of the keys because the body removes and adds dictionary entries,
            // which would break enumeration of partsDic.Keys itself; keys added inside the loop
            // are not visited by it.
            foreach (string key in partsDic.Keys.ToList())
            {
                SizeClassName size_class = partsDic[key];

                int idxONE = key.IndexOf("ONE");
                int idxDRILL = key.IndexOf("DRILL");
                // Both tests need a match after position 0, so a key that starts with ONE or DRILL
                // falls to the next branch or is left as it is.
                if (idxONE > 0 && idxDRILL > 0)
                {
                    // The length is the text between the first lowercase x and DRILL, trimmed; for
                    // "1 x 6 DRILL ONE" that is idxx 2, idxDRILL 6, Substring(3, 3) = " 6 ",
                    // giving "6". With no x it stays empty.
                    int idxx = key.IndexOf("x");
                    string len = "";
                    if (idxx > 0)
                    {
                        len = key.Substring(idxx + 1, idxDRILL - idxx - 1).Trim();
                    }

                    // The converted length replaces ONE in the new key; results shorter than two
                    // characters get four trailing spaces.
                    len = vListUtils.convert.oneToThreeCharAny(len);
                    if (len.Length < 2)
                    {
                        len = len + "    ";
                    }

                    // The new key keeps only the text from DRILL on, with a leading space, so
                    // sizes before DRILL are dropped and keys that differ only there merge into
                    // one entry.
                    string NewKey = " " + key.Substring(idxDRILL).Replace("ONE", len);
                    var sizes = partsDic.FirstOrDefault(e => e.Key == key);
                    // Both removals run before Add so that an existing entry under NewKey does not
                    // make Add throw; the merged entry has an empty size and class name.
                    partsDic.Remove(key);
                    partsDic.Remove(NewKey);
                    partsDic.Add(NewKey, new SizeClassName("", ""));
                }
                else if (idxDRILL > 0)
                {
                    // Same trimming without the ONE replacement: "1/2 DRILL 3/8" becomes " DRILL
                    // 3/8".
                    string NewKey = " " + key.Substring(idxDRILL);
                    partsDic.Remove(key);
                    partsDic.Remove(NewKey);
                    partsDic.Add(NewKey, new SizeClassName("", ""));
                }
            }
            // Builds the SQL IN list with inner quotes doubled: keys A'B and C give 'A''B','C'. An
            // empty dictionary gives a list holding only the empty string.
            string quotedNames = "'" + string.Join("','", partsDic.Keys.Select(s => s.Replace("'", "''"))) + "'";

            // Finds keys already present as size plus class_name in part_numbers; grouping by
            // component_part_gid keeps the dictionary keys unique, and only the names (values) are
            // kept.
            List<string> partInDB = SqlUtils.read("select component_part_gid,size||' '||class_name from part_numbers " +
            "  join components_parts cp on cp.gid=component_part_gid " +
            " where size||' '||class_name  in (" + quotedNames + ") group by component_part_gid;")
            .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1)).Values.ToList();


            // Except works as a set difference, so the result holds each unmapped key once, in
            // dictionary order.
            List<string> partNoFittinNeedAdd = partsDic.Keys.ToList().Except(partInDB).ToList();

            // Loads map_parts rows whose size and class_name form one of the keys, ordered by
            // owner so the first row for a name belongs to the owner that sorts first;
            // configCommon.edit_image is spliced into the select list and supplies the edit_image
            // column the appended rows fill.
            DataTable dt = SqlUtils.read("select 0 as idx, pn.owner,component_part_gid,size||' '||class_name as import_name,size,class_name, IIF(s.short_name='',c.name,s.short_name||'-'||c.name)||' '||cp.name as part_name,'import' as table_type" +
       configCommon.edit_image + ", 0 as hide_row" +
           "  from map_parts pn  " +
           " join components_parts cp on cp.gid=pn.component_part_gid " +
           " join components c on cp.component_gid=c.gid " +
           " left join subcategory s on c.subcategory_gid=s.gid " +
           " where size||' '||class_name  in  (" + quotedNames + ") order by pn.owner,size,class_name ;");


            List<string> names = new List<string>();
            // Mapped rows are numbered after the unmapped count: with 3 unmapped keys the first
            // visible mapped row gets idx 4, while appended unmapped rows take 1 to 3.
            var i = partNoFittinNeedAdd.Count;
            foreach (DataRow dr in dt.Rows)
            {
                string importName = (string)dr["import_name"];
                string xd = importName.Trim();
                // Blank or NO FITTING names are hidden and keep idx 0; they never enter names, so
                // they are not deduplicated.
                if (xd == "" || xd.Contains("NO FITTING"))
                {
                    dr["hide_row"] = 1;
                    continue;
                }
                dr["idx"] = ++i;
                // Only the first row per import_name survives; later ones are marked Deleted.
                // Delete on an unchanged row only changes its state, so the foreach over Rows can
                // continue.
                if (names.Contains(importName))
                {
                    dr.Delete();
                }
                else
                {
                    names.Add(importName);
                }
            }
            // Removes the rows marked Deleted and resets row states before the new rows are added.
            dt.AcceptChanges();

            int no = 1;
            foreach (string nf in partNoFittinNeedAdd)
            {
                // DRILL keys have an empty size and class name and are never appended; names
                // already shown by a mapped row are skipped as well.
                if ((nf.Contains("DRILL")) || (names.Contains(nf)))
                {
                    continue;
                }
                DataRow drnew = dt.NewRow();
                // Column 0 is idx; it counts only rows actually appended, so skipped keys leave no
                // gaps among them.
                drnew[0] = no++;
                drnew["hide_row"] = 0;
                drnew["edit_image"] = configCommon.editPng;
                drnew["import_name"] = nf;
                // nf came from the partsDic keys, so this lookup finds it.
                drnew["size"] = partsDic[nf].Size;
                drnew["class_name"] = partsDic[nf].ClassName;

                drnew["table_type"] = "import";
                dt.Rows.Add(drnew);
            }
            dt.AcceptChanges();

            // Only the DefaultView is sorted; dt.Rows keeps insertion order, so callers must bind
            // to the view to get the idx order.
            dt.DefaultView.Sort = "idx";
            return dt;

        }
        /// <summary>
        /// Same grid as readPartsImport, but keyed by the fitting description columns of tyl_piping
        /// and tyl_outlets and matched against map_parts.tyl_desc; rows carry no size or class_name
        /// and table_type is import_tyl.
        /// </summary>
        internal DataTable readPartsImportTyl()     // for vlist import 
        {


            List<string> owners = new List<string>();
            owners.Add("U");
            owners.Add("V");

            // The != '' tests also leave out NULLs, because comparing NULL yields no true result
            // in SQL; UNION removes repeated descriptions across the four selects.
            List<string> partsList = SqlUtils.read("select FitDescr1 as fitting from tyl_piping " +
                    " where FitDescr1 != ''" +
                    " UNION " +
                    " select FitDescr2 as fitting from tyl_piping " +
                    " where FitDescr2 != ''" +
                     " UNION " +
                    " select FitDescr3 as fitting from tyl_piping " +
                    " where FitDescr3 != ''" +
                    " Union select FitDescr as fitting from tyl_outlets " +
                    " where FitDescr != '' group by fitting"
                ).
                AsEnumerable().Select(p => p.Field<string>(0)).ToList();

            string quotedNames = "'" + string.Join("','", partsList.Select(s => s.Replace("'", "''"))) + "'";

            // Unlike readPartsImport, known names come from map_parts.tyl_desc itself, limited to
            // rows whose component part exists in components_parts.
            List<string> partInDB = SqlUtils.read("select component_part_gid,tyl_desc from map_parts " +
                    "  join components_parts cp on cp.gid=component_part_gid " +
                    " where tyl_desc   in (" + quotedNames + ") group by component_part_gid;"
                )
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1)).Values.ToList();

            List<string> partNoFittinNeedAdd = partsList.Except(partInDB).ToList();




            // Mapped rows get the same handling as in readPartsImport: hidden when blank or NO
            // FITTING, numbered after the unmapped count, and deduplicated on import_name with
            // owner order deciding which row survives.
            DataTable dt = SqlUtils.read("select 0 as idx, pn.owner,component_part_gid,tyl_desc import_name, IIF(s.short_name='',c.name,s.short_name||'-'||c.name)||' '||cp.name as part_name,'import_tyl' as table_type" +
                configCommon.edit_image + ", 0 as hide_row" +
                    "  from map_parts pn  " +
                    " join components_parts cp on cp.gid=pn.component_part_gid " +
                    " join components c on cp.component_gid=c.gid " +
                    " left join subcategory s on c.subcategory_gid=s.gid " +
                    " where tyl_desc  in  (" + quotedNames + ") order by pn.owner,tyl_desc;");


            List<string> names = new List<string>();
            var i = partNoFittinNeedAdd.Count;
            foreach (DataRow dr in dt.Rows)
            {
                string importName = (string)dr["import_name"];
                string xd = importName.Trim();
                if (xd == "" || xd.Contains("NO FITTING"))
                {
                    dr["hide_row"] = 1;
                    continue;
                }
                dr["idx"] = ++i;

                if (names.Contains(importName))
                {
                    dr.Delete();
                }
                else
                {
                    names.Add(importName);
                }
            }
            dt.AcceptChanges();

            int no = 1;
            foreach (string nf in partNoFittinNeedAdd)
            {
                // Descriptions containing DRILL are left out here too, although this source has no
                // DRILL rewriting.
                if ((nf.Contains("DRILL")) || (names.Contains(nf)))
                {
                    continue;
                }
                DataRow drnew = dt.NewRow();
                drnew[0] = no++;
                drnew["hide_row"] = 0;
                drnew["edit_image"] = configCommon.editPng;
                drnew["import_name"] = nf;

                drnew["table_type"] = "import_tyl";
                dt.Rows.Add(drnew);
            }
            dt.AcceptChanges();

            dt.DefaultView.Sort = "idx";
            return dt;

        }
        /// <summary>
        /// Returns one row per component part used by WeldOutlets or ThreadPieces, with its mapped
        /// size and class name, for the export grid; nothing is written.
        /// </summary>
        internal DataTable readPartsExport()
        {

            // Sources left-joins map_parts, so parts without a mapping still appear with NULL
            // owner and size; the weld branch drops the two config no-fitting components, and rows
            // with no component too, since NOT IN on NULL is not true. Aggregated prefers a
            // non-empty U value, then non-empty V, then any U value; owner is U when any U row
            // exists, else V, else U. Example: U size '' and V size '2' give size 2, owner U.
            // Deduped keeps one row per part, weld before thread, then by part_name. hide_row
            // flags blank, NO FITTING and DO NOT FAB names.
            return SqlUtils.read(
                "WITH Sources AS (\r\n" +
                "    SELECT \r\n" +
                "        w.component_part_gid,\r\n" +
                "        w.component_gid as w_component_gid,\r\n" +
                "        cp.gid as component_part_gid_cp,\r\n" +
                "        c.gid as component_gid,\r\n" +
                "        'export_weld' as table_type,\r\n" +
                "        m.owner,\r\n" +
                "        m.size,\r\n" +
                "        m.class_name,\r\n" +
                "        m.gid as m_gid,\r\n" +
                "        '" + configCommon.editPng + "' as edit_image,\r\n" +
                "        IIF(c.name is null,'', IIF(s.short_name is null,c.name,s.short_name||'-'||c.name))||' '||cp.name as part_name\r\n" +
                "    FROM WeldOutLets w\r\n" +
                "    LEFT JOIN components_parts cp on cp.gid = w.component_part_gid\r\n" +
                "    LEFT JOIN components c on c.gid = cp.component_gid\r\n" +
                "    LEFT JOIN subcategory s on s.gid = c.subcategory_gid\r\n" +
                "    LEFT JOIN map_parts m on w.component_part_gid = m.component_part_gid\r\n" +
                "    WHERE c.gid NOT IN ('" + config_vList.OINoFitting + "', '" + config_vList.ODINoFitting + "')\r\n" +
                "\r\n" +
                "    UNION ALL\r\n" +
                "\r\n" +
                "    SELECT \r\n" +
                "        w.component_part_gid,\r\n" +
                "        w.component_gid as w_component_gid,\r\n" +
                "        cp.gid as component_part_gid_cp,\r\n" +
                "        c.gid as component_gid,\r\n" +
                "        'export_thread' as table_type,\r\n" +
                "        m.owner,\r\n" +
                "        m.size,\r\n" +
                "        m.class_name,\r\n" +
                "        m.gid as m_gid,\r\n" +
                "        '" + configCommon.editPng + "' as edit_image,\r\n" +
                "        IIF(c.name is null,'', IIF(s.short_name is null,c.name,s.short_name||'-'||c.name))||' '||cp.name as part_name\r\n" +
                "    FROM ThreadPieces w\r\n" +
                "    LEFT JOIN components_parts cp on cp.gid = w.component_part_gid\r\n" +
                "    LEFT JOIN components c on c.gid = cp.component_gid\r\n" +
                "    LEFT JOIN subcategory s on s.gid = c.subcategory_gid\r\n" +
                "    LEFT JOIN map_parts m on w.component_part_gid = m.component_part_gid\r\n" +
                "),\r\n" +
                "Aggregated AS (\r\n" +
                "    SELECT \r\n" +
                "        component_part_gid,\r\n" +
                "        component_part_gid_cp,\r\n" +
                "        component_gid,\r\n" +
                "        w_component_gid,\r\n" +
                "        table_type,\r\n" +
                "        edit_image,\r\n" +
                "        part_name,\r\n" +
                "        -- Prefer U with values, fallback to V, then U without values, then default to empty\r\n" +
                "        COALESCE(\r\n" +
                "            MAX(CASE WHEN owner = 'U' AND size IS NOT NULL AND size != '' THEN size END),\r\n" +
                "            MAX(CASE WHEN owner = 'V' AND size IS NOT NULL AND size != '' THEN size END),\r\n" +
                "            MAX(CASE WHEN owner = 'U' THEN size END)\r\n" +
                "        ) as size,\r\n" +
                "        COALESCE(\r\n" +
                "            MAX(CASE WHEN owner = 'U' AND class_name IS NOT NULL AND class_name != '' THEN class_name END),\r\n" +
                "            MAX(CASE WHEN owner = 'V' AND class_name IS NOT NULL AND class_name != '' THEN class_name END),\r\n" +
                "            MAX(CASE WHEN owner = 'U' THEN class_name END)\r\n" +
                "        ) as class_name,\r\n" +
                "        COALESCE(\r\n" +
                "            MAX(CASE WHEN owner = 'U' AND m_gid IS NOT NULL THEN m_gid END),\r\n" +
                "            MAX(CASE WHEN owner = 'V' AND m_gid IS NOT NULL THEN m_gid END)\r\n" +
                "        ) as mgid,\r\n" +
                "        COALESCE(\r\n" +
                "            MAX(CASE WHEN owner = 'U' THEN owner END),\r\n" +
                "            MAX(CASE WHEN owner = 'V' THEN owner END),\r\n" +
                "            'U'\r\n" +
                "        ) as owner\r\n" +
                "    FROM Sources\r\n" +
                "    GROUP BY component_part_gid, component_part_gid_cp, component_gid, w_component_gid, table_type, edit_image, part_name\r\n" +
                "),\r\n" +
                "Deduped AS (\r\n" +
                "    SELECT\r\n" +
                "        a.*,\r\n" +
                "        ROW_NUMBER() OVER (\r\n" +
                "            PARTITION BY a.component_part_gid\r\n" +
                "            ORDER BY \r\n" +
                "                CASE a.table_type WHEN 'export_weld' THEN 0 ELSE 1 END,\r\n" +
                "                a.part_name\r\n" +
                "        ) as rn\r\n" +
                "    FROM Aggregated a\r\n" +
                ")\r\n" +
                "SELECT\r\n" +
                "    ROW_NUMBER() OVER (ORDER BY d.owner, d.part_name)  as idx,\r\n" +
                "    d.component_part_gid,\r\n" +
                "    d.component_part_gid_cp as component_part_gid,\r\n" +
                "    d.component_gid,\r\n" +
                "    d.w_component_gid as component_gid,\r\n" +
                "    d.table_type,\r\n" +
                "    TRIM(COALESCE(d.size, '') || ' ' || COALESCE(d.class_name, '')) as import_name,\r\n" +
                "    d.owner,\r\n" +
                "    COALESCE(d.mgid, '') as mgid,\r\n" +
                "    d.edit_image,\r\n" +
                "    CASE \r\n" +
                "        WHEN TRIM(d.part_name) = '' THEN 1\r\n" +
                "        WHEN UPPER(d.part_name) LIKE '%NO FITTING%' THEN 1\r\n" +
                "        WHEN UPPER(d.part_name) LIKE '%DO NOT FAB%' THEN 1\r\n" +
                "        ELSE 0\r\n" +
                "    END as hide_row,\r\n" +
                "    d.part_name\r\n" +
                "FROM Deduped d\r\n" +
                "WHERE d.rn = 1 and d.component_part_gid_cp is not null\r\n" +
                "ORDER BY d.owner, d.part_name;");
        }
        /// <summary>
        /// Maps a tyl description to one component part for the current owner: first strips that
        /// description from every current-owner row and deletes rows left with no tyl_desc, size or
        /// class_name, then reuses a row of the part with an empty tyl_desc or inserts one. Moving
        /// X from part A to part B clears A's tyl_desc and deletes A's row if it held nothing else.
        /// Any exception is swallowed without logging, and the event fires only after both writes
        /// succeed.
        /// </summary>
        internal void update_tyl(string tylDesc, string component_part_gid)     // for vlist import 
        {

            try
            {
                string owner = config_vList.CurrentOwner;
                // fixText is applied once here, before the text is spliced into every statement
                // below, including the insert.
                tylDesc = SqlUtils.fixText(tylDesc);
                string sql = "begin transaction;update map_parts set tyl_desc='' where tyl_desc ='" + tylDesc + "' and owner = '" + config_vList.CurrentOwner + "';; ";
                sql += "delete from  map_parts where tyl_desc='' and class_name='' and size=''  and owner = '" + owner + "';commit; ";
                // This transaction commits on its own before the lookup, so a later failure leaves
                // the clearing and deleting in place.
                SqlUtils.execute(sql);

                sql = "select gid from map_parts where  component_part_gid='" + component_part_gid + "' and tyl_desc='' and owner='" + owner + "';";
                // Null means the part has no current-owner row with a free tyl_desc, so a new row
                // is inserted below.
                object ooutMapGid = SqlUtils.executeScalar(sql, true);
                // sql restarts from the change-tracking text returned by SqlUtils.updateChangeSql,
                // and the insert or update is appended so both run in one execute call.
                sql = SqlUtils.updateChangeSql();
                if (ooutMapGid == null)
                {
                    string gid = Guid.NewGuid().ToString();
                    sql += "insert into map_parts  (gid, component_part_gid,size,class_name,tyl_desc,owner) values ('" + gid + "','" + component_part_gid + "','','','" + tylDesc + "','" + config_vList.CurrentOwner + "' ); ";
                }
                else
                {
                    string gid = (string)ooutMapGid;
                    sql += "update map_parts set tyl_desc='" + tylDesc + "' where gid='" + gid + "';";
                }

                SqlUtils.execute(sql);
                mapChangedEvent?.Invoke("update");
            }
            catch { }
        }
        /// <summary>
        /// Same as update_tyl but for a size and class pair: the pair is cleared from other
        /// current-owner rows, fully blank rows are deleted, and a row of the part with empty size
        /// and class_name is reused or a new one inserted. Errors are logged as fatal instead of
        /// being swallowed.
        /// </summary>
        internal void update_lanvozo(string className, string size, string component_part_gid)     // for vlist import 
        {
            try
            {
                string owner = config_vList.CurrentOwner;
                className = SqlUtils.fixText(className);
                size = SqlUtils.fixText(size);
                string sql = "begin transaction;update map_parts set size='', class_name='' where size ='" + size + "' and class_name='" + className + "' and owner = '" + config_vList.CurrentOwner + "';; ";
                sql += "delete from  map_parts where tyl_desc='' and class_name='' and size=''  and owner = '" + owner + "';commit; ";
                SqlUtils.execute(sql);

                // A row is reused only when both size and class_name are empty, so a part already
                // mapped to another pair gets a second row.
                sql = "select gid from map_parts where  component_part_gid='" + component_part_gid + "' and class_name='' and size='' and owner='" + owner + "';";
                object visList = SqlUtils.executeScalar(sql, true);


                if (visList == null)
                {
                    string gid = Guid.NewGuid().ToString();
                    sql = "insert into map_parts  (gid, component_part_gid,size,class_name,tyl_desc,owner) values ('" + gid + "','" + component_part_gid + "','" + size + "','" + className + "','','" + owner + "' ); ";
                }
                else
                {
                    string gid = (string)visList;
                    sql = "update map_parts set size='" + size + "', class_name='" + className + "'  where gid='" + gid + "';";
                }
                // Here the change-tracking SQL follows the insert or update rather than preceding
                // it.
                sql += SqlUtils.updateChangeSql();

                SqlUtils.execute(sql);

                mapChangedEvent?.Invoke("update");
            }
            catch (Exception ex) { log.fatal(log.eApp.vListData, "Can not map error=" + ex.Message, true); }
        }
        /// <summary>
        /// Stores the class and size chosen in the export grid on the current owner's map_parts row
        /// for the grid row's component part, inserting a row when there is none.
        /// </summary>
        internal void updateExport(DataRow dr, string fittingClass, string fittingName, string fittingSize)
        {
            DataTable dt = SqlUtils.read("select gid,component_part_gid from map_parts where " +
                " component_part_gid='" + (string)dr["component_part_gid"]
                + "' and  owner='" + config_vList.CurrentOwner + "';");
            // class_name is the class and fitting name joined with no separator, as add and
            // getExternalFittingSize also expect; quotes are doubled for the SQL literals.
            string classNameText = (fittingClass + fittingName).Replace("'", "''");
            string sizeText = fittingSize.Replace("'", "''");
            if (dt.Rows.Count == 0)
            {
                string gid = Guid.NewGuid().ToString();
                string sql = "insert into map_parts  (gid,class_name,size, component_part_gid,owner) values ('" + gid + "','" + classNameText + "','" + sizeText + "','" + (string)dr["component_part_gid"] + "','" + config_vList.CurrentOwner + "' ); " + SqlUtils.updateChangeSql();
                SqlUtils.execute(sql);
            }
            else
            {
                // Only the first matching row is updated when the owner has several rows for the
                // part.
                string sql = "update map_parts  set class_name='" + classNameText + "' , size='" + sizeText + "' where gid='" + dt.Rows[0]["gid"].ToString() + "';" + SqlUtils.updateChangeSql();

                SqlUtils.execute(sql);
            }
            mapChangedEvent?.Invoke("update");
        }
        /// <summary>
        /// Finds the class-and-fitting text for the grid row's component part by matching
        /// map_parts.size_class_name against class_fitting; returns "unknown fitting" for an empty
        /// part id, "No Fitting found" when the part has no map_parts row, and "" after logging a
        /// message when no class_fitting entry matches.
        /// </summary>
        internal string getFittingClassName(DataRow dr)
        {
            string mapGid = (string)dr["component_part_gid"];
            if (mapGid == "")
            {
                return "unknown fitting";
            }
            // The left join pairs a map_parts row with every class_fitting entry whose class plus
            // fitting occurs inside size_class_name, so one mapping can yield several rows, and a
            // mapping with no match yields one row holding NULL.
            string sql = "Select cn.class||cn.fitting from map_parts left join class_fitting cn on size_class_name like '%'||cn.class||cn.fitting||'%'  where component_part_gid='" + mapGid + "' ";

            DataTable dt = SqlUtils.read(sql);
            if (dt.Rows.Count == 0)
            {
                return "No Fitting found";
            }
            else if (dt.Rows.Count != 1)
            {
                // With several candidates, the first one containing the row's export_class wins;
                // an empty export_class matches the first candidate, since every string contains
                // the empty string.
                string className = (string)dr["export_class"];

                List<string> classFittings = new List<string>();
                foreach (DataRow dd in dt.Rows)
                {
                    string out1 = dd[0].ToString();
                    if (out1.Contains(className))
                    {
                        return out1;
                    }
                    classFittings.Add(out1);
                }
                string all = string.Join(" , ", classFittings);
                log.warn(log.eApp.vListData, "Multiple entries found for sql=" + sql);

                // When nothing contains export_class, the choices are logged and the first
                // candidate is used by the code below.
                table.messages.log(Messages.eNumber.eExportMin, (string)dr["line_name"], "EXPORT Multiple export fittings found for fitting:" + table.componentParts.getComponentName((string)dr["component_part_gid"]) + " using " + (string)dt.Rows[0][0] + ". Choices were:" + all, 0L, (string)dr["line_gid"], "fitting", (string)dr["table_name"]);
            }

            // A NULL from the left join reads as "" through ToString, which marks a mapping with
            // no class_fitting match.
            if (dt.Rows[0][0].ToString() == "")
            {
                var name = table.componentParts.getName(mapGid);
                table.messages.log(Messages.eNumber.eExportMin, (string)dr["line_name"], "No class_fitting found for :" + name, 0L, (string)dr["line_gid"], "fitting", (string)dr["table_name"]);

                return "";
            }
            return (string)dt.Rows[0][0];
        }

        /// <summary>
        /// Gives the size and class name mapped to a component part through the out parameters and
        /// returns "" on success or on an exception; the return text is non-empty only when no
        /// mapping row exists.
        /// </summary>
        internal string getFittingClassName(string componentPartGid, out string fitSizes, out string fitting)     //for vlist Slic exrport
        {
            fitSizes = "";
            fitting = "";
            try
            {
                // In SQLite, IS NOT '' is also true for NULL, so rows with a NULL class_name are
                // read too; ordering by owner puts the owner that sorts first ahead.
                string sql = "select pn.size, pn.class_name from map_parts pn " +
                        " where " +
                        " pn.component_part_gid='" + componentPartGid + "' and class_name is not '' " +
                        " order by pn.owner";
                DataTable dt = SqlUtils.read(sql);
                if (dt.Rows.Count == 0)
                {
                    return "No Fitting found (1)";
                }
                else if (dt.Rows.Count > 1)
                {
                    log.warn(log.eApp.vListData, "Multple class/fitting found for sql=" + sql);
                }
                fitSizes = dt.Rows[0][0].ToString();
                fitting = dt.Rows[0][1].ToString();

                // A NULL class_name reads as "", so the second row is used in its place when one
                // exists.
                if (fitting == "" && dt.Rows.Count > 1)
                {
                    fitSizes = dt.Rows[1][0].ToString();
                    fitting = dt.Rows[1][1].ToString();
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListData, "getFittingClassName ex:" + ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Feeds the map parts editor: every map_parts row with its component names, filtered by
        /// owner and by words typed in three search boxes, with per-row delete or add actions set
        /// from the current owner.
        /// </summary>
        internal DataTable readAllParts(bool showAll, string importText, string vlistName, string tylDesc)     //map parts
        {
            List<string> clauses = new List<string>();
            if (!showAll)
            {
                // Hides V rows unless showAll; IS NOT also keeps rows whose owner is NULL.
                clauses.Add(" m.owner is not 'V' ");
            }
            if (importText.Length > 0)
            {
                // Each space-separated word becomes its own LIKE clause and all clauses are joined
                // with and, so "2 TEE" needs both 2 and TEE somewhere in the size and class text.
                foreach (string txt in ComponentCommon.fixText(importText).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (txt.Length > 0)
                    {
                        clauses.Add(" size||' '||class_name like '%" + txt + "%' ");
                    }
                }
            }
            if (vlistName.Length > 0)
            {
                foreach (string txt in ComponentCommon.fixText(vlistName).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (txt.Length > 0)
                    {
                        clauses.Add(" vlist_name like '%" + txt + "%' ");
                    }
                }
            }
            if (tylDesc.Length > 0)
            {
                foreach (string txt in ComponentCommon.fixText(tylDesc).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (txt.Length > 0)
                    {
                        clauses.Add(" tyl_desc like '%" + txt + "%' ");
                    }
                }
            }
            string where1 = "";
            if (clauses.Count > 0)
            {
                // With no filters the query has no where clause and returns every row.
                where1 += "  where " + string.Join(" and ", clauses);
            }
            // disable_row, del_image and action mark a row as deletable when it belongs to the
            // current owner or when the current owner is V, so V can delete any row; other rows
            // show the add image and action ADD. idx follows the same size, class_name, owner
            // order as the result.
            return SqlUtils.read("select ROW_NUMBER () OVER (ORDER BY  m.size,m.class_name, m.owner) as idx, 'parts' as table_type,\n "
                + "m.size||' '||class_name as import_name, m.size,m.class_name, \n "
                + "IIF(s.short_name is null or s.short_name='',s.name, s.short_name) as name,  \n "
                + "IIF(s.short_name is null or s.short_name='',s.name, s.short_name) ||' '||c.name ||' '||  IIF(cp.name is NULL,'',cp.name)   as vlist_name, \n "
                + "m.gid as map_gid,\n "
                + "IIF(c.gid is NULL,'', c.gid) as component_gid,\n "
                + "IIF(m.component_part_gid is NULL,'', m.component_part_gid) as component_part_gid,\n "
                + "IIF(cp.name is NULL,'',c.name||' '||cp.name)   as part_name,  \n "
                + "tyl_desc as tyl_desc, \n "
                + "m.owner,\n "
                         + "0 as DisableRow, \n "
                            + "IIF( ((m.owner='" + config_vList.CurrentOwner + "') or ('" + config_vList.CurrentOwner + "' = 'V')) ,  1,0)  as disable_row,\n "
                         + "0 as hideRow, \n "
                         + "IIF(((m.owner = '" + config_vList.CurrentOwner + "') or('" + config_vList.CurrentOwner + "' = 'V')),'" + configCommon.delPng + "' ,'" + configCommon.addPng + "')  as del_image, \n "
                         + "IIF(((m.owner = '" + config_vList.CurrentOwner + "') or('" + config_vList.CurrentOwner + "' = 'V')),'DEL' ,'ADD')  as action \n "
                         + "from map_parts m    \n "
                         + " left join components_parts cp on cp.gid=m.component_part_gid \n "
                         + " left join components c on cp.component_gid=c.gid \n "
                          + " left join subcategory s on c.subcategory_gid=s.gid   \n "
                         + " left join category cat  on s.category_gid=cat.gid   \n"
                         + where1 + " \n "
                         + "order by m.size,class_name, m.owner\n" );
        }

        /// <summary>
        /// Lists distinct class values from class_fitting for the export class picker, leaving out
        /// empty ones and those matching the excluded patterns; 'DRILL' has no wildcard, so only
        /// that exact class is dropped.
        /// </summary>
        public List<string> getExternalClassNames()
        {
            List<string> visNames = new List<string>();

            List<string> classNames = SqlUtils.read("select class from class_fitting " +
                    " where class is not ''" +
                    " and class not like '3/8%'" +
                    " and class not like 'DRILL' " +
                    " and class not like 'FLG%'" +
                    " and class not like 'HOLE%' " +
                    "   group by class ;"
                ).
                AsEnumerable().Select(p => p.Field<string>(0)).ToList();
            return classNames;
        }
        /// <summary>
        /// Lists the distinct fitting names for one exact class in class_fitting.
        /// </summary>
        public List<string> getExternalFittingNames(string className)
        {
            List<string> visNames = new List<string>();

            List<string> names = SqlUtils.read("select fitting from class_fitting " +
                    " where  class='" + className.Replace("'", "''") + "' " +
                    "   group by fitting ;"
                ).
                AsEnumerable().Select(p => p.Field<string>(0)).ToList();
            return names;
        }
        /// <summary>
        /// Lists sizes already used in map_parts for a class and fitting; both are matched as
        /// substrings of class_name, which holds the two joined, so their order inside it is not
        /// checked.
        /// </summary>
        public List<string> getExternalFittingSize(string className, string fittingName)
        {
            List<string> visNames = new List<string>();

            List<string> sizes = SqlUtils.read("select size from map_parts " +
                    " where  class_name like '%" + className.Replace("'", "''") + "%' and  class_name like '%" + fittingName.Replace("'", "''") + "%' " +
                    "   group by size ;"
                ).
                AsEnumerable().Select(p => p.Field<string>(0)).ToList();
            return sizes;
        }
        /// <summary>
        /// Adds a current-owner map_parts row for a class, fitting and up to four sizes, with no
        /// component part linked yet. It shows a message and writes nothing when a row with the
        /// same size already has this class and fitting in its class_name. It neither raises
        /// mapChangedEvent nor adds change-tracking SQL.
        /// </summary>
        internal void add(string fittingClass, string fittingName, string d1, string d2, string d3, string d4)
        {
            // Non-empty later sizes are appended with " x ", skipping empty ones: d1 2, d2 1, d3
            // empty, d4 4 gives "2 x 1 x 4".
            string sizes = d1;
            if (d2 != "")
            {
                sizes += " x " + d2;
            }
            if (d3 != "")
            {
                sizes += " x " + d3;
            }
            if (d4 != "")
            {
                sizes += " x " + d4;
            }

            // up is only used in the message shown for an existing mapping.
            string up = sizes + " " + fittingClass + fittingName;
            string classNameText = (fittingClass + fittingName).Replace("'", "''");
            string sizesText = sizes.Replace("'", "''");

            // The class is matched as a substring and the size exactly, so size "2" does not match
            // an existing "2 x 1".
            object o = SqlUtils.executeScalar("select size_class_name from map_parts where class_name" +
                               " like '%" + classNameText + "%' and size='" + sizesText + "';", true);
            if (o != null)
            {
                BelsaVia.MsgBox.Show("'" + up + "' is defined", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string gid = Guid.NewGuid().ToString();
            string sql = "insert into map_parts  (gid,class_name,size, component_gid, component_part_gid,owner) values ('" + gid + "','" + classNameText + "','" + sizesText + "',null,null,'" + config_vList.CurrentOwner + "'); ";
            SqlUtils.execute(sql);
        }
        /// <summary>
        /// Splits a full "size class" text back into its parts by exact match on part_numbers; both
        /// outputs stay empty when there is no match, and the first row wins when there are
        /// several.
        /// </summary>
        internal void getSizeClassName(string fitting, out string size, out string className)
        {
            size = "";
            className = "";
            DataTable dt = SqlUtils.read("select size,class_name from part_numbers where size||' '||class_name='" + fitting.Replace("'", "''") + "';");
            if (dt.Rows.Count > 0)
            {
                size = dt.Rows[0][0].ToString();
                className = dt.Rows[0][1].ToString();
            }
        }
        /// <summary>
        /// Saves size and class_name on one map_parts row through two separate
        /// Update.saveNowComponent calls, then raises the event once.
        /// </summary>
        internal void setSizeClassName(string gid, string size, string class_name)     //dlg
        {
            Update.saveNowComponent(TableName, "size", size, " where gid='" + gid + "'; ", true);
            Update.saveNowComponent(TableName, "class_name", class_name, " where gid='" + gid + "'; ", true);

            mapChangedEvent?.Invoke("sizeclassname");
        }
        /// <summary>
        /// Only tyl_desc is handled; any other fieldName does nothing and raises no event. The row
        /// must carry map_gid, as readAllParts rows do.
        /// </summary>
        internal void setLineFieldValue(DataRow dr, string fieldName, string value)     //dlg
        {
            if (fieldName == "tyl_desc")
            {
                Update.saveNowComponent(TableName, "tyl_desc", value, " where gid='" + (string)dr["map_gid"] + "'; ", true);
                mapChangedEvent?.Invoke("tyl_desc");
            }
        }

        /// <summary>
        /// The deletion-tracking SQL from table.components.updateDeletedGidSql is prepended so it
        /// runs in the same execute call as the delete.
        /// </summary>
        internal void delete(string gid)    //dlg
        {
            string sql2 = table.components.updateDeletedGidSql(gid, TableName, "delete");

            string sql = sql2 + "delete from " + TableName + " where gid='" + gid + "';";
            SqlUtils.execute(sql);
            mapChangedEvent?.Invoke("delete");
        }
        /// <summary>
        /// Creates an empty current-owner mapping for the row's component part so it can be mapped
        /// again; it refuses with a message when the owner already has a row for that part, and
        /// raises no event.
        /// </summary>
        internal void duplicate(DataRow dr)     //for vlist dups
        {
            string component_part_gid = (string)dr["component_part_gid"];

            object visList = SqlUtils.executeScalar("select gid from map_parts where component_part_gid='" + component_part_gid + "' and owner='" + config_vList.CurrentOwner + "';", true);
            if (visList != null)
            {
                BelsaVia.MsgBox.Show("Component is already defined ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string gid = Guid.NewGuid().ToString();
            string sql = SqlUtils.updateChangeSql() +
                "insert into map_parts  (gid, component_part_gid,size,class_name,tyl_desc,owner) values ('"
                + gid + "','" + component_part_gid + "','','','','" + config_vList.CurrentOwner + "' ); ";

            SqlUtils.execute(sql);
        }

        /// <summary>
        /// Import grid for SLIC: names come from import_size_class_name in WeldOutlets and
        /// ThreadPieces, are matched against map_parts.tyl_desc, and are laid out like
        /// readPartsImportTyl with table_type import_slic.
        /// </summary>
        internal DataTable readPartsImportSlic()     // for SLIC import – sources size_class_name from WeldOutlets.import_size_class_name and ThreadPieces.import_size_class_name
        {
            List<string> partsList = SqlUtils.read(
                    "select distinct import_size_class_name as fitting from WeldOutlets " +
                    "where import_size_class_name is not null and import_size_class_name != '' " +
                    "UNION " +
                    "select distinct import_size_class_name as fitting from ThreadPieces " +
                    "where import_size_class_name is not null and import_size_class_name != '' " +
                    "order by fitting;"
                ).AsEnumerable().Select(p => p.Field<string>(0)).ToList();

            // With no source names an empty DataTable without columns is returned, so callers
            // cannot count on the usual columns.
            if (partsList.Count == 0)
            {
                return new DataTable();
            }

            // ComponentCommon.fixText prepares each name for the SQL literal here, in place of the
            // plain quote doubling used by the earlier readers.
            string quotedNames = "'" + string.Join("','", partsList.Select(s => ComponentCommon.fixText(s))) + "'";

            List<string> partInDB = SqlUtils.read("select component_part_gid, tyl_desc from map_parts " +
                    "join components_parts cp on cp.gid = component_part_gid " +
                    "where tyl_desc in (" + quotedNames + ") group by component_part_gid;"
                )
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1)).Values.ToList();

            List<string> partNoFittinNeedAdd = partsList.Except(partInDB).ToList();

            DataTable dt = SqlUtils.read(
                "select 0 as idx, pn.owner, component_part_gid, tyl_desc as import_name, " +
                "IIF(s.short_name = '', c.name, s.short_name || '-' || c.name) || ' ' || cp.name as part_name, " +
                "'import_slic' as table_type" +
                configCommon.edit_image + ", 0 as hide_row " +
                "from map_parts pn " +
                "join components_parts cp on cp.gid = pn.component_part_gid " +
                "join components c on c.gid = cp.component_gid " +
                "left join subcategory s on c.subcategory_gid = s.gid " +
                "where tyl_desc in (" + quotedNames + ") order by pn.owner, tyl_desc;"
            );

            List<string> names = new List<string>();
            var i = partNoFittinNeedAdd.Count;
            foreach (DataRow dr in dt.Rows)
            {
                string importName = (string)dr["import_name"];
                // The NO FITTING test here ignores case, unlike the earlier readers.
                if (string.IsNullOrWhiteSpace(importName) || importName.IndexOf("NO FITTING", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dr["hide_row"] = 1;
                    continue;
                }
                dr["idx"] = ++i;
                if (names.Contains(importName))
                {
                    dr.Delete();
                }
                else
                {
                    names.Add(importName);
                }
            }
            dt.AcceptChanges();

            int no = 1;
            foreach (string nf in partNoFittinNeedAdd)
            {
                // This reader has no DRILL filter; only names already shown are skipped.
                if (names.Contains(nf))
                {
                    continue;
                }
                DataRow drnew = dt.NewRow();
                drnew[0] = no++;
                drnew["hide_row"] = 0;
                drnew["edit_image"] = configCommon.editPng;
                drnew["import_name"] = nf;
                drnew["table_type"] = "import_slic";
                dt.Rows.Add(drnew);
            }
            dt.AcceptChanges();

            dt.DefaultView.Sort = "idx";
            return dt;
        }

        /// <summary>
        /// Copies mappings into WeldOutlets and ThreadPieces: each row with an import name gets the
        /// component part, and its component, of the map_parts row whose tyl_desc equals that name,
        /// taking a U row first. Rows whose name has no usable mapping get NULL in both columns,
        /// replacing what they held. It reads the map as it stands when called, so later edits are
        /// not reflected until it runs again.
        /// </summary>
        internal void applySlicPartMappings()     // updates WeldOutlets and ThreadPieces with matching CPG from the map
        {
            // The component_gid subquery joins components_parts, so a mapping whose part is
            // missing there still sets component_part_gid but leaves component_gid NULL.
            SqlUtils.executeNonQuery(
                "\r\n" +
                "update WeldOutlets\r\n" +
                "set\r\n" +
                "  component_part_gid = (\r\n" +
                "    select m.component_part_gid\r\n" +
                "    from map_parts m\r\n" +
                "    where m.tyl_desc = WeldOutlets.import_size_class_name\r\n" +
                "      and m.component_part_gid is not null\r\n" +
                "      and m.component_part_gid != ''\r\n" +
                "    order by case m.owner when 'U' then 0 else 1 end\r\n" +
                "    limit 1),\r\n" +
                "  component_gid = (\r\n" +
                "    select cp.component_gid\r\n" +
                "    from map_parts m\r\n" +
                "    join components_parts cp on cp.gid = m.component_part_gid\r\n" +
                "    where m.tyl_desc = WeldOutlets.import_size_class_name\r\n" +
                "      and m.component_part_gid is not null\r\n" +
                "      and m.component_part_gid != ''\r\n" +
                "    order by case m.owner when 'U' then 0 else 1 end\r\n" +
                "    limit 1)\r\n" +
                "where WeldOutlets.import_size_class_name is not null\r\n" +
                "  and WeldOutlets.import_size_class_name != '';\r\n" +
                "\r\n" +
                "update ThreadPieces\r\n" +
                "set\r\n" +
                "  component_part_gid = (\r\n" +
                "    select m.component_part_gid\r\n" +
                "    from map_parts m\r\n" +
                "    where m.tyl_desc = ThreadPieces.import_size_class_name\r\n" +
                "      and m.component_part_gid is not null\r\n" +
                "      and m.component_part_gid != ''\r\n" +
                "    order by case m.owner when 'U' then 0 else 1 end\r\n" +
                "    limit 1),\r\n" +
                "  component_gid = (\r\n" +
                "    select cp.component_gid\r\n" +
                "    from map_parts m\r\n" +
                "    join components_parts cp on cp.gid = m.component_part_gid\r\n" +
                "    where m.tyl_desc = ThreadPieces.import_size_class_name\r\n" +
                "      and m.component_part_gid is not null\r\n" +
                "      and m.component_part_gid != ''\r\n" +
                "    order by case m.owner when 'U' then 0 else 1 end\r\n" +
                "    limit 1)\r\n" +
                "where ThreadPieces.import_size_class_name is not null\r\n" +
                "  and ThreadPieces.import_size_class_name != '';\r\n" +
                "");
            // The log line is written whenever the statement returns, whatever number of rows
            // changed.
            BelsaVia.log.info(BelsaVia.log.eApp.vListData, "applySlicPartMappings: WeldOutlets + ThreadPieces updated");
        }

        /// <summary>
        /// Hanger version of readPartsImportSlic: names are the distinct notes of HangerParts,
        /// table_type is import_hanger, and the table has no edit_image column.
        /// </summary>
        internal DataTable readHangerPartsImportSlic()     // for SLIC import – sources notes from HangerParts
        {
            List<string> partsList = SqlUtils.read(
                    "select distinct notes as fitting from HangerParts " +
                    "where notes is not null and notes != '' " +
                    "order by fitting;"
                ).AsEnumerable().Select(p => p.Field<string>(0)).ToList();

            if (partsList.Count == 0)
            {
                return new DataTable();
            }

            string quotedNames = "'" + string.Join("','", partsList.Select(s => ComponentCommon.fixText(s))) + "'";

            List<string> partInDB = SqlUtils.read("select component_part_gid, tyl_desc from map_parts " +
                    "join components_parts cp on cp.gid = component_part_gid " +
                    "where tyl_desc in (" + quotedNames + ") group by component_part_gid;"
                )
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1)).Values.ToList();

            List<string> partNoFittinNeedAdd = partsList.Except(partInDB).ToList();

            DataTable dt = SqlUtils.read(
                "select 0 as idx, pn.owner, component_part_gid, tyl_desc as import_name, " +
                "IIF(s.short_name = '', c.name, s.short_name || '-' || c.name) || ' ' || cp.name as part_name, " +
                "'import_hanger' as table_type, 0 as hide_row " +
                "from map_parts pn " +
                "join components_parts cp on cp.gid = pn.component_part_gid " +
                "join components c on c.gid = cp.component_gid " +
                "left join subcategory s on c.subcategory_gid = s.gid " +
                "where tyl_desc in (" + quotedNames + ") order by pn.owner, tyl_desc;"
            );

            List<string> names = new List<string>();
            var i = partNoFittinNeedAdd.Count;
            foreach (DataRow dr in dt.Rows)
            {
                string importName = (string)dr["import_name"];
                // Only blank names are hidden here; NO FITTING names are listed like any other.
                if (string.IsNullOrWhiteSpace(importName))
                {
                    dr["hide_row"] = 1;
                    continue;
                }
                dr["idx"] = ++i;
                if (names.Contains(importName))
                {
                    dr.Delete();
                }
                else
                {
                    names.Add(importName);
                }
            }
            dt.AcceptChanges();

            int no = 1;
            foreach (string nf in partNoFittinNeedAdd)
            {
                if (names.Contains(nf))
                {
                    continue;
                }
                // New rows set no edit_image, matching the select above, which has no such column.
                DataRow drnew = dt.NewRow();
                drnew[0] = no++;
                drnew["hide_row"] = 0;
                drnew["import_name"] = nf;
                drnew["table_type"] = "import_hanger";
                dt.Rows.Add(drnew);
            }
            dt.AcceptChanges();

            dt.DefaultView.Sort = "idx";
            return dt;
        }

        /// <summary>
        /// Same copy for HangerParts, keyed on notes and writing part_gid and component_gid; rows
        /// with no usable mapping get NULL.
        /// </summary>
        internal void applySlicHangerMappings()     // updates HangerParts with part_gid and component_gid from the map
        {
            // The final statement has no where clause, so every HangerParts row gets diameter_id
            // from the d1 of its part_gid, and NULL when part_gid matches no components_parts row;
            // it runs after the part_gid update so the new values are used.
            SqlUtils.executeNonQuery(
                "\r\n" +
                "update HangerParts\r\n" +
                "set\r\n" +
                "  part_gid = (\r\n" +
                "    select m.component_part_gid\r\n" +
                "    from map_parts m\r\n" +
                "    where m.tyl_desc = HangerParts.notes\r\n" +
                "      and m.component_part_gid is not null\r\n" +
                "      and m.component_part_gid != ''\r\n" +
                "    order by case m.owner when 'U' then 0 else 1 end\r\n" +
                "    limit 1),\r\n" +
                "  component_gid = (\r\n" +
                "    select cp.component_gid\r\n" +
                "    from map_parts m\r\n" +
                "    join components_parts cp on cp.gid = m.component_part_gid\r\n" +
                "    where m.tyl_desc = HangerParts.notes\r\n" +
                "      and m.component_part_gid is not null\r\n" +
                "      and m.component_part_gid != ''\r\n" +
                "    order by case m.owner when 'U' then 0 else 1 end\r\n" +
                "    limit 1)\r\n" +
                "where HangerParts.notes is not null\r\n" +
                "  and HangerParts.notes != '';\r\n" +
                "\r\nupdate HangerParts set diameter_id=(select d1 from components_parts where components_parts.gid=part_gid)\r\n");
            BelsaVia.log.info(BelsaVia.log.eApp.vListData, "applySlicHangerMappings: HangerParts updated");
        }
    }
}
