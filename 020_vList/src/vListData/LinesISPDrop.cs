/*
 * Gives the Lines base class the ISP-drop table names and default component settings, and lists
 * the ISP-drop lines. Outlets use the same ISPDropPieces table as pieces.
 */
using System.Data;
using BelsaVia;

namespace vListData
{
	public class LinesISPDrop : Lines
	{
        public override string TableName { get; set; } = "ISPDropLines";
		public override string TableNamePieces { get; set; } = "ISPDropPieces";
		public override string TableNameOutlet { get; set; } = "ISPDropPieces";

		/// <summary>
		/// Every default comes from the ISPDrop settings in table.config. isWeld is always false,
		/// so ISP-drop lines are never treated as welded.
		/// </summary>
		public override void getDefaults(out string defaultPipeComponent, out long diameterId, out string defaultEndPrep, out string defaultColor, out string defaultMakeOn, out bool isWeld)
		{
			defaultPipeComponent = table.config.ISPDropCom;
			diameterId = table.config.ISPDropDiameter;
			defaultEndPrep = table.config.ISPDropEndPrep;
			defaultColor = table.config.ISPDropColor;
			defaultMakeOn = table.config.ISPDropMakeOn;
			isWeld = false;
		}

		/// <summary>
		/// Reads lines that are not deleted, ordered by id. When fabIt is true, only rows with
		/// fabricate '1' are returned. The error columns are blank or zero placeholders.
		/// </summary>
		public DataTable read2(bool fabIt)
		{
			return SqlUtils.read("select wl.id,wl.gid,wl.line_name ,qty, '' error_text, '' as error_column_name,0 as error_number, wl.element_id,fabricate" +
				"   from " + TableName + " wl" +
				" where deleted_at is null " +
				(fabIt ? " and fabricate = '1'" : "") +
				" order by wl.id");
		}


    }
}
