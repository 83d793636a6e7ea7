/*
 * Holds every tunable setting for building a 3D scene, as plain properties with defaults for
 * geometry, contours, site features, walls and lines, buildings, cameras and projection. The
 * default tree groups and building rules come from static factory methods that the property
 * initializers call, so each new options object gets its own lists and editing one object's lists
 * never changes another's. BuildingRule and ViewPoint are small value holders kept inside those
 * lists.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

// ---------------- Options ----------------
public sealed class Scene3DOptions
{
    // geometry
    public double MaxTriangleEdge { get; set; }
    public double ArcTolerance { get; set; } = 0.05;
    public double OriginRound { get; set; } = 100.0;
    public double DedupeTolerance { get; set; } = 0.01;
    public double PointTolerance { get; set; } = 0.001;

    // contours
    public double ContourMaxOffset { get; set; } = 1.0;
    public double RockSlopeDeg { get; set; } = 35.0;
    public double RockMinArea { get; set; } = 200.0;

    // features
    public double TreeAreaPerTree { get; set; } = 25.0;
    public double TreeScaleJitter { get; set; } = 0.15;
    public bool ExportContours { get; set; } = true;
    public bool ExportLabels { get; set; } = true;
    public bool ExportContourLabels { get; set; } = false;
    public bool ExportElevationTexts { get; set; } = false;
    public bool ExportRawPoints { get; set; } = false;
    public bool ExportReferenceLines { get; set; } = false;

    /// <summary>
    /// Returns a new list on every call, so changing the result never touches the defaults or
    /// another instance's groups. Every key in this set is distinct.
    /// </summary>
    public static List<TreeGroupDef> DefaultTreeGroups() => new()
    {
        new TreeGroupDef { Key = "cay_to", Name = "Cây to", Canopy = 8.0, Height = 12.0 },
        new TreeGroupDef { Key = "cay_vua", Name = "Cây vừa", Canopy = 5.0, Height = 7.0 },
        new TreeGroupDef { Key = "cay_bui", Name = "Cây bụi", Canopy = 1.5, Height = 1.2 },
        new TreeGroupDef { Key = "hoa", Name = "Hoa / bồn hoa", Canopy = 1.0, Height = 0.6 },
        new TreeGroupDef { Key = "tre_truc", Name = "Tre trúc", Canopy = 3.0, Height = 8.0 },
        new TreeGroupDef { Key = "cau_dua", Name = "Cau dừa", Canopy = 4.0, Height = 10.0 },
        new TreeGroupDef { Key = "thong", Name = "Thông", Canopy = 4.0, Height = 14.0 },
        new TreeGroupDef { Key = "cot_dien", Name = "Cột điện", Canopy = 0.4, Height = 8.5 },
        new TreeGroupDef { Key = "den", Name = "Cột đèn", Canopy = 0.3, Height = 6.0 }
    };

    /// <summary>
    /// Calls the factory once per instance, so each options object owns a separate, editable copy
    /// of the default groups.
    /// </summary>
    public List<TreeGroupDef> TreeGroups { get; set; } = DefaultTreeGroups();
    /// <summary>
    /// Keys are compared ignoring case, so "ABC" and "abc" are the same entry, and Dictionary.Add
    /// throws if both are added. The map starts empty.
    /// </summary>
    public Dictionary<string, string> TreeMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public double LoopSnap { get; set; } = 0.20;
    public double RoadCenterWidth { get; set; } = 6.0;
    /// <summary>
    /// Has no initializer, so it is 0 unless set.
    /// </summary>
    public double GableMaxWidth { get; set; }
    public double RoadMinWidth { get; set; } = 2.0;
    public double RoadMaxWidth { get; set; } = 20.0;
    public double StreamWidth { get; set; } = 3.0;
    public double StreamDepth { get; set; } = 0.3;
    public double DitchWidth { get; set; } = 0.6;

    public double FenceHeight { get; set; } = 1.8;
    public double FenceThickness { get; set; } = 0.15;
    public double WallHeight { get; set; } = 2.5;
    public double WallThickness { get; set; } = 0.3;
    public double PowerLineSag { get; set; } = 0.6;
    public double PowerLineHeight { get; set; } = 8.0;
    public double ConveyorHeight { get; set; } = 2.0;
    public double ConveyorWidth { get; set; } = 1.2;

    // buildings
    public double FloorHeight { get; set; } = 3.6;
    public int DefaultFloors { get; set; } = 1;
    public double ParapetHeight { get; set; } = 0.6;
    /// <summary>
    /// Like TreeGroups, this gets a new default list for each options object.
    /// </summary>
    public List<BuildingRule> BuildingRules { get; set; } = DefaultBuildingRules();

    /// <summary>
    /// Each rule sets either Height or Floors and leaves the other null. The longer keywords that
    /// contain "be" come before the bare "be" entry. The "san" and "bon hoa" entries set Height to
    /// an explicit 0.0, which is a different value from null.
    /// </summary>
    public static List<BuildingRule> DefaultBuildingRules() => new()
    {
        new BuildingRule { Keyword = "be nuoc", Height = 3.0 },
        new BuildingRule { Keyword = "be dong nuoc", Height = 3.0 },
        new BuildingRule { Keyword = "be", Height = 3.0 },
        new BuildingRule { Keyword = "tram dien", Height = 4.5 },
        new BuildingRule { Keyword = "tram bom", Height = 4.0 },
        new BuildingRule { Keyword = "tram bao ve", Height = 3.3 },
        new BuildingRule { Keyword = "nha de xe", Height = 4.5 },
        new BuildingRule { Keyword = "xuong", Height = 8.0 },
        new BuildingRule { Keyword = "kho", Height = 6.0 },
        new BuildingRule { Keyword = "van phong", Floors = 2 },
        new BuildingRule { Keyword = "dieu hanh", Floors = 2 },
        new BuildingRule { Keyword = "nha an", Floors = 1 },
        new BuildingRule { Keyword = "san", Height = 0.0 },
        new BuildingRule { Keyword = "bon hoa", Height = 0.0 }
    };

    // viewpoints
    public bool AutoCameras { get; set; } = true;
    /// <summary>
    /// Starts empty, so there are no user viewpoints until some are added.
    /// </summary>
    public List<ViewPoint> ViewPoints { get; set; } = new();

    // sun / projection
    public string SunTime { get; set; } = "";
    public double CentralMeridian { get; set; } = 107.75;
    public int ZoneWidth { get; set; } = 3;
}

/// <summary>
/// Floors and Height are nullable so that a rule can give one value without the other. Null means
/// "not given", which is separate from a zero value.
/// </summary>
public sealed class BuildingRule
{
    public string Keyword { get; set; } = "";
    public int? Floors { get; set; }
    public double? Height { get; set; }
}

/// <summary>
/// Holds one named camera. EyeHeight defaults to 1.6 and Lens to 35.0, and the other numeric values
/// start at 0.
/// </summary>
public sealed class ViewPoint
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double EyeHeight { get; set; } = 1.6;
    public double TX { get; set; }
    public double TY { get; set; }
    public double Lens { get; set; } = 35.0;
}
