using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using xDesignManagerData;
using ZenbeRel;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// The user picks the rooms or spaces to protect; each gives the length, width and height of
    /// its box, in metres, under its name.
    /// </summary>
    class xGetVolume
    {
        private class RoomOrSpaceFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is SpatialElement;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Empty when the user cancels. A name picked twice gets a number after it.
        /// </summary>
        public Dictionary<string, RoomValues> getRoomVolume()
        {
            var rooms = new Dictionary<string, RoomValues>();
            IList<Reference> picked;
            try
            {
                picked = DalsaVia.appInfo.rt.uidoc.Selection.PickObjects(ObjectType.Element, new RoomOrSpaceFilter(), res.Str("Select the rooms or spaces to protect"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return rooms;
            }
            foreach (Reference reference in picked)
            {
                Element room = DalsaVia.appInfo.rt.doc.GetElement(reference);
                BoundingBoxXYZ box = room.get_BoundingBox(null);
                string name = room.Name;
                for (int i = 2; rooms.ContainsKey(name); i++)
                    name = room.Name + " " + i.ToString();
                rooms[name] = new RoomValues(
                    ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(box.Max.X - box.Min.X, true),
                    ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(box.Max.Y - box.Min.Y, true),
                    ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(box.Max.Z - box.Min.Z, true));
            }
            return rooms;
        }
    }
}
