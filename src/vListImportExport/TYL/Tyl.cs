/*
 * Defines the eTable enumeration of import tables and a shared TableNames map. The map gives each
 * of the seven members a name string spelled exactly like the member itself, so eTable.Outlets
 * maps to "Outlets".
 */
using System.Collections.Generic;
using BelsaVia;

namespace TYL
{
    class Tyl
    {
        public static  Dictionary<eTable, string> TableNames=new()
        {
            { eTable.Jobs, "Jobs" },
            { eTable.Lists, "Lists" },
            { eTable.Loose, "Loose" },
            { eTable.ThreadedPiping, "ThreadedPiping" },
            { eTable.Piping, "Piping" },
            { eTable.Outlets, "Outlets" },
            { eTable.PipeFabPipeCodeSize, "PipeFabPipeCodeSize" }
        };

        #region enums


        public enum eTable
        {
            Jobs,
            Lists,
            Loose,
            ThreadedPiping,
            Piping,
            Outlets,
            PipeFabPipeCodeSize
        }
        #endregion
    }
}
