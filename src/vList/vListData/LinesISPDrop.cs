/*
 * Adapts the shared Lines reading to ISP drop lines: it points the line, piece and outlet table
 * names at the ISPDrop tables, supplies non-weld defaults from configuration, and adds its own
 * line query.
 */
using System.Data;

namespace vListData
{
    /// <summary>
    /// Lines class for infrashop drop line reading
    /// </summary>
    public class LinesISPDrop : Lines
    {
        public override string TableName { get; set; } = "ISPDropLines";
        public override string TableNamePieces { get; set; } = "ISPDropPieces";
        /// <summary>
        /// The outlet and piece table names are the same, so both point at ISPDropPieces.
        /// </summary>
        public override string TableNameOutlet { get; set; } = "ISPDropPieces";

        /// <summary>
        /// Load default values from configuration for ISP drop lines
        /// </summary>
        public override void getDefaults(out string defaultPipeComponent, out long diameterId, out string defaultEndPrep, out string defaultColor, out string defaultMakeOn, out bool isWeld)
        {
            defaultPipeComponent = table.config.ISPDropCom;
            diameterId = table.config.ISPDropDiameter;
            defaultEndPrep = table.config.ISPDropEndPrep;
            defaultColor = table.config.ISPDropColor;
            defaultMakeOn = table.config.ISPDropMakeOn;
            isWeld = false; // ISP drop lines are not weld
        }

        /// <summary>
        /// Returns undeleted lines ordered by id, with a blank error_text, a blank
        /// error_column_name and a zero error_number column added; fabIt true also keeps only rows
        /// whose fabricate is '1'.
        /// </summary>
        public DataTable read2(bool fabIt)
        {
            return SqlUtils.read(@"select wl.id,wl.gid,wl.line_name ,qty, '' error_text, '' as error_column_name,0 as error_number, wl.element_id,fabricate   from " +
                TableName + " wl where deleted_at is null " + 
                (fabIt ?   " and fabricate = '1'":"") +
                " order by wl.id");
        }

     
    }
}
