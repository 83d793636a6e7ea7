/*
 * Specializes Lines for threaded runs. It stores lines in ThreadLines, and uses ThreadPieces as
 * the table for both pieces and outlets. Defaults for a new line come from the thread settings in
 * table.config.
 */
using System.Windows.Controls;
using vListUtils;
using BelsaVia;
using static vListData.Lines;

namespace vListData
{
    public class LinesThread : Lines
    { 

        /// <summary>
        /// Returns the thread pipe component, diameter, end prep, color and make-on values from
        /// table.config, and always reports isWeld as true.
        /// </summary>
        public override void getDefaults(out string defaultPipeComponent,out long diameterId,out string defaultEndPrep,out string defaultColor, out string defaultMakeOn, out bool isWeld ) 
        {

            defaultPipeComponent = table.config.ThreadPipeCom;
            diameterId = table.config.ThreadDiameter;
            defaultEndPrep = table.config.ThreadEndPrep;
            defaultColor = table.config.ThreadColor;
            defaultMakeOn = table.config.ThreadMakeOn;
            isWeld = true;

        }



        public override string TableName { get; set; } = ("ThreadLines");
         public override string TableNamePieces { get; set; } = ("ThreadPieces");
         public override string TableNameOutlet { get; set; } = ("ThreadPieces");
    }
}
