// Stand-in for more of what Revit's views do: elements hidden temporarily (hide/isolate) and
// halftone overrides.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TemporaryViewMode { TemporaryHideIsolate = 1, RevealHiddenElements = 2 }

    public partial class View
    {
        private readonly HashSet<ElementId> hiddenTemporarily = new HashSet<ElementId>();

        internal IReadOnlyCollection<ElementId> HiddenTemporarily => hiddenTemporarily;

        public void HideElementsTemporary(ICollection<ElementId> elementIds)
        {
            foreach (ElementId id in elementIds) hiddenTemporarily.Add(id);
        }

        public bool IsInTemporaryViewMode(TemporaryViewMode mode) =>
            mode == TemporaryViewMode.TemporaryHideIsolate && hiddenTemporarily.Count > 0;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate) hiddenTemporarily.Clear();
        }
    }

    public partial class OverrideGraphicSettings
    {
        internal bool Halftone { get; private set; }

        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
    }
}
