/*
 * Holds a zone's id and name and derives the zone's file path from the project file name. A
 * non-empty name gives, for example, "plant" and "A" → "plant_A_.mxdm"; an empty name gives the
 * project file name itself.
 */
using CleanAgentAssistant.helpers;
using System.Data.SQLite;
using vListData;
using xDesignManagerData;
using System.Reflection.Emit;

namespace DesignManagerData
{
    public class ZoneArgs
    {
        public ZoneArgs(long zoneId, string zoneName)
        {
            ZoneId = zoneId;
            ZoneName = zoneName;

        }
        public long ZoneId { get; set; }
        public string ZoneName { get; set; }

        public string ZoneFilePath
        {
            get
            {
                // ZoneName must not be null here, since reading Length on null throws.
                if (ZoneName.Length>0)
                    return fileManager.prjFileName + "_" + ZoneName + "_.mxdm";
                else
                    return fileManager.prjFileName;
            }
        }
    }
}
