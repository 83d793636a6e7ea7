/*
 * Holds the editable data of one road design: alignment vertices, profile PVIs, the cross-section
 * template, the design vehicle, drawing style and 3D surface settings. These are all public
 * settable properties that System.Text.Json can serialize. RoadDesign also keeps dependent values
 * in step: SetStartStation shifts the profile and extra stakes by the change in start station.
 * ApplyClass refills speed, lanes, widths and maximum grade from RoadStandard. RoadPreset copies
 * part of a design out and back through a JSON round trip, so a preset and the designs it is
 * applied to never share vehicle, template or style objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    /// <summary>Xe thiết kế; các số mặc định chỉ là ví dụ.</summary>
    public sealed class RoadVehicle
    {
        /// <summary>
        /// Example is true by default. While it is true, the audit adds a note to the width,
        /// turning-radius and berm checks.
        /// </summary>
        public string Name { get; set; } = "Xe tự đổ (ví dụ — nhập theo catalogue xe của mỏ)";
        public double Width { get; set; } = 4.0;       // m, bề rộng xe
        public double Tire { get; set; } = 2.0;        // m, đường kính lốp: chiều cao bờ an toàn ≥ 2/3
        public double TurnRadius { get; set; } = 10.0; // m, bán kính quay xe; bán kính quay vòng ≥ 1,7×
        public bool Example { get; set; } = true;      // còn là số ví dụ → kiểm toán ghi rõ
    }

    /// <summary>
    ///     Một đỉnh tuyến. <see cref="Auto"/> = siêu cao/đoạn nối do công cụ chọn; nhập tay thì không còn tự động.
    /// </summary>
    public sealed class RoadPi
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Radius { get; set; }            // m
        public double Super { get; set; }             // %
        public double Runoff { get; set; }            // m — đoạn nối siêu cao
        public double Widening { get; set; }          // m
        public double Spiral { get; set; }            // 0 = không có đường cong chuyển tiếp
        /// <summary>
        /// When true, the audit does not compare superelevation with the required rate. When false,
        /// a manual rate below that rate fails.
        /// </summary>
        public bool Auto { get; set; } = true;
    }

    /// <summary>Một lớp mặt đường.</summary>
    public sealed class PavementLayer
    {
        public string Name { get; set; } = "Lớp mặt";
        public double Thickness { get; set; } = 0.15;
        public string Material { get; set; } = "";
        public double Width { get; set; }
        public double Extend { get; set; }
    }

    /// <summary>Đỉnh đường đỏ.</summary>
    public sealed class RoadPvi
    {
        public double Station { get; set; }
        public double Elevation { get; set; }
        public double Radius { get; set; }
    }

    /// <summary>Mẫu mặt cắt ngang để người thiết kế khai báo.</summary>
    public sealed class CrossTemplate
    {
        /// <summary>
        /// Lane is one side of the roadway. ApplyClass sets it to the total roadway width divided
        /// by two, and the audit doubles it back.
        /// </summary>
        public double Lane { get; set; } = 4.5;              // m, mỗi làn
        public double CrossSlope { get; set; } = 3.0;        // % dốc ngang mặt đường
        public double Shoulder { get; set; } = 1.0;          // m, bề rộng lề
        public double ShoulderSlope { get; set; } = 4.0;     // % dốc ngang lề
        public WideningSide Widen { get; set; }
        public bool Ditch { get; set; } = true;              // nền đào có rãnh thoát nước
        public double DitchBottom { get; set; } = 0.4;       // m
        public double DitchDepth { get; set; } = 0.3;        // m
        public double DitchInner { get; set; } = 1.0;        // hệ số m của m:1
        public double DitchOuter { get; set; } = 1.0;
        public double Cut { get; set; } = 1.0;               // taluy đào m:1
        public double CutBenchEvery { get; set; } = 12.0;    // m: cao hơn thì làm cơ
        public double CutBenchWidth { get; set; } = 2.0;
        public double CutBenchSlope { get; set; } = 5.0;     // % dốc ngang cơ
        public double BermHeight { get; set; }               // 0 = theo lốp xe thiết kế = 2/3 D
        public double Fill { get; set; } = 1.5;              // taluy đắp m:1
        public double FillBenchEvery { get; set; } = 10.0;   // m
        public double FillBenchWidth { get; set; } = 2.0;
        /// <summary>
        /// With either berm on, the audit checks BermHeight. With a side off, fill stations at
        /// least BermMinFill high are reported for that side.
        /// </summary>
        public bool BermLeft { get; set; } = true;           // bờ an toàn
        public bool BermRight { get; set; } = true;
        public double BermMinFill { get; set; } = 1.0;       // m: đắp thấp hơn thì không cần bờ
        public double BermTop { get; set; } = 0.5;           // m
        public double BermSlope { get; set; } = 1.5;         // m:1 hai mái bờ
        public double GroundWidth { get; set; } = 60.0;      // m
        public List<PavementLayer> Pavement { get; set; } = new List<PavementLayer>();
        public bool PavementToSubgrade { get; set; } = true;
        public string StripName { get; set; } = "Bóc hữu cơ / đất phong hoá";
        public double StripDepth { get; set; }               // m
        public double StripExtend { get; set; }              // m
    }

    /// <summary>
    /// Drawing settings: profile, cross-section and plan scales, each given as N of 1:N, plus other
    /// drawing options.
    /// </summary>
    public sealed class RoadStyle
    {
        public double ProfileH { get; set; } = 1000;         // tỷ lệ ngang trắc dọc 1:1000
        public double ProfileV { get; set; } = 100;          // tỷ lệ đứng trắc dọc 1:100
        public double CrossScale { get; set; } = 200;        // tỷ lệ mặt cắt 1:200
        public double PlanScale { get; set; } = 1000;
        public double TextMm { get; set; } = 2.5;
        public int CrossColumns { get; set; } = 5;
        public double CurveStep100 { get; set; } = 5;
        public double CurveStep500 { get; set; } = 10;
        public double CurveStepBig { get; set; } = 20;
        public bool HatchCross { get; set; } = true;
    }

    /// <summary>Cả đồ án của một tuyến.</summary>
    public sealed class RoadDesign
    {
        public string Name { get; set; } = "Tuyến 1";
        public string AxisHandle { get; set; } = "";
        /// <summary>
        /// Change this through SetStartStation so that dependent stations move with it.
        /// </summary>
        public double StartStation { get; set; }
        public RoadClass Class { get; set; }
        public RoadTerrain Terrain { get; set; } = RoadTerrain.Mountain;
        public double Speed { get; set; } = 20;       // km/h
        public int Lanes { get; set; } = 2;
        public VehicleKind WidenKind { get; set; } = VehicleKind.Truck;
        public double MaxGrade { get; set; } = 8.0;   // %
        public RoadVehicle Vehicle { get; set; } = new RoadVehicle();
        /// <summary>
        /// The audit indexes this list by curve vertex.
        /// </summary>
        public List<RoadPi> Pis { get; set; } = new List<RoadPi>();
        public double StakeStep { get; set; } = 20;                  // m
        public bool StakeHundred { get; set; } = true;
        public List<double> ExtraStakes { get; set; } = new List<double>();   // m
        public bool TerrainStakes { get; set; }
        public GroundKind Ground { get; set; }
        public double TerrainAngle { get; set; } = 3;
        public List<RoadPvi> Pvis { get; set; } = new List<RoadPvi>(); // đỉnh đường đỏ
        public CrossTemplate Template { get; set; } = new CrossTemplate();
        public string Preset { get; set; } = "";      // bộ thông số đang dùng ("" = tùy chỉnh)
        public string Surface { get; set; } = "";
        public string GroundLayers { get; set; } = "";
        public int Method { get; set; }
        public RoadStyle Style { get; set; } = new RoadStyle();
        public Road3dSettings Three { get; set; }
        public Dictionary<string, double[]> Placed { get; set; } = new Dictionary<string, double[]>();
        public string Signature { get; set; } = "";

        // Đổi cự ly đầu tuyến: dịch cả đỉnh đường đỏ và cọc thêm.
        public void SetStartStation(double s0)
        {
            // delta must be taken before StartStation is overwritten. For example, moving the
            // start from 0 to 1000 m turns a PVI at 250 m into 1250 m. Alignment vertices are plan
            // coordinates and do not move. A change below 1e-9 only stores the new value.
            double delta = s0 - StartStation;
            StartStation = s0;
            if (Math.Abs(delta) < 1e-9) return;
            foreach (var p in Pvis) p.Station += delta;
            // Builds a new list rather than editing the existing one in place.
            ExtraStakes = ExtraStakes.Select(x => x + delta).ToList();
        }

        // Đổi cấp thì lấy lại tốc độ, mặt cắt và dốc dọc lớn nhất theo tiêu chuẩn.
        public void ApplyClass()
        {
            // For non-mine classes, speed, lanes, the half roadway width and shoulder are
            // overwritten from the standard, replacing manual entries. Mine roads keep Speed and
            // Lanes and derive the half width from the vehicle width, Lanes and PedestrianWay, so
            // those must be set first. MaxGrade is reset in both cases.
            if (Class != RoadClass.Mine)
            {
                Speed = RoadStandard.DesignSpeed(Class, Terrain).Value;
                var cs = RoadStandard.CrossSection(Class, Terrain);
                Lanes = cs.Lanes;
                Template.Lane = cs.Lanes * cs.LaneWidth / 2.0;
                Template.Shoulder = cs.VergeWidth;
            }
            else Template.Lane = RoadStandard.RoadwayWidth(Vehicle.Width, Lanes, PedestrianWay).Value / 2.0;
            MaxGrade = RoadStandard.MaxGrade(Class, Terrain).Value;
        }

        public bool PedestrianWay { get; set; }               // dải cho người đi bộ
    }

    /// <summary>Thiết lập dựng mặt 3D của tuyến.</summary>
    public sealed class Road3dSettings
    {
        public string Base { get; set; } = "";
        public string SurfaceName { get; set; } = "";
        public double Step { get; set; } = 5;
        public string BaseStamp { get; set; } = "";

        // Tên mặt 3D: tên người nhập, nếu trống thì ghép tên nền với tên tuyến.
        public string EffectiveName(string road)
        {
            // Returns the trimmed SurfaceName when it has any non-space text; otherwise it joins
            // the base name and the road name with " + ".
            return SurfaceName.Trim().Length > 0
                ? SurfaceName.Trim()
                : Base + " + " + road;
        }
    }

    /// <summary>Bộ thông số của một phương án tuyến, dùng lại cho các đồ án khác.</summary>
    public sealed class RoadPreset
    {
        public string Name { get; set; } = "";
        public RoadClass Class { get; set; }
        public RoadTerrain Terrain { get; set; }
        public double Speed { get; set; }
        public int Lanes { get; set; }
        public bool PedestrianWay { get; set; }
        public VehicleKind WidenKind { get; set; }
        public double MaxGrade { get; set; }
        public int Method { get; set; }
        public RoadVehicle Vehicle { get; set; } = new RoadVehicle();
        public double StakeStep { get; set; } = 20;
        public CrossTemplate Template { get; set; } = new CrossTemplate();
        public RoadStyle Style { get; set; } = new RoadStyle();

        /// <summary>
        /// Copies class, terrain, speed, lanes, grade, method and stake step, and deep-copies the
        /// vehicle, template and style. Alignment, profile, stakes and surfaces are not part of a
        /// preset.
        /// </summary>
        public static RoadPreset From(RoadDesign d, string name)
        {
            return new RoadPreset
            {
                Name = name, Class = d.Class, Terrain = d.Terrain,
                Speed = d.Speed, Lanes = d.Lanes, PedestrianWay = d.PedestrianWay,
                WidenKind = d.WidenKind, MaxGrade = d.MaxGrade,
                Vehicle = Clone(d.Vehicle), StakeStep = d.StakeStep,
                Template = Clone(d.Template), Style = Clone(d.Style), Method = d.Method,
            };
        }

        /// <summary>
        /// Overwrites the same fields on the design and records the preset name. It does not call
        /// ApplyClass, so the stored values stand as saved. Fresh copies mean later edits to the
        /// design leave the preset unchanged.
        /// </summary>
        public void ApplyTo(RoadDesign d)
        {
            d.Preset = Name;
            d.Class = Class; d.Terrain = Terrain; d.Speed = Speed; d.Lanes = Lanes;
            d.PedestrianWay = PedestrianWay; d.WidenKind = WidenKind; d.MaxGrade = MaxGrade;
            d.Vehicle = Clone(Vehicle); d.StakeStep = StakeStep; d.Template = Clone(Template);
            d.Style = Clone(Style); d.Method = Method;
        }

        private static T Clone<T>(T x)
        {
            // Deep copy made by serializing to JSON and reading it back. Only public properties
            // with getters and setters are carried over.
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(x));
        }

        /// <summary>Hai bộ mặc định: đường trong và ngoài khai trường.</summary>
        public static List<RoadPreset> Defaults()
        {
            // Speed and Lanes are set before ApplyClass because the mine branch keeps them and
            // derives the lane width from them.
            var mine = new RoadDesign { Name = "", Class = RoadClass.Mine, Terrain = RoadTerrain.Mountain, Speed = 20, Lanes = 2 };
            mine.ApplyClass();
            // Class V takes its speed, lanes and widths from ApplyClass; berms are then turned off
            // for this preset.
            var out2 = new RoadDesign { Name = "", Class = RoadClass.V, Terrain = RoadTerrain.Mountain };
            out2.ApplyClass();
            out2.Template.BermLeft = out2.Template.BermRight = false;
            return new List<RoadPreset>
            {
                From(mine, "Đường trong khai trường (QCVN 04, V = 20 km/h)"),
                From(out2, "Đường ngoài khai trường (TCVN 4054 cấp V núi)"),
            };
        }
    }

    /// <summary>Danh sách bộ thông số lưu trong tệp cấu hình.</summary>
    public sealed class RoadPresetStore
    {
        public List<RoadPreset> Presets { get; set; } = new List<RoadPreset>();
    }
}
