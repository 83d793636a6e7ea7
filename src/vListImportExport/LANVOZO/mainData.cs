/*
 * Imports a LANVOZO pipe list from an OleDb MainData table into SQLite, turns it into weld lines,
 * pieces and outlets, and writes those back out as MainData and MainHeader rows. import must run
 * before process, because process only reads lanvozo_mainData. The three build steps in process
 * run in a fixed order, since pieces join weldLines and outlets join both. During import, dt holds
 * the loaded source table and row holds the current record that the typed getters read, so setRow
 * must be called before any getter. export reads only the weld tables and then reloads dt from the
 * target connection.
 */
using LANVOZO;

using System;
using System.Collections.Generic;
using System.Windows;
using sc = vListData.SubCategory.eSubCategoryType;

namespace LANVOZO {
  internal class mainData {
    /// <summary>
    /// Staging table in the project SQLite database; buildWeldOutlets selects from it and export
    /// names it in its log messages.
    /// </summary>
    private readonly string TableName = "lanvozo_mainData";

    /// <summary>
    /// Fifteen positional placeholders, filled in order by executeInsert, so each export call must
    /// pass exactly fifteen values in this column order.
    /// </summary>
    private const string MainDataInsert = "insert into MainData (SectionId,RefNum,BreakMark,Length,Fitting,FitSizes,FitPos,   Diameter,ColorCode,PipeType,EndPrep,Coupling,CouplingEnd,NumDups,Extra1) values (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?);";
    /// <summary>
    /// Thirteen positional placeholders for the one header row per section written at the end of
    /// each line in export.
    /// </summary>
    private const string MainHeaderInsert = "insert into MainHeader (SectionId,NumDup,Coupling,CouplingEnd,Diameter,PipeType,EndPrep,ColorCode,Fitting,FittingPos,Class,Extra1,Extra2) values (?,?,?,?,?,?,?,?,?,?,?,?,?);";

    /// <summary>
    /// Filled by read; import iterates it and export's closing read replaces it.
    /// </summary>
    public System.Data.DataTable dt;
    /// <summary>
    /// Current source record; every getter below dereferences it, so it must be set through setRow
    /// first.
    /// </summary>
    private System.Data.DataRow row;

    #region INDEXERS

    /// <summary>
    /// Getters without a DBNull check cast the cell directly, so a null in SectionId, RefNum,
    /// BreakMark, Diameter, ColorCode, PipeType, EndPrep, Coupling, CouplingEnd or NumDups throws
    /// an InvalidCastException instead of returning an empty string.
    /// </summary>
    public string SectionId {
      get {
        return (string)row["SectionId"];
      }
      set {
        write("SectionId", value);
      }
    }
    public string RefNum {
      get {
        return (string)row["RefNum"];
      }
      set {
        write("RefNum", value);
      }
    }
    public string BreakMark {
      get {
        return (string)row["BreakMark"];
      }
      set {
        write("BreakMark", value);
      }
    }
    public string Length {
      get {
        // A DBNull cell becomes an empty string, which insert then treats as a zero length.
        if ( row["Length"].GetType().Name == "DBNull" ) {
          return "";
        } else {
          return (string)row["Length"];
        }
      }
      set {
        write("Length", value);
      }
    }
    public string Fitting {
      get {
        if ( row["Fitting"].GetType().Name == "DBNull" ) {
          return "";
        } else {
          return (string)row["Fitting"];
        }
      }
      set {
        write("Fitting", value);
      }
    }
    public string FitSizes {
      get {
        if ( row["FitSizes"].GetType().Name == "DBNull" ) {
          return "";
        } else {
          return (string)row["FitSizes"];
        }
      }
      set {
        write("FitSizes", value);
      }
    }
    public string FitPos {
      get {
        if ( row["FitPos"].GetType().Name == "DBNull" ) {
          return "";
        } else {
          return (string)row["FitPos"];
        }
      }
      set {
        write("FitPos", value);
      }
    }
    public string Diameter {
      get {
        return (string)row["Diameter"];
      }
      set {
        write("Diameter", value);
      }
    }
    public string ColorCode {
      get {
        return (string)row["ColorCode"];
      }
      set {
        write("ColorCode", value);
      }
    }
    public string PipeType {
      get {
        return (string)row["PipeType"];
      }
      set {
        write("PipeType", value);
      }
    }
    public string EndPrep {
      get {
        return (string)row["EndPrep"];
      }
      set {
        write("EndPrep", value);
      }
    }
    public string Coupling {
      get {
        return (string)row["Coupling"];
      }
      set {
        write("Coupling", value);
      }
    }
    public string CouplingEnd {
      get {
        return (string)row["CouplingEnd"];
      }
      set {
        write("CouplingEnd", value);
      }
    }
    public string NumDups {
      get {
        return (string)row["NumDups"];
      }
      set {
        write("NumDups", value);
      }
    }
    public string Extra1 {
      get {
        if ( row["Extra1"].GetType().Name == "DBNull" ) {
          return "";
        } else {
          return (string)row["Extra1"];
        }
      }
      set {
        write("Extra1", value);
      }
    }
    private int pieceCount { get; set; }
    #endregion INDEXERS

    /// <summary>
    /// Every setter routes here and always throws, so the properties can only be read.
    /// </summary>
    private void write(string index, object newVal) {
      throw new Exception("main data write not allowed");
    }

    /// <summary>
    /// The row is used as given; the getters see whatever DataRow was last passed in.
    /// </summary>
    public void setRow(System.Data.DataRow r) {
      row = r;
    }
    #region "read/write"
    /// <summary>
    /// Loads the whole MainData table into dt. The ordering by section and reference number
    /// matters, because import numbers pieces in the order the rows arrive.
    /// </summary>
    public void read(System.Data.OleDb.OleDbConnection conn) {
      using ( System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand() ) {
        cmd.Connection = conn;
        cmd.CommandText = "Select * from MainData order by sectionId,refnum";
        System.Data.OleDb.OleDbDataReader rdr = cmd.ExecuteReader();

        dt = new System.Data.DataTable();
        dt.Load(rdr);
      }
    }
    /// <summary>
    /// Copies every source row into lanvozo_mainData and gives it a piece number and an outlet
    /// number; the return value is always 0 when nothing throws.
    /// </summary>
    public int import(System.Data.OleDb.OleDbConnection conn) {
      read(conn);
      // Holds the current piece number for each section id, raised by one at each break row after
      // the first.
      Dictionary<string, int> sectionList = new Dictionary<string, int>();
      Dictionary<string, int> pieceList = new Dictionary<string, int>();
      // All rows go in one transaction on the project connection; an insert that throws ends
      // the import with nothing committed.
      using ( var transaction = vListData.table.vListPojectSqlConnection.BeginTransaction() ) {
        // Example for section A with break marks X, blank, X, blank: rows 1 and 2 get piece 1 and
        // rows 3 and 4 get piece 2.
        foreach ( System.Data.DataRow dr in dt.Rows ) {
          setRow(dr);
          // if the break_mark is 'X' or this section_id is not in the list
          // then start a new piece, a new section id starts at 1
          try {
            // The first row of a section always opens piece 1, even when its break mark is not X,
            // so a section never lacks a current piece.
            if ( BreakMark == "X" || !sectionList.ContainsKey(SectionId) ) {
              if ( sectionList.ContainsKey(SectionId) ) {
                sectionList[SectionId]++;
              } else {
                sectionList[SectionId] = 1;
                pieceList[SectionId] = 1;
              }
            }
            // The counter for keys such as "A-2" only counts rows per piece; the value written to
            // the database is sectionList[SectionId].
            string pieceKey = SectionId + '-' + sectionList[SectionId];
            if ( pieceList.ContainsKey(pieceKey) ) {
              pieceList[pieceKey]++;
            } else {
              pieceList[pieceKey] = 1;
            }
          } catch {
          }

          int outletId;
          // The outlet id is RefNum minus one, so "0003" becomes outlet 2. An unparsable RefNum
          // leaves 0 and gives -1.
          int.TryParse((string)dr["RefNum"], out outletId);
          // Fitting and FitSizes are trimmed here; the other fields are trimmed or defaulted
          // inside insert.
          insert(SectionId, sectionList[SectionId], outletId - 1, RefNum, BreakMark, Length, Fitting.Trim(), FitSizes.Trim(), FitPos, Diameter, ColorCode, PipeType, EndPrep, Coupling, CouplingEnd, NumDups, Extra1);
        }
        // Reached only if no insert threw, so a failure leaves none of the rows committed.
        transaction.Commit();
      }
      return (0);
    }
    #endregion
    #region process
    /// <summary>
    /// Rebuilds the weld tables from the staging table. Each build deletes its own table first, so
    /// calling this again replaces the earlier result.
    /// </summary>
    public int process() {
      ZenbeRel.res.waitCursor();
      buildWeldLines();
      buildWeldPieces();
      buildWeldOutlets();

      ZenbeRel.res.normalCursor();
      return (0);
    }

    /// <summary>
    /// Writes one source row into lanvozo_mainData; a failure is passed on to the import.
    /// </summary>
    internal void insert(string sectionId, int piece_id, int outlet_id, string refNum, string breakMark, string length, string fitting, string fitSizes, string fitPos, string diameter, string colorCode, string pipeType, string endPrep, string coupling, string couplingEnd, string numDups, string extra1) {
      // Normalises the section id, length and diameter before binding, so every staging row has a
      // section, a numeric length and a non-zero diameter.
      try {
        using ( var cmd = new System.Data.SQLite.SQLiteCommand(vListData.table.vListPojectSqlConnection) ) {
          string comStr =
            "Insert into lanvozo_mainData" +
            "        (section_id,piece_id,outlet_id, ref_num, break_mark, length, fitting, fitting_sizes, fitting_pos,  color_code, pipe_type, end_prep, coupling, coupling_end, num_dups, extra1,length,length_raw,length_str, diameter, diameter_raw,diameter_str" +
            ") values (:section_id,:piece_id,:outlet_id, :ref_num, :break_mark, :length, :fitting, :fitting_sizes, :fitting_pos, :color_code, :pipe_type, :end_prep, :coupling, :coupling_end, :num_dups, :extra1,:length,:length_raw,:length_str, :diameter, :diameter_raw, :diameter_str);";

          // A section id that is blank after trimming is stored as "UNKNOWN", so those rows still
          // group into one weld line.
          sectionId = sectionId.Trim();
          if ( sectionId == "" ) {
            sectionId = "UNKNOWN";
          }

          // The parsed length is stored as a number together with a formatted string and the raw
          // text, all three as separate columns.
          var dLen = vListUtils.convert.feetStringToDouble(length);
          var strLen = vListUtils.convert.DoubleToFeetString(dLen);
          // A zero length, including one parsed from an empty cell, blanks both strings, so such
          // rows carry 0 with no text.
          if ( dLen == 0 ) {
            strLen = "";
            length = "";
            dLen = 0;
          }

          // get decimal 
          var dDia = vListUtils.convert.feetStringToDouble(diameter);
          var strDia1 = vListUtils.convert.DoubleToInchesString(dDia);          //2.5
          var strDia2 = vListUtils.convert.DoubleToInchesStringSingleChar(dDia);//2 1/2"
          // A diameter that parses to 0 is replaced by .25 in the number, the decimal string and
          // the raw text. The single-character string keeps the value computed from 0.
          if ( dDia == 0 ) {
            strDia1 = ".25";
            dDia = .25d;
            diameter = ".25";
          }

          // Named parameters match the ":name" markers in comStr; a blank pipe type is stored as
          // "?" and the colour code is trimmed.
          cmd.Parameters.Add("section_id", System.Data.DbType.String).Value = sectionId.Trim();
          cmd.Parameters.Add("ref_num", System.Data.DbType.String).Value = refNum;
          cmd.Parameters.Add("break_mark", System.Data.DbType.String).Value = breakMark;
          cmd.Parameters.Add("length", System.Data.DbType.Double).Value = dLen;
          cmd.Parameters.Add("length_str", System.Data.DbType.String).Value = strLen;
          cmd.Parameters.Add("length_raw", System.Data.DbType.String).Value = length;
          cmd.Parameters.Add("fitting", System.Data.DbType.String).Value = fitting;
          cmd.Parameters.Add("fitting_sizes", System.Data.DbType.String).Value = fitSizes;
          cmd.Parameters.Add("fitting_pos", System.Data.DbType.String).Value = fitPos;
          cmd.Parameters.Add("diameter", System.Data.DbType.String).Value = dDia;
          cmd.Parameters.Add("diameter_str", System.Data.DbType.String).Value = strDia1;
          cmd.Parameters.Add("diameter_raw", System.Data.DbType.String).Value = diameter;
          cmd.Parameters.Add("color_code", System.Data.DbType.String).Value = colorCode.Trim();
          cmd.Parameters.Add("pipe_type", System.Data.DbType.String).Value = pipeType != "" ? pipeType : "?";
          cmd.Parameters.Add("end_prep", System.Data.DbType.String).Value = endPrep;
          cmd.Parameters.Add("coupling", System.Data.DbType.String).Value = coupling;
          cmd.Parameters.Add("coupling_end", System.Data.DbType.String).Value = couplingEnd;
          cmd.Parameters.Add("num_dups", System.Data.DbType.String).Value = numDups;
          cmd.Parameters.Add("extra1", System.Data.DbType.String).Value = extra1;
          cmd.Parameters.Add("piece_number", System.Data.DbType.String).Value = pieceCount;
          cmd.Parameters.Add("piece_id", System.Data.DbType.String).Value = piece_id;
          cmd.Parameters.Add("outlet_id", System.Data.DbType.String).Value = outlet_id;
          cmd.CommandText = comStr;
          cmd.ExecuteNonQuery();
        }
      } catch {
        // Rethrows unchanged, so import's transaction is never committed.
        throw;
      }
    }

    /// <summary>
    /// One weld line per distinct section id. num_dups is a bare column in a grouped SQLite query,
    /// so qty comes from one row of the group.
    /// </summary>
    internal void buildWeldLines() {
      try {
        // The delete and insert run in one call, so the table is emptied before it is refilled.
        vListData.SqlUtils.executeNonQuery(
            "delete  from weldLines;" +
            "insert into weldLines (line_name, qty,gid) " +
            "  select section_id,  num_dups," + vListData.SqlUtils.SqlGid +
            " from lanvozo_mainData as w " +
            " group by section_id;"
        );
      } catch ( Exception ex ) {
        BelsaVia.log.fatal(BelsaVia.log.eApp.Pipe, "Pipe buildWeldLines() error:" + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Only break rows (break_mark 'X') become pieces, named section-piece, for example "A-2".
    /// </summary>
    internal void buildWeldPieces() {
      try {
        // The inner joins drop any break row whose section has no weld line or whose diameter has
        // no sizes2 row with an equal imperial_val. The pipe type gid is first taken from a 'U'
        // map entry, and a 'V' entry fills only pieces still null, so 'U' entries take precedence.
        vListData.SqlUtils.executeNonQuery(
            "delete  from weldPieces; insert into weldPieces " +
            " (piece_name,piece_id, diameter_id,end_prep,line_gid,color_name,section_id,pipe_type,length,gid) " +
            "  select w.section_id||'-'||w.piece_id as piece_name,w.piece_id,s.Id as diameter_id, w.end_prep,pw.gid ,color_code,section_id,w.pipe_type,w.length," + vListData.SqlUtils.SqlGid +
            "   from lanvozo_mainData as w " +
            "join weldLines as pw on w.section_id=pw.line_name  " +
               "  join sizes2 s on s.imperial_val=w.diameter " +
            " where w.break_mark='X'; " +
            "update weldPieces set pipe_type_gid =( select component_gid from map_pipeType " +
            " where map_pipeType.pipe_type=weldPieces.pipe_type and map_pipeType.owner='U' and import_type='lanvozo'); " +
            "update weldPieces set pipe_type_gid =( select component_gid from map_pipeType " +
            " where map_pipeType.pipe_type=weldPieces.pipe_type and map_pipeType.owner='V'" +
            " and import_type='lanvozo' " +
            " ) where pipe_type_gid is null;" +
           ""
        );
      } catch ( Exception ex ) {
        BelsaVia.log.fatal(BelsaVia.log.eApp.Pipe, "Pipe buildWeldPieces() error:" + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Turns non-break rows into outlets, maps each one to a component part, then computes run and
    /// center lengths per piece and applies the drill diameter matches.
    /// </summary>
    internal void buildWeldOutlets() {
      try {
        // build Dictionary of all the drilled outlets. Precreated holes where the fabricator
        Dictionary<string, GidGid> drillDiameters = buildDiametersGidGid();
        // Each outlet is named section-piece.outlet. The nobull copy of the size/class name has
        // bull names rewritten to tee names, for example "BULL HEAD" to "RED. TEE", so that it can
        // match a map_parts size and class name.
        vListData.SqlUtils.executeNonQuery(
           "delete  from weldOutLets;" +
            "insert into weldOutLets " +
            " (section_id,name,piece_id,outlet_id,fitting_pos,run_length,weld_piece_gid,import_size_class_name,import_size_class_name_nobull, gid)\n" +
            "   select w.section_id,w.section_id||'-'||w.piece_id||'.'||w.outlet_id  as name,w.piece_id,w.outlet_id,w.fitting_pos,\n" +
            "   w.length,pl.gid as weld_piece_gid,w.fitting_sizes||' '||w.fitting,w.fitting_sizes||' '||w.fitting," +
            vListData.SqlUtils.SqlGid + " as gid\n" +
            "     from " + TableName + " as w \n" +
            " join weldLines as pw on w.section_id=pw.line_name " +
            "          join weldPieces as pl on w.section_id=pl.section_id and w.piece_id=pl.piece_id " +
            "       where w.break_mark is not 'X';\n" +
            " update weldoutlets set import_size_class_name_nobull=replace(import_size_class_name_nobull,'BULL HEAD','RED. TEE') where import_size_class_name_nobull like '%BULL HEAD%';\n" +
            " update weldoutlets set import_size_class_name_nobull=replace(import_size_class_name_nobull,'BULL HD.','TEE') where import_size_class_name_nobull like '%BULL HD.%'\n" +
            ";update weldOutlets set component_part_gid= mp.component_part_gid " +
            "     from (select component_part_gid,size||' '||class_name as size_class_name from  map_parts) as mp  " +
            "       where  weldOutlets.import_size_class_name_nobull= mp.size_class_name;\n " +
                        ""
        );

        // Fills component_gid from the component part chosen in the previous step; outlets without
        // a part keep a null component.
        vListData.SqlUtils.executeNonQuery(
         "update weldOutlets set component_gid = cc.component_gid " +
         " from\n" +
         "   (select cp.component_gid, w.component_part_gid, cp.gid" +
         " from components_parts cp \n" +
         "     join weldoutlets w on cp.gid = w.component_part_gid ) cc \n" +
         "      where cc.component_part_gid = weldOutlets.component_part_gid;\n"
       );

        // The order of these updates matters: 'Y' is set first, 'B' overrides it for bull names,
        // and 'N' then overrides both for pipe and bull-head component types and for tapestub or
        // victaulic subcategories.
        vListData.SqlUtils.executeNonQuery(
          "update weldoutlets set component_gid='" + configNameSpace.config_vList.ODINoFitting + "', component_part_gid='" + configNameSpace.config_vList.ODINoFittingPart + "',fitting_pos=0 where import_size_class_name like'%NO FITTING%' ;\n" +
          "update weldoutlets set component_gid='" + configNameSpace.config_vList.ODIDoNotFab + "', component_part_gid='" + configNameSpace.config_vList.ODIDoNotFabPart + "',fitting_pos=0 where import_size_class_name like'%ID PIECE HOLDER%' ;" +
          "update weldoutlets set make_on = 'Y'  where component_part_gid   in (select cp.gid from components_parts cp join components c on c.gid=cp.component_gid); " +   // defauls for all outlets are 'Y' - the fitting is created
          "update weldoutlets set make_on='B' where import_size_class_name LIKE '%BULL%' ;" +  // all bull head and primary bulls are make_on='B'
          "update weldoutlets set make_on='N'   where gid in (select wo.gid from weldoutlets wo     join components c on c.gid=wo.component_gid     left join subcategory sc on sc.gid=c.subcategory_gid     where c.component_type in ('" + ((long)configNameSpace.eItemType.ePipe).ToString() + "','" + ((long)configNameSpace.eItemType.eBullHead).ToString() + "')        or sc.type_code in ('" + sc.TapestubFitting.ToString() + "','" + sc.VictaulicFitting.ToString() + "'));"  //all primary bulls are handled by the pipe mechines therefore a fitting creation is not desired
        );

        // The ordering by section, piece and outlet is required by the running length loop below.
        string sql =
          "select wo.gid,weld_piece_gid,center_length,run_length,outlet_id, wo.import_size_class_name_nobull, wo.import_size_class_name,component_gid,component_gid, wl.line_name||'.'||wp.piece_id||'.'||wo.outlet_id as line_name,wp.line_gid " +
          "  from weldOutlets wo " +
          "  join weldPieces wp on wp.gid=wo.weld_piece_gid " +
          "  join weldLines wl on wl.gid=wp.line_gid " +
          "  order by wo.section_id,wo.piece_id,wo.outlet_id " +
         "";

        // Example with InputByCenter 0 and source lengths 10, 5 and 3 in one piece: run lengths
        // are 10, 15 and 18, center lengths 10, 5 and 3. With InputByCenter not 0, source values
        // 10, 15 and 18 give the same results.
        double runLen = 0;  // will exported  - is always the end of the previous outlet
        double centerLength = 0;  // will exported  - distance from the previous outlet
        double prevCenterLength = 0;  // This value is always are the center line of the previous outlet
        string pieceId = "";
        // Read before the transaction opens; the loop below uses only these values.
        System.Data.DataTable dt = vListData.SqlUtils.read(sql);
        // The per-outlet updates and the final clean-up commit together.
        using ( var transaction = vListData.table.vListPojectSqlConnection.BeginTransaction() ) {
          foreach ( System.Data.DataRow dT in dt.Rows ) {
            var centerLen = (double)dT["run_length"];
            var outletId = (long)dT["outlet_id"];
            var gid = (string)dT["gid"];
            var pieceGid = (string)dT["weld_piece_gid"];
            // A new piece gid resets the accumulator, so lengths restart at each piece.
            if ( pieceGid != pieceId ) {
              prevCenterLength = 0;
            }
            pieceId = pieceGid;

            // 0 means source lengths are gaps between consecutive outlets, so they are summed into
            // run lengths.
            if ( vListData.table.project.InputByCenter == 0 ) {
              centerLength = centerLen;
              runLen = prevCenterLength + centerLen;  // next centerlen
              prevCenterLength = runLen;
            } else {
              // Otherwise source lengths are already positions along the piece, and the gap to the
              // previous outlet is derived.
              runLen = centerLen;  // next centerlen
              centerLength = runLen - prevCenterLength;
              prevCenterLength = runLen;
            }
            // Invariant culture keeps a '.' decimal separator whatever the machine locale is.
            vListData.SqlUtils.executeNonQuery("update weldOutLets" +
              " set run_length='" + runLen.ToString(System.Globalization.CultureInfo.InvariantCulture) + "', center_length='" + centerLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + "' where gid='" + gid + "';"
              );

            // build drilled outlets
            string nameNoBull = (string)dT["import_size_class_name_nobull"];
            // name = yyy "DRILL" #.##"
            if ( nameNoBull.IndexOf("DRILL") > 0 ) {
              // The IndexOf test above skips names that start with "DRILL" or lack it.
              var d = getDiameter(nameNoBull);
              // A drill outlet with a matching diameter gets the drill component, replacing
              // whatever map_parts matched earlier.
              if ( drillDiameters.ContainsKey(d) ) {
                vListData.SqlUtils.executeNonQuery(
                  "update weldOutLets set component_gid='" + drillDiameters[d].ComponentGid +
                  "',component_part_gid ='" + drillDiameters[d].ComponentPartGid +
                  "' where gid='" + gid + "';"
                );
              } else {
                // An unmatched drill diameter is only logged, and the outlet keeps its earlier
                // mapping.
                vListData.table.messages.log(vListData.Messages.eNumber.eNoFittingsFound, "fitting", "weldPieces", dT);
              }
            }
          }
          // Nulls become empty strings, which getFittings and the notes test compare against. Each
          // piece length is then set to its furthest outlet run length.
          vListData.SqlUtils.executeNonQuery(
            "update weldoutlets set component_gid= '' where component_gid is null; update weldoutlets set component_part_gid= '' where component_part_gid is null;" +
            "update weldoutlets set notes='Import name:'||import_size_class_name_nobull where component_part_gid='';" +
            "update WeldPieces set length = (select max(run_length) from WeldOutLets where weld_piece_gid = WeldPieces.gid);"

        );
          transaction.Commit();
        }

      } catch ( Exception ex ) {
        BelsaVia.log.fatal(BelsaVia.log.eApp.Pipe, "Pipe buildWeldOutlets() error:" + ex.Message);
        throw;
      }
    }

    // used only for drilled holes, they are already fabricated on the pipe
    // builds a dictionary for the diameter to the gids,
    // example
    //   "025x030 ONEHOL DRILL 0.30" is key "0.30"
    //   "0.30 DRILL " is also valid for the key

    // diameter is in decimal format
    private Dictionary<string, GidGid> buildDiametersGidGid() {
      // Maps each drill diameter key to the component and part gids of one DRILL map entry.
      Dictionary<string, GidGid> dict = new Dictionary<string, GidGid>();

      // build a dictionary of all the drill fittings
      // then find the diamters
      string sql = "select class_name,component_gid, component_part_gid from map_parts join components_parts cp on cp.gid=component_part_gid where class_name LIKE '%DRILL%'; ";
      // Only map_parts rows whose class name contains DRILL and that have a components_parts row
      // are read.
      System.Data.DataTable dt = vListData.SqlUtils.read(sql);
      foreach ( System.Data.DataRow dR in dt.Rows ) {
        string name = dR[0].ToString();
        string d = getDiameter(name);
        // When two entries give the same key, the first row read wins.
        if ( !dict.ContainsKey(d) ) {
          dict.Add(d, new GidGid(dR[1].ToString(), dR[2].ToString()));
        }
      }
      return dict;
    }

    /// <summary>
    /// get the number of the hole from the Drill Fitting name as a sting
    /// </summary>
    /// <param name="fittingName"></param>
    /// <returns></returns>
    private string getDiameter(string fittingName) {
      // example 
      // "025x030 ONEHOL DRILL 0.30"
      //           "0.30 DRILL "
      var tStr = fittingName.Replace("ONE", "").Replace("HOLE", "").Replace("HOLE", "").Replace("HOL", "").Replace("  ", "").Replace("  ", "").Replace("  ", "").Replace("  ", "");

      // Trace for "025x030 ONEHOL DRILL 0.30": the removals leave "025x030DRILL 0.30", with "x" at
      // 3 and "DRILL" at 7.
      int ex = tStr.IndexOf("x");
      int idx = tStr.IndexOf("DRILL");

      string s;
      // Sizes before DRILL: the text between "x" and "DRILL" is taken, which gives "030" in the
      // trace above.
      if ( ex > 0 && ex < idx ) {
        // The length idx - ex - 1 excludes both the "x" and the "D" of DRILL.
        s = tStr.Substring(ex + 1, idx - ex - 1);
      } else if ( idx > 0 && tStr.Substring(idx + 5).Trim() == "" ) {
        // Nothing after DRILL: the leading text is taken, so "0.30 DRILL " gives "0.30".
        s = tStr.Substring(0, idx);
      } else {
        // Assumes one character follows "DRILL" before the diameter.
        s = tStr.Substring(idx + 6);
      }

      // An upper-case X is removed and the result trimmed before conversion, so the key is
      // formatted the same way for map entries and outlet names.
      s = s.Replace("X", "").Trim();
      s = vListUtils.convert.oneToThreeCharAny(s);
      return s;
    }

    #endregion process

    #region export
    /// <summary>
    /// Writes each weld line as one or more MainData rows followed by one MainHeader row. Returns 1
    /// after logging any exception and 0 on success.
    /// </summary>
    internal int export(System.Data.OleDb.OleDbConnection conn) {
      BelsaVia.log.info(BelsaVia.log.eApp.Pipe, "Start export table:" + TableName);
      try {
        string sql;
        Dictionary<string, int> lineNumDict = new Dictionary<string, int>();
        List<string> mainHeader = new List<string>();
        // Lines are ordered by name, so the sections are written in sorted order.
        sql = "select wl.* , wl.gid as line_gid from weldLines wl  order by line_name";
        var dt = vListData.SqlUtils.read(sql);

        // Progress is reported every 50 lines, counting from 0.
        long rCount = dt.Rows.Count;
        long cInc = 50;
        using ( System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand() ) {
          cmd.CommandType = System.Data.CommandType.Text;
          cmd.Connection = conn;
          int count = 0;
          foreach ( System.Data.DataRow dr in dt.Rows ) {
            if ( count % cInc == 0 ) { // 
              lanvozo.progressHandler("Exporting Weld line " + (count).ToString() + " " + rCount.ToString());
            }
            count++;
            // The line name is padded or cut to 10 characters and used as the section key for both
            // RefNum counting and headers.
            string section = vListData.ComponentCommon.fixedLength((string)dr["line_name"], 10);
            string length = "";
            string fitSizes = "";
            string fitting = "";
            string fitClass = " ";
            string fitPos = "";
            string diameter = "";
            string colorCode = "";
            string pipeType = "";
            string endPrep = "";
            string coupling = "";
            string CoupEnd = "";
            // Quantity from buildWeldLines, written with each row as Dups.
            long Dups = (long)dr["qty"];
            string sDups = Dups.ToString();
            string ex1 = "";
            string ex2 = "";

            // loop through the pieces
            sql = "select *, imperial_desc  as diameter from weldPieces " +
              " left join sizes2 on sizes2.id=diameter_id " +
              "left join weldlines wl on wl.gid=weldPieces.line_gid " +
              " where line_gid='" + (string)dr["gid"] + "'" +
              "order by wl.line_name,weldpieces.line_gid,weldpieces.piece_id;";
            // Pieces of this line in piece order, with diameter taken from sizes2.imperial_desc.
            var dw = vListData.SqlUtils.read(sql);
            sql = "";

            // RefNum counts from 1 per section and runs across all pieces and outlets of the
            // section.
            if ( !lineNumDict.ContainsKey(section) ) {
              lineNumDict[section] = 1;
            }

            // The diameter, end prep, colour and pipe type set here stay in the variables after
            // the loop and feed the header row.
            foreach ( System.Data.DataRow drw in dw.Rows ) {
              // used all the time
              diameter = (string)drw["diameter"];
              endPrep = (string)drw["end_prep"];
              colorCode = ((string)drw["color_name"]).Trim();
              // A blank colour is written as "NONE".
              colorCode = string.IsNullOrEmpty(colorCode) ? "NONE" : colorCode;//Trim empty space
              pipeType = (string)drw["pipe_type"];

              // Outlets of this piece in outlet order, with the component type and subcategory
              // export class joined in for getFittings.
              var ds = vListData.SqlUtils.read("select *,'weldPieces' as table_name, wp.piece_name as line_name, wp.line_gid as line_gid, sc.export_class,c.component_type  from weldOutlets " +
                " join weldPieces wp on wp.gid=weld_piece_gid " +
                " join weldLines wl on wl.gid=wp.line_gid " +
                 "left join components c on c.gid=component_gid " +
                 "left join subcategory sc on sc.gid=c.subcategory_gid " +
              " where weld_piece_gid='" + (string)drw["gid"] + "' order by weldoutlets.outlet_id;");

              // A piece with no outlets writes no rows at all, not even its break row.
              if ( ds.Rows.Count > 0 ) {
                // the last outlet of each piece gives the piece length
                System.Data.DataRow lastOutletRow = ds.Rows[ds.Rows.Count - 1];
                coupling = "NO FITTING";
                // The coupling end is the last character of the end prep; an empty end prep gives
                // an empty coupling end.
                CoupEnd = endPrep.Length > 0 ? endPrep.Substring(endPrep.Length - 1, 1) : "";
                // The last outlet's run length is the piece length written on the break row.
                string pieceLength = getLength((double)lastOutletRow["run_length"]);
                sql = "";
                bool firstOutlet = true;

                // for each weldOutlet
                foreach ( System.Data.DataRow dsr in ds.Rows ) {
                  var fitGid = dsr["component_part_gid"].ToString();
                  // The same InputByCenter setting as during processing: 1 exports positions,
                  // otherwise gaps to the previous outlet.
                  length = mainData.getLength((double)dsr[vListData.table.project.InputByCenter == 1 ? "run_length" : "center_length"]);

                  // A blank or -1 fitting position is written as "0".
                  fitPos = (string)dsr["fitting_pos"];
                  fitPos = fitPos == "" ? "0" : fitPos; // insure not cell blank  replaced with "0'
                  fitPos = fitPos == "-1" ? "0" : fitPos;  // -1 is not allowed on import

                  // Fills fitSizes and fitting for this outlet; an empty result is logged below
                  // but the row is still written.
                  getFittings(dsr, diameter, out fitSizes, out fitting);

                  // The log call receives the line row dr, not the outlet row.
                  if ( fitting == "" || fitSizes == "" ) { // can not build fitting without material and/or size then 
                    vListData.table.messages.log(vListData.Messages.eNumber.eNoFittingExport, "fitting", (dr.Table.ToString() == "weldlines" ? "weldPieces" : "threadPieces"), dr);
                  }

                  // Example: piece 1 with two outlets writes RefNum 0001 for the break row and
                  // 0002 and 0003 for the outlets; piece 2 starts at 0004.
                  if ( firstOutlet ) { // the piece row is written before its first outlet
                    firstOutlet = false;
                    executeInsert(cmd, MainDataInsert,
                      vListData.ComponentCommon.fixedLength(section, 10),                                            // SectionId
                      lineNumDict[section].ToString("D4"),                                                           // RefNum
                      "X",                                                                                           // BreakMark
                      vListData.ComponentCommon.fixedLength(pieceLength, 20),                                        // Length
                      " ",                                                                                           // Fitting
                      vListData.ComponentCommon.fixedLength(section, 10) + "." + ((long)drw["piece_id"]).ToString(), // FitSizes
                      "",                                                                                            // FitPos
                      vListData.ComponentCommon.fixedLength(diameter, 3),                                            // Diameter
                      vListData.ComponentCommon.fixedLength(colorCode, 8),                                           // ColorCode
                      vListData.ComponentCommon.fixedLength(pipeType, 8),                                            // PipeType
                      vListData.ComponentCommon.fixedLength(endPrep, 2),                                             // EndPrep
                      vListData.ComponentCommon.fixedLength(coupling, 16),                                           // Coupling
                      vListData.ComponentCommon.fixedLength(CoupEnd, 1),                                             // CoupEnd
                      vListData.ComponentCommon.fixedLength(sDups, 4),                                               // Dups
                      ex1);
                    // The break row takes its own RefNum, so the first outlet follows it.
                    lineNumDict[section]++;
                  }

                  //-------################--build main------------------------
                  sql = MainDataInsert;
                  // Outlet rows leave BreakMark blank and reuse the piece's diameter, colour,
                  // type, end prep and coupling.
                  executeInsert(cmd, sql,
                    vListData.ComponentCommon.fixedLength(section, 10),    // SectionId
                    lineNumDict[section].ToString("D4"),                   // RefNum
                    " ",                                                   // BreakMark
                    vListData.ComponentCommon.fixedLength(length, 20),     // Length
                    vListData.ComponentCommon.fixedLength(fitting, 16),    // Fitting
                    vListData.ComponentCommon.fixedLength(fitSizes, 25),   // FitSizes
                    vListData.ComponentCommon.fixedLength(fitPos, 2),      // FitPos
                    vListData.ComponentCommon.fixedLength(diameter, 3),    // Diameter
                    vListData.ComponentCommon.fixedLength(colorCode, 8),   // ColorCode
                    vListData.ComponentCommon.fixedLength(pipeType, 8),    // PipeType
                    vListData.ComponentCommon.fixedLength(endPrep, 2),     // EndPrep
                    vListData.ComponentCommon.fixedLength(coupling, 16),   // Coupling
                    vListData.ComponentCommon.fixedLength(CoupEnd, 1),     // CoupEnd
                    vListData.ComponentCommon.fixedLength(sDups, 4),       // Dups
                    ex1);
                  // Incremented once per written row.
                  lineNumDict[section]++;
                }
              }
            }

            // One header per section, written after all of its rows. The values come from the last
            // piece and outlet written for that line, or stay blank when it had none.
            if ( !mainHeader.Contains(section) ) {
              mainHeader.Add(section);
              // MAIN HEADER
              sql = MainHeaderInsert;
              // The header uses a 5-character diameter, while the MainData rows use 3 characters.
              executeInsert(cmd, sql,
                vListData.ComponentCommon.fixedLength(section, 10),    // SectionId
                vListData.ComponentCommon.fixedLength(sDups, 4),       // Qty
                vListData.ComponentCommon.fixedLength(coupling, 16),   // Coupling
                vListData.ComponentCommon.fixedLength(CoupEnd, 1),     // CouplingEnd
                vListData.ComponentCommon.fixedLength(diameter, 5),    // Diameter
                vListData.ComponentCommon.fixedLength(pipeType, 8),    // PipeType
                vListData.ComponentCommon.fixedLength(endPrep, 2),     // EndPrep
                vListData.ComponentCommon.fixedLength(colorCode, 8),   // ColorCode
                vListData.ComponentCommon.fixedLength(fitting, 16),    // Fitting
                vListData.ComponentCommon.fixedLength(fitPos, 2),      // FittingPos
                vListData.ComponentCommon.fixedLength(fitClass, 6),    // Class
                ex1,
                ex2);
            }
          }
        }
        // read back the mainData for completeness
        read(conn);
      } catch ( Exception ex ) {

        // Failing rows are not rolled back here; the method just logs and reports 1.
        BelsaVia.log.fatal(BelsaVia.log.eApp.Pipe, "Failed export table:" + TableName + " error=" + ex.Message);
        return (1);
      }
      BelsaVia.log.info(BelsaVia.log.eApp.Pipe, "End  export table:" + TableName);
      return (0);
    }

    /// <summary>
    /// Parameters are positional, so the order of values must match the placeholders in sql; the
    /// command is reused across calls.
    /// </summary>
    private static void executeInsert(System.Data.OleDb.OleDbCommand cmd, string sql, params string[] values) {
      cmd.CommandText = sql;
      // Clearing drops the previous row's values before the new ones are bound.
      cmd.Parameters.Clear();
      foreach ( string val in values ) {
        cmd.Parameters.AddWithValue("?", val);
      }
      cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Formats a length in feet for LANVOZO text columns.
    /// </summary>
    public static string getLength(double lenIn) {
      return vListUtils.convert.DoubleToLANVOZOLengthString(lenIn);
    }
    /// <summary>
    /// Chooses the exported fitting name and sizes for one outlet row. The checks run in order and
    /// the first match returns, so the special components override the map_parts lookup.
    /// </summary>
    public static void getFittings(System.Data.DataRow dr, string diameter, out string fitSizes, out string fitting) {
      // The no-fitting and do-not-fab components export the names that buildWeldOutlets recognised
      // during processing, with the pipe diameter as sizes.
      if ( configNameSpace.config_vList.isNoFitting((string)dr["component_gid"]) ) {
        // do not fab
        fitting = "NO FITTING";
        fitSizes = diameter;
        return;
      }
      // do not fab blocker
      if ( configNameSpace.config_vList.isDoNotFab((string)dr["component_gid"]) ) {
        // do not fab
        fitting = "ID PIECE HOLDER";
        fitSizes = diameter;
        return;
      }

      // This one component gid exports a fixed fitting name with the pipe diameter followed by " x
      // 3/8".
      if ( (string)dr["component_gid"] == "fd300935-7ba6-4eda-b7c4-ba7dd1ac7f3f" ) {
        fitting = "WELD  ATR";
        fitSizes = diameter + " x 3/8";
        return;
      }

      // An empty part gid is only warned about; the lookup below still runs with it.
      if ( (string)dr["component_part_gid"] == "" ) {
        BelsaVia.log.warn(BelsaVia.log.eApp.Pipe, "component_part_gid");
      }
      string gid = (string)dr["component_part_gid"];

      // An empty fitting name from the lookup returns at once with whatever sizes it gave.
      vListData.table.mapParts.getFittingClassName(gid, out fitSizes, out fitting);

      // did we get a fitting
      if ( fitting == "" ) {
        return;
      }

      // A pipe component takes the pipe's own diameter instead of the mapped sizes.
      if ( (long)dr["component_type"] == (long)configNameSpace.eItemType.ePipe ) {
        // a pipe is not a fitting, pass on diameter for fitSizes
        fitSizes = diameter;
        return;
      }


      // The double space must match the mapped name exactly.
      if ( fitting.Contains("WELD  SLIP") ) {
        fitSizes = diameter;
        return;
      }

      // Bull outlets turn tee names back into bull names, reversing the import rewrite.
      if ( dr["make_on"].ToString() == "B" ) {
        // "RED. TEE" is replaced first, so a reducing tee becomes "BULL HEAD" and is not caught
        // again by the plain "TEE" replacement.
        fitting = fitting.Replace("RED. TEE", "BULL HEAD").Replace("TEE", "BULL HD.");
      }
    }
    #endregion

    /// <summary>
    /// Pair of component and component part gids stored per drill diameter by buildDiametersGidGid.
    /// </summary>
    private class GidGid {
      public GidGid(string componentGid, string componentPartGid) {
        ComponentGid = componentGid;
        ComponentPartGid = componentPartGid;
      }
      public string ComponentGid { get; set; }
      public string ComponentPartGid { get; set; }
    }
  }
}
