using Autodesk.Revit.DB;
using System.Collections.Generic;
using ZenbeRel;

namespace FenmeRia
{
    public static class GetRoomPart
    {
        /// <summary>
        /// The room part ("room|part") stored on the element's RoomPart parameter when the nozzle
        /// was drawn, if it is one of allRooms; otherwise "" with the reason in errorMessage.
        /// </summary>
        public static string get(Document doc, long elementId, List<string> allRooms, ref string errorMessage)
        {
            Element e = doc.GetElement(GetElementId.createElementId(elementId));
            string roomPart = e?.LookupParameter("RoomPart")?.AsString();
            if (!string.IsNullOrEmpty(roomPart) && allRooms.Contains(roomPart))
            {
                errorMessage = "";
                return roomPart;
            }
            errorMessage = res.Str("The nozzle's room is not one of the project's rooms. Please choose its room.");
            return "";
        }
    }
}
