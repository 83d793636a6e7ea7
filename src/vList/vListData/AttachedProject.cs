/*
 * Attaches a database file under a fixed alias when constructed and detaches it on Dispose,
 * scoping the attachment with using.
 */
using System;

namespace vListData
{
    class attachedProject : IDisposable
    {
        /// <summary>
        /// Fixed alias, so attached tables are reached as newproj.tablename.
        /// </summary>
        public string Alias { get; } = "newproj";
        public attachedProject(string path)
        {
            SqlUtils.executeNonQuery("attach database '" + SqlUtils.fixText(path) + "' as " + Alias + ";");
        }
        public void Dispose()
        {
            SqlUtils.executeNonQuery("detach database " + Alias + ";");
        }
    }
}
