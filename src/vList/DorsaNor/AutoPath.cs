/*
 * An ordered list of element ids over the shared JALTATORData.resolved cache, with its own Guid,
 * an optional parent Guid set by Associated, and a FirstElement that pins where resolvePath
 * starts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using FenmeRia;

namespace DorsaNor
{
    class AutoPath : ConnectedPipeUtils.Pathway
    {
        public Element FirstElement;

        public Guid? FromGuid = null;
        public Guid Guid = Guid.NewGuid();

        public AutoPath() : base(JALTATORData.resolved) {}

        public void Associated(Guid guid)
        {
            FromGuid = guid;
        }

        public override void Add(Element e)
        {
            long id = GetElementId.getElementId(e.Id);
            Path.Add(id);
            contained[id] = true;
        }
    }
}
