using System;

namespace LANVOZO
{
    partial class jobHeader
    {
        /// <summary>
        /// Every property setter routes here: the job header is read on import and written whole
        /// by export, never one field at a time.
        /// </summary>
        private void write(string index, object newVal)
        {
            throw new Exception("job header write not allowed");
        }
    }
}
