// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime.Overrule: overrules are recorded per runtime class;
// the host asks the recorded ones before it uses an object's own behaviour.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class Overrule : RXObject
    {
        private static readonly List<(RXClass Class, Overrule Overrule)> Added = new List<(RXClass, Overrule)>();

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtHead)
        {
            if (addAtHead) Added.Insert(0, (targetClass, overrule));
            else Added.Add((targetClass, overrule));
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) =>
            Added.RemoveAll(o => o.Class == targetClass && o.Overrule == overrule);

        /// <summary>What is registered now, for the host's report.</summary>
        internal static IReadOnlyList<(RXClass Class, Overrule Overrule)> Registered => Added.ToList();

        /// <summary>The overrules of type T that apply to this object, as the host asks them.</summary>
        internal static IEnumerable<T> For<T>(RXObject subject) where T : Overrule =>
            Overruling
                ? Added.Where(o => subject.GetRXClass().IsDerivedFrom(o.Class)).Select(o => o.Overrule).OfType<T>()
                    .Where(o => !o.CustomFilter || o.IsApplicable(subject)).ToList()
                : Enumerable.Empty<T>();

        internal bool CustomFilter { get; private set; }

        public void SetCustomFilter() => CustomFilter = true;

        public virtual bool IsApplicable(RXObject overruledSubject) => true;
    }
}
