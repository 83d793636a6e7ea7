/*
 * Copies the open project file to a new path and cuts the copy down to the weld, thread, ISP drop
 * and hanger lines and pieces picked in a filter dialog. With the cut option, the same selection
 * is then deleted from the live project. The constructor runs the dialog and passes the matched
 * line and piece gids for each tab to split. split copies the file, attaches the copy, empties its
 * LooseParts, and calls prune on the copy; for a cut it calls prune again on the live project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
	internal class CopyAdvanced : UtilityFunctions
	{
		/// <summary>
		/// Each tab key maps to its line table, its piece table, an optional outlet table (only
		/// Weld has one) and the piece column that points at the line, which is hanger_line_gid for
		/// Hanger; prune walks these entries in turn.
		/// </summary>
		private static readonly Dictionary<string, (string Line, string Piece, string Outlet, string LineGidCol)> tabInfo =
			new Dictionary<string, (string, string, string, string)>
			{
				{ "Weld",   ("WeldLines",   "WeldPieces", "WeldOutLets", "line_gid") },
				{ "Thread", ("ThreadLines", "ThreadPieces", null, "line_gid") },
				{ "ISPDrop",("ISPDropLines","ISPDropPieces", null, "line_gid") },
				{ "Hanger", ("HangerLines", "HangerParts", null, "hanger_line_gid") }
			};

		public CopyAdvanced()
		{
			xCopyAdvanced form = new xCopyAdvanced();
			bool? dialog = form.ShowDialog();
			if (dialog != true)
			{
				return;
			}

			// Keys are tab names as in tabInfo; a tab that is missing here or has an empty list is
			// wiped from the copy by prune.
			Dictionary<string, List<string>> matches = form.Filter.matchingLineGids();

			int matchCount = 0;
			foreach (List<string> gids in matches.Values)
			{
				matchCount += gids.Count;
			}
			if (matchCount == 0)
			{
				MsgBox.Show(res.Str("No lines match the selected filters."),
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			split(matches, form.Filter.matchingPieceGids(), form.IsCut, form.NewProjectPath);
			utilityFunctionsEvent("CopyAdvanced");
		}

		internal static void split(Dictionary<string, List<string>> matches,
								   Dictionary<string, List<string>> pieces,
								   bool isCut,
								   string newProjectPath)
		{
			string sourcePath = table.project.ProjectFilePath;

			try
			{
				File.Copy(sourcePath, newProjectPath, true);
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "CopyAdvanced copy " + newProjectPath + " error:" + ex.Message, true);
				MsgBox.Show(res.Str("Unable to create ") + newProjectPath + Environment.NewLine + ex.Message,
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// The copy is reached through this attachment's alias; the using block closes before
			// the live project is pruned for a cut.
			using (attachedProject newProject = new attachedProject(newProjectPath))
			{
				if (SqlUtils.Exists("LooseParts"))
				{
					SqlUtils.executeNonQuery("delete from " + newProject.Alias + ".LooseParts;");
				}

				prune(newProject, matches, pieces, keepSelected: true);
			}

			if (isCut)
			{
				// A null db gives an empty prefix, so these deletes act on the live project's own
				// tables.
				prune(null, matches, pieces, keepSelected: false);
			}

			MsgBox.Show(res.Str("Copy complete.") + Environment.NewLine + newProjectPath,
				MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		// When keepSelected = true: prune's `db` receives the *selected* slice (the copy).
		// When keepSelected = false: prune's `db` is actually the live project, and we delete
		// the selected slice (the cut).
		private static void prune(attachedProject db,
								  Dictionary<string, List<string>> matches,
								  Dictionary<string, List<string>> pieces,
								  bool keepSelected)
		{
			string prefix = db == null ? "" : db.Alias + ".";
			string keepFilter = keepSelected ? "not " : "";

			foreach (KeyValuePair<string, (string Line, string Piece, string Outlet, string LineGidCol)> kv in tabInfo)
			{
				string tab = kv.Key;
				string lineTable = kv.Value.Line;
				string pieceTable = kv.Value.Piece;
				string outletTable = kv.Value.Outlet;
				string lineGidCol = kv.Value.LineGidCol;

				// A tab with no matches loses its outlet, piece and line rows here when keeping
				// the selected slice.
				if (!matches.TryGetValue(tab, out List<string> matchedLineGids) || matchedLineGids.Count == 0)
				{
					// If keeping only selected, wipe out this tab entirely from the copied project
					if (keepSelected)
					{
						if (outletTable != null)
						{
							exec("delete from " + prefix + outletTable + ";");
						}
						exec("delete from " + prefix + pieceTable + ";");
						exec("delete from " + prefix + lineTable + ";");
					}
					continue;
				}

				// Builds a quoted list, e.g. gids a and b give 'a','b'; an empty piece list gives
				// '', so in copy mode every piece with a non-empty gid is deleted.
				string linesInClause = "'" + string.Join("','", matchedLineGids.ConvertAll(SqlUtils.fixText)) + "'";

				List<string> tabPieceGids;
				pieces.TryGetValue(tab, out tabPieceGids);
				tabPieceGids = tabPieceGids ?? new List<string>();
				string piecesInClause = "'" + string.Join("','", tabPieceGids.ConvertAll(SqlUtils.fixText)) + "'";

				if (outletTable != null)
				{
					// Outlets are deleted first, while their pieces are still present in the piece
					// table that the subquery reads.
					exec("delete from " + prefix + outletTable +
						" where weld_piece_gid " + keepFilter + "in (" + piecesInClause + ")" +
						" and weld_piece_gid in (select gid from " + prefix + pieceTable + ");");
				}

				exec("delete from " + prefix + pieceTable +
					" where gid " + keepFilter + "in (" + piecesInClause + ");");

				// A line is deleted only when no remaining piece refers to it through lineGidCol;
				// because this runs after the piece delete, a line survives while any of its
				// pieces does.
				exec("delete from " + prefix + lineTable +
					" where gid " + (keepSelected ? "not in (" + linesInClause + ")" : "in (" + linesInClause + ")") +
					" and gid not in (select " + lineGidCol + " from " + prefix + pieceTable +
					" where " + lineGidCol + " is not null);");
			}
		}

		private static void exec(string strSql)
		{
			SqlUtils.executeNonQuery(strSql);
		}
	}
}
