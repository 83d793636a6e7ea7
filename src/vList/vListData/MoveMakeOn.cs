/*
 * Moves made-on fittings into LooseParts: on weld outlets and on thread pieces, flagged Y or B,
 * the fitting is copied to a new loose part row and the source is reset. Each method reads its
 * candidates, then builds one SQL batch wrapped in begin transaction and commit and runs it with a
 * single executeNonQuery. Every insert and update in the batch is also registered with the undo
 * manager under one shared transaction id, paired with a statement that reverses it. After the
 * batch runs, the matching line validation runs and the utility event fires. Each method returns
 * the quantity moved, or 0 when nothing qualifies or an exception is caught.
 */
using System;
using System.Data;

namespace vListData
{
	internal class MoveMakeOn : UtilityFunctions
	{
		/// <summary>
		/// Each qualifying outlet becomes one LooseParts row whose qty is the line's qty, and the
		/// outlet is switched to the ODINoFitting component and part with fitting_pos '0' and
		/// make_on 'N'; the return value is the sum of those line quantities.
		/// </summary>
		public int CopyMakeOnToLooseAndReplace(string transactionId = null)
		{
			int transferredCount = 0;
			// All undo entries of one call share this id; a caller can pass its own id to group
			// these changes with others.
			if (string.IsNullOrEmpty(transactionId))
				transactionId = Guid.NewGuid().ToString();

			try
			{
				string strSql;
				// Location gid used for the part number lookup; when no project is open it falls
				// back to the configured FabLocationGid.
				string prefix = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
				// Outlets already pointing at any of the four configured no-fitting or do-not-fab
				// components are excluded, so a second run does not pick up outlets that were
				// already replaced. full_name joins line, piece and outlet ids with dots, e.g.
				// L1.P2.3; with || in SQLite, a null part makes the whole value null.
				strSql = "select wo.gid, wo.weld_piece_gid, wo.component_gid, wo.component_part_gid, wo.make_on, wo.notes, wo.element_id, wo.fitting_pos, wo.run_length, wo.center_length, wl.line_name, wl.qty as line_qty, wp.piece_id, wp.end_prep, wo.outlet_id, wl.line_name||'.'||wp.piece_id||'.'||wo.outlet_id as full_name, sc.short_name||'-'||c.name||' '||cp.name as description, (select max(run_length) from weldOutlets where weld_piece_gid = wo.weld_piece_gid and deleted_at is null) as max_run_length from weldOutlets wo join weldPieces wp on wp.gid = wo.weld_piece_gid join weldLines wl on wl.gid = wp.line_gid left join components_parts cp on cp.gid = wo.component_part_gid left join components c on c.gid = wo.component_gid left join subcategory sc on sc.gid = c.subcategory_gid where wo.deleted_at is null and wo.make_on in ('Y', 'B') and wo.component_gid is not null and wo.component_gid != '' and wo.component_gid != '" + configNameSpace.config_vList.ODINoFitting + "' and wo.component_gid != '" + configNameSpace.config_vList.OINoFitting + "' and wo.component_gid != '" + configNameSpace.config_vList.ODIDoNotFab + "' and wo.component_gid != '" + configNameSpace.config_vList.OIDoNotFab + "' order by wl.line_name, wp.piece_id, wo.outlet_id;";
				DataTable makeonOutlets = SqlUtils.read(strSql);
				if (makeonOutlets.Rows.Count == 0)
					return 0;

				// The batch text starts here; each row appends its statements, and nothing reaches
				// the database until the executeNonQuery after commit.
				strSql = "begin transaction;";

				foreach (DataRow row in makeonOutlets.Rows)
				{
					// Direct string casts need non-null values; a DBNull here throws, and the
					// catch below logs the error and returns 0.
					string outletGid = (string)row["gid"];
					string weldPieceGid = (string)row["weld_piece_gid"];
					string componentGid = row["component_gid"].ToString();
					string componentPartGid = row["component_part_gid"].ToString();
					string lineName = (string)row["line_name"];
					string fullName = (string)row["full_name"];
					string description = row["description"].ToString();
					string originalNotes = row["notes"].ToString();
					string originalElementId = row["element_id"].ToString();
					string originalMakeOn = (string)row["make_on"];
					string fittingPos = row["fitting_pos"].ToString();
					// The line quantity comes back as a 64-bit integer and is unboxed as long.
					long lineQty = (long)row["line_qty"];

					// E.g. full name L1.P2.3 with notes "check" gives "Moved from L1.P2.3.
					// Original notes: check".
					string moveNote = "Moved from " + fullName;
					if (!string.IsNullOrEmpty(originalNotes))
						moveNote = moveNote + ". Original notes: " + originalNotes;

					string newLooseGid = Guid.NewGuid().ToString();
					// part_number is the first non-empty part number for this part at the project
					// location, else one at VikingLocation, else an empty string; origin marks the
					// row as make_on_moved.
					string insertLooseParts = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" + newLooseGid + "','" + SqlUtils.fixText(componentPartGid) + "','" + SqlUtils.fixText(description) + "','" + SqlUtils.fixText(lineName) + "','" + lineQty.ToString() + "','" + SqlUtils.fixText(moveNote) + "','" + SqlUtils.fixText(originalElementId) + "','make_on_moved',COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGid) + "' AND pn.location_gid = '" + SqlUtils.fixText(prefix) + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1),(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGid) + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),''));";
					strSql += insertLooseParts;

					string undoLooseParts = "delete from LooseParts where gid='" + newLooseGid + "';";
					// The undo pair is recorded before the batch runs: undoing deletes the new
					// loose row by its generated gid.
					manager.insert("insert", "LooseParts", UnDo.CurrentTab, insertLooseParts, undoLooseParts, transactionId);

					// Restores the outlet's original component, part, fitting position, make-on
					// flag and notes; null originals come back as empty strings, since
					// DBNull.ToString() is empty.
					string undoOutletUpdate = "update weldOutlets set component_gid = '" + SqlUtils.fixText(componentGid) + "', component_part_gid = '" + SqlUtils.fixText(componentPartGid) + "', fitting_pos = '" + SqlUtils.fixText(fittingPos) + "', make_on = '" + SqlUtils.fixText(originalMakeOn) + "', notes = '" + SqlUtils.fixText(originalNotes) + "' where gid = '" + SqlUtils.fixText(outletGid) + "';";
					// The new note keeps the old one, e.g. "check" becomes "Make-on fitting moved
					// to loose. check".
					string replaceOutletUpdate = "update weldOutlets set component_gid = '" + configNameSpace.config_vList.ODINoFitting + "', component_part_gid = '" + configNameSpace.config_vList.ODINoFittingPart + "', fitting_pos = '0', make_on = 'N', notes = '" + SqlUtils.fixText("Make-on fitting moved to loose. " + originalNotes) + "' where gid = '" + SqlUtils.fixText(outletGid) + "';";
					manager.insert("update", "weldOutlets", UnDo.CurrentTab, replaceOutletUpdate, undoOutletUpdate, transactionId);
					strSql += replaceOutletUpdate;

					// E.g. two outlets on a line with qty 3 add 6.
					transferredCount += (int)lineQty;
				}

				strSql += "commit;";
				SqlUtils.executeNonQuery(strSql);
				// Runs only after the commit, so validation sees the replaced outlets.
				Validate.validateWeldLines();
				UtilityFunctions.utilityFunctionsEvent("MoveFittingsToLoose");
				return transferredCount;
			}
			catch (Exception ex)
			{
				// Failure and "nothing to move" both return 0.
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "MoveMakeOn.CopyMakeOnToLooseAndReplace() error: " + ex.Message, true);
				return 0;
			}
		}

		/// <summary>
		/// Moves each threaded piece's made-on normal, start and second fittings into LooseParts and
		/// clears them on the piece, with undo under one transaction id. Returns the total quantity
		/// moved.
		/// </summary>
		public int CopyThreadMakeOnToLooseAndReplace(string transactionId = null)
		{
			int transferredCount = 0;
			if (string.IsNullOrEmpty(transactionId))
				transactionId = Guid.NewGuid().ToString();
			try
			{
				string strSql;
				// Same location fallback as in the weld method.
				string prefix = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
				// A piece is chosen if one of its part gids is set with its make-on flag Y or B
				// (make_on for the normal and second fittings, makeon_start for the start
				// fitting); deleted lines are excluded as well as deleted pieces.
				strSql = "select tp.gid, tp.line_gid, tp.component_gid, tp.component_part_gid, tp.component_part_gid_start, tp.component_part_gid_second, tp.make_on, tp.makeon_start, tp.notes, tp.element_id, tp.piece_id, tp.qty as piece_qty, tp.end_prep, tl.line_name, tl.qty as line_qty, tl.line_name||'.'||tp.piece_id as full_name, sc.short_name||'-'||c.name||' '||cp.name as description, sc_start.short_name||'-'||c_start.name||' '||cp_start.name as description_start, sc_second.short_name||'-'||c_second.name||' '||cp_second.name as description_second from threadPieces tp join threadLines tl on tl.gid = tp.line_gid left join components_parts cp on cp.gid = tp.component_part_gid left join components c on c.gid = cp.component_gid left join subcategory sc on sc.gid = c.subcategory_gid left join components_parts cp_start on cp_start.gid = tp.component_part_gid_start left join components c_start on c_start.gid = cp_start.component_gid left join subcategory sc_start on sc_start.gid = c_start.subcategory_gid left join components_parts cp_second on cp_second.gid = tp.component_part_gid_second left join components c_second on c_second.gid = cp_second.component_gid left join subcategory sc_second on sc_second.gid = c_second.subcategory_gid where tp.deleted_at is null and tl.deleted_at is null and ( (tp.make_on in ('Y', 'B') and ((tp.component_part_gid is not null and tp.component_part_gid != '')    or (tp.component_part_gid_second is not null and tp.component_part_gid_second != '')))    or (tp.makeon_start in ('Y', 'B') and tp.component_part_gid_start is not null and tp.component_part_gid_start != '') ) order by tl.line_name, tp.piece_id;";
				DataTable makeonPieces = SqlUtils.read(strSql);
				if (makeonPieces.Rows.Count == 0)
					return 0;

				// As in the weld method, all statements collect in one batch that runs once after
				// commit is appended.
				strSql = "begin transaction;";

				foreach (DataRow row in makeonPieces.Rows)
				{
					string pieceGid = (string)row["gid"];
					string lineName = (string)row["line_name"];
					string fullName = (string)row["full_name"];
					string originalNotes = row["notes"].ToString();
					string originalElementId = row["element_id"].ToString();
					string originalMakeOn = row["make_on"].ToString();
					string originalMakeOnStart = row["makeon_start"].ToString();
					string componentGid = row["component_gid"].ToString();
					string componentPartGid = row["component_part_gid"].ToString();
					string componentPartGidStart = row["component_part_gid_start"].ToString();
					string componentPartGidSecond = row["component_part_gid_second"].ToString();
					string description = row["description"].ToString();
					string descriptionStart = row["description_start"].ToString();
					string descriptionSecond = row["description_second"].ToString();
					string endPrep = row["end_prep"].ToString();
					// The loose quantity multiplies line qty by piece qty, e.g. line qty 2 and
					// piece qty 3 give 6 for each moved fitting.
					long lineQty = (long)row["line_qty"];
					long pieceQty = (long)row["piece_qty"];
					long loosePartQty = lineQty * pieceQty;
					// make_on governs both the normal and the second fitting; makeon_start governs
					// only the start fitting.
					bool moveNormal = originalMakeOn == "Y" || originalMakeOn == "B";
					bool moveStart = originalMakeOnStart == "Y" || originalMakeOnStart == "B";

					// A fitting moves only when its flag is set and its part gid is non-empty, so
					// one piece can yield zero to three loose rows; with both normal and second
					// set, the example quantity of 6 is added twice, giving 12.
					if (moveNormal && !string.IsNullOrEmpty(componentPartGid))
					{
						string moveNote = "Moved from " + fullName + " (normal fitting)";
						if (!string.IsNullOrEmpty(originalNotes))
						{
							moveNote = moveNote + ". Original notes: " + originalNotes;
						}

						string newLooseGid = Guid.NewGuid().ToString();
						// The same part number lookup as the weld method, keyed on the normal
						// fitting's part; description is empty when the part has no component or
						// subcategory join.
						string insertLooseParts = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" + newLooseGid + "','" + SqlUtils.fixText(componentPartGid) + "','" + SqlUtils.fixText(description) + "','" + SqlUtils.fixText(lineName) + "','" + loosePartQty.ToString() + "','" + SqlUtils.fixText(moveNote) + "','" + SqlUtils.fixText(originalElementId) + "' ,'make_on_moved',COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGid) + "' AND pn.location_gid = '" + SqlUtils.fixText(prefix) + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1),(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGid) + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),''));";
						strSql += insertLooseParts;

						string undoLooseParts = "delete from LooseParts where gid='" + newLooseGid + "';";
						manager.insert("insert", "LooseParts", UnDo.CurrentTab, insertLooseParts, undoLooseParts, transactionId);

						transferredCount += (int)loosePartQty;
					}

					// The start fitting is handled on its own and can move even when make_on is
					// not Y or B.
					if (moveStart && !string.IsNullOrEmpty(componentPartGidStart))
					{
						string moveNote = "Moved from " + fullName + " (start fitting)";
						if (!string.IsNullOrEmpty(originalNotes))
						{
							moveNote = moveNote + ". Original notes: " + originalNotes;
						}

						string newLooseGid = Guid.NewGuid().ToString();
						string insertLooseParts = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" + newLooseGid + "','" + SqlUtils.fixText(componentPartGidStart) + "','" + SqlUtils.fixText(descriptionStart) + "','" + SqlUtils.fixText(lineName) + "','" + loosePartQty.ToString() + "','" + SqlUtils.fixText(moveNote) + "','" + SqlUtils.fixText(originalElementId) + "' ,'make_on_moved',COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGidStart) + "' AND pn.location_gid = '" + SqlUtils.fixText(prefix) + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1),(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGidStart) + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),''));";
						strSql += insertLooseParts;

						string undoLooseParts = "delete from LooseParts where gid='" + newLooseGid + "';";
						manager.insert("insert", "LooseParts", UnDo.CurrentTab, insertLooseParts, undoLooseParts, transactionId);

						transferredCount += (int)loosePartQty;
					}

					// The second fitting shares make_on with the normal fitting, so it moves
					// whenever moveNormal holds and its own part gid is set.
					if (moveNormal && !string.IsNullOrEmpty(componentPartGidSecond))
					{
						string moveNote = "Moved from " + fullName + " (second fitting)";
						if (!string.IsNullOrEmpty(originalNotes))
						{
							moveNote = moveNote + ". Original notes: " + originalNotes;
						}

						string newLooseGid = Guid.NewGuid().ToString();
						string insertLooseParts = "insert into LooseParts ('gid','component_part_gid','description','line_name','qty','notes','element_id','origin','part_number') values ('" + newLooseGid + "','" + SqlUtils.fixText(componentPartGidSecond) + "','" + SqlUtils.fixText(descriptionSecond) + "','" + SqlUtils.fixText(lineName) + "','" + loosePartQty.ToString() + "','" + SqlUtils.fixText(moveNote) + "','" + SqlUtils.fixText(originalElementId) + "' ,'make_on_moved',COALESCE((SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGidSecond) + "' AND pn.location_gid = '" + SqlUtils.fixText(prefix) + "' AND pn.part_number IS NOT NULL AND pn.part_number != '' LIMIT 1),(SELECT pn.part_number FROM part_numbers pn WHERE pn.component_part_gid = '" + SqlUtils.fixText(componentPartGidSecond) + "' AND pn.location_gid = '" + configNameSpace.config_vList.VikingLocation + "' LIMIT 1),''));";
						strSql += insertLooseParts;

						string undoLooseParts = "delete from LooseParts where gid='" + newLooseGid + "';";
						manager.insert("insert", "LooseParts", UnDo.CurrentTab, insertLooseParts, undoLooseParts, transactionId);

						transferredCount += (int)loosePartQty;
					}

					// The undo restores every fitting column and both flags, whichever of them
					// moved; like the weld method, null originals come back as empty strings.
					string undoPieceUpdate = "update threadPieces set component_gid = '" + SqlUtils.fixText(componentGid) + "', component_part_gid = '" + SqlUtils.fixText(componentPartGid) + "', component_part_gid_start = '" + SqlUtils.fixText(componentPartGidStart) + "', component_part_gid_second = '" + SqlUtils.fixText(componentPartGidSecond) + "', make_on = '" + SqlUtils.fixText(originalMakeOn) + "', makeon_start = '" + SqlUtils.fixText(originalMakeOnStart) + "', notes = '" + SqlUtils.fixText(originalNotes) + "' where gid = '" + SqlUtils.fixText(pieceGid) + "';";
					string replaceNote = "Make-on fitting(s) moved to loose. " + originalNotes;
					// The moved fittings' component and part gids are cleared to empty strings, not
					// null, and their make-on flags are set to 'N'; a fitting not made on stays.
					string replacePieceUpdate = "update threadPieces set " + (moveNormal ? "component_gid = '', component_part_gid = '', component_part_gid_second = '', make_on = 'N', " : "") + (moveStart ? "component_part_gid_start = '', makeon_start = 'N', " : "") + "notes = '" + SqlUtils.fixText(replaceNote) + "' where gid = '" + SqlUtils.fixText(pieceGid) + "';";
					// The piece update is registered and appended once per piece, after all of
					// that piece's loose inserts.
					manager.insert("update", "threadPieces", UnDo.CurrentTab, replacePieceUpdate, undoPieceUpdate, transactionId);

					strSql += replacePieceUpdate;
				}

				strSql += "commit;";
				SqlUtils.executeNonQuery(strSql);
				// Runs only after the commit, so thread line validation sees the cleared pieces.
				Validate.validateThreadLines();
				UtilityFunctions.utilityFunctionsEvent("MoveFittingsToLoose");
				return transferredCount;
			}
			catch (Exception ex)
			{
				// Logs with the method name and returns 0, the same value as when no pieces
				// qualify.
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "MoveMakeOn.CopyThreadMakeOnToLooseAndReplace() error: " + ex.Message, true);
				return 0;
			}
		}
	}
}
