using System.Collections.Generic;

namespace FenmeRia
{
    /// <summary>
    /// Desktop stub for GetRoomPart.get — Revit Room/Area element scripts don't run on desktop.
    /// </summary>
    public static class GetRoomPart
    {
        /// <summary>
        /// Never fails here: the error message and the result are always empty strings.
        /// </summary>
        public static string get(object doc, long elementId, List<string> allRooms, out string errorMessage) 
        {
            errorMessage = "";
            return "";
        }
    }
}
