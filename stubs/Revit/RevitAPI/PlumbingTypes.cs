// Stand-in for Revit's pipe and flex pipe types, the fittings a type names, the piping system a
// pipe belongs to, and the project's pipe settings.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum JunctionType { Tee, Tap }

    /// <summary>A pipe-like type: its routing preferences, and the fitting types it names directly.</summary>
    public class MEPCurveType : ElementType
    {
        internal MEPCurveType(Document document, BuiltInCategory category) : base(document, category) { }

        public RoutingPreferenceManager RoutingPreferenceManager { get; private set; } = new RoutingPreferenceManager();
        public JunctionType PreferredJunctionType { get; set; }
        public FamilySymbol Elbow { get; set; }
        public FamilySymbol Tee { get; set; }
        public FamilySymbol Tap { get; set; }
        public FamilySymbol Cross { get; set; }
        public FamilySymbol Transition { get; set; }
        public FamilySymbol Union { get; set; }

        internal override Element Clone()
        {
            var copy = (MEPCurveType)base.Clone();
            copy.RoutingPreferenceManager = RoutingPreferenceManager.Copy();
            return copy;
        }
    }

    /// <summary>A system of connected MEP elements, of a system type.</summary>
    public class MEPSystem : Element
    {
        internal MEPSystem(Document document, ElementId typeId) : base(document, BuiltInCategory.OST_PipingSystem) { TypeId = typeId; }
    }

    public enum FittingAngleUsage { UseAnAngle, UseAnyAngle, UseSpecificAngles }

    /// <summary>The project's pipe settings: which fitting angles routing may use.</summary>
    public class PipeSettings : Element
    {
        private PipeSettings(Document document) : base(document, null) { }

        private readonly SortedDictionary<double, bool> specificAngles = new SortedDictionary<double, bool>
        {
            { System.Math.PI / 2, true }, { System.Math.PI / 3, true }, { System.Math.PI / 4, true },
            { System.Math.PI / 6, true }, { System.Math.PI / 8, true }, { System.Math.PI / 16, true },
        };

        public FittingAngleUsage FittingAngleUsage { get; set; } = FittingAngleUsage.UseAnyAngle;

        /// <summary>The angles (radians) a fitting may have when specific angles are used.</summary>
        public IList<double> GetSpecificFittingAngles() => specificAngles.Keys.ToList();
        public bool GetSpecificFittingAngleStatus(double angle) => specificAngles[angle];
        public void SetSpecificFittingAngleStatus(double angle, bool bStatus) => specificAngles[angle] = bStatus;

        public static PipeSettings GetPipeSettings(Document document) =>
            document.Elements.OfType<PipeSettings>().FirstOrDefault() ?? document.Add(new PipeSettings(document));
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class FlexPipeType : MEPCurveType
    {
        internal FlexPipeType(Document document) : base(document, BuiltInCategory.OST_FlexPipeCurves) { }
    }
}
