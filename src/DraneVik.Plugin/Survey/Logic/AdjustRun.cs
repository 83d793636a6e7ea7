/*
 * Runs the whole adjustment of a project and gathers every result into one AdjustOutcome. Run uses
 * either the joint 3D adjustment or separate height and plan adjustments. It always adds an
 * approximate traverse adjustment for comparison, may suggest the other angle convention, and
 * fills the tolerance check lists and warnings. AdjustOutcome.UseApprox then decides which plan
 * result NewPoints and AllPass rely on, and NewPoints merges those plan coordinates with the
 * adjusted heights by point name.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kết quả bình sai tổng: mặt bằng + độ cao + so hạn sai.</summary>
public sealed class AdjustOutcome
{
    public PlanResult? Plan { get; set; }
    public string? PlanError { get; set; }
    /// <summary>Bình sai gần đúng đường chuyền — dùng khi UseApprox.</summary>
    public TraverseResult? Traverse { get; set; }
    /// <summary>Ghi chú từ bước 2 (bình sai gần đúng đường chuyền).</summary>
    public string TraverseNote { get; set; } = "";
    public HeightResult? Height { get; set; }
    public string? HeightError { get; set; }
    public ToleranceGrade? PlanGrade { get; set; }
    public ToleranceGrade? HeightGrade { get; set; }
    /// <summary>Người dùng chọn áp dụng bình sai gần đúng chứ không phải bình sai chặt chẽ.</summary>
    public bool UseApprox { get; set; }
    /// <summary>Gợi ý đổi kiểu góc, null nếu f_β đã đạt với kiểu đã chọn hoặc không có phương án tốt hơn.</summary>
    public AngleKind? SuggestAngleKind { get; set; }
    public List<ToleranceCheck> PlanChecks { get; } = new();
    public List<ToleranceCheck> TraverseChecks { get; } = new();
    public List<ToleranceCheck> HeightChecks { get; } = new();
    public List<string> Warnings { get; } = new();
    public bool AnyResult => Plan != null || Traverse != null || Height != null;
    /// <summary>Mọi kiểm tra đều đạt (Pass == null → coi như đạt); kiểm đường chuyền chỉ tính khi UseApprox.</summary>
    public bool AllPass => PlanChecks.Concat(UseApprox ? TraverseChecks : new List<ToleranceCheck>())
        .Concat(HeightChecks).All(c => c.Pass != false);

    /// <summary>Tọa độ điểm mới sau bình sai: đường chuyền gần đúng nếu UseApprox, ngược lại lưới chặt;
    /// độ cao lấy từ bình sai độ cao (N/E = NaN nếu điểm không có kết quả mặt bằng).</summary>
    public List<ControlPoint> NewPoints()
    {
        // Keys ignore case, so "p1" and "P1" become one point, and a later entry with the same
        // name replaces an earlier one.
        var map = new Dictionary<string, ControlPoint>(StringComparer.OrdinalIgnoreCase);
        if (UseApprox && Traverse != null)
        {
            foreach (var r in Traverse.Rows.Where(r => !r.Known))
                map[r.Name] = new ControlPoint { Name = r.Name, N = r.Pos.N, E = r.Pos.E };
        }
        else if (Plan != null)
        {
            foreach (var q in Plan.Points.Where(p => !p.Fixed))
                map[q.Name] = new ControlPoint { Name = q.Name, N = q.Pos.N, E = q.Pos.E };
        }
        if (Height != null)
            foreach (var h in Height.Points.Where(p => !p.Fixed))
            {
                // A point that has a plan result is copied with `with` before its height is set; a
                // point with only a height gets NaN for N and E.
                var cp = map.TryGetValue(h.Name, out var exist) ? exist with { } : new ControlPoint
                {
                    Name = h.Name,
                    N = double.NaN, E = double.NaN
                };
                cp = cp with { H = h.H };
                map[h.Name] = cp;
            }
        // Output is ordered by name through NaturalComparer.Instance, not in the order the
        // adjustment results came.
        return map.Values.OrderBy(p => p.Name, NaturalComparer.Instance).ToList();
    }
}

public static class AdjustRun
{
    /// <summary>
    /// Per-angle factor for the f_β limit when the project has no plan grade: the limit is this
    /// times the square root of the angle count, so 9 angles give 60 × 3 = 180.
    /// </summary>
    public const double FBetaFallback = 60.0;

    /// <summary>Bình sai toàn bộ hồ sơ: mặt bằng + độ cao, đối chiếu hạn sai.</summary>
    /// <param name="cs">Hệ tọa độ mặt phẳng chiếu (tùy chọn).</param>
    public static AdjustOutcome Run(AdjProject p, ToleranceTable table, bool useApprox = false, CoordSystem? cs = null)
    {
        var o = new AdjustOutcome
        {
            UseApprox = useApprox,
            PlanGrade = table.Find(p.PlanGrade),
            HeightGrade = table.Find(p.HeightGrade)
        };
        // Hồ sơ 3D: bình sai đồng thời mặt bằng + độ cao.
        bool is3d = p.ThreeD && p.Slopes.Any(s => !s.Off);
        // Trị đo dốc → trị đo ngang cho các bước sau; Adjust3D dùng hồ sơ gốc.
        {
            // src keeps the slope observations for Adjust3D. The variable p is replaced by the
            // reduced copy, which every later step reads, including TraverseInput, because
            // TraverseInput captures the variable.
            var src = p;
            p = p.WithSlopesReduced();
            // is3d needs the ThreeD flag and at least one slope that is not off; Plan and Height
            // then both come from Adjust3D, and the separate height and plan runs below are
            // skipped.
            if (is3d)
            {
                // Adjust3D ném ArgumentException khi dữ liệu không đủ → ghi vào PlanError.
                try { (o.Plan, o.Height) = Adjust3D.Run(src, cs); }
                catch (ArgumentException ex) { o.PlanError = "Bình sai 3D: " + ex.Message; }
                // Height checks are added only when Adjust3D returned; on failure only PlanError
                // is set and Height stays null.
                if (o.Height != null)
                    o.HeightChecks.AddRange(ToleranceEval.Height(o.Height, o.HeightGrade));
            }
        }
        // A levelling failure goes to HeightError and leaves Height null, so the plan and traverse
        // steps below get no heights.
        if (!is3d && p.HasHeight)
        {
            try
            {
                o.Height = LevelAdjust.Run(p, o.HeightGrade);
                o.HeightChecks.AddRange(ToleranceEval.Height(o.Height, o.HeightGrade));
            }
            catch (ArgumentException ex) { o.HeightError = ex.Message; }
        }
        if (p.HasPlan)
        {
            // Adjusted heights keyed by name, or null when there is no height result; ToDictionary
            // needs the names to be distinct ignoring case.
            var adjustedHeights = o.Height?.Points.ToDictionary(x => x.Name, x => x.H, StringComparer.OrdinalIgnoreCase);
            if (!is3d)
            {
                try { o.Plan = PlanAdjust.Run(p, cs, adjustedHeights); }
                catch (ArgumentException ex) { o.PlanError = ex.Message; }
            }
            // Bước 2: bình sai gần đúng đường chuyền — luôn chạy để so.
            // Nếu f_β của kiểu góc đang chọn vượt hạn thì thử kiểu còn lại; đạt hạn thì gợi ý đổi.
            var traverse = TraverseApprox.TryRun(TraverseInput(p.AngleKind), out var trNote, cs, adjustedHeights);
            o.Traverse = traverse;
            o.TraverseNote = trNote;
            if (traverse != null && !double.IsNaN(traverse.FBeta)
                && p.Angles.Any(a => !a.Off))
            {
                // Limit from the grade, or the fallback: 4 angles give 60 × 2 = 120, and zero
                // angles give 60 because Max keeps the factor at 1.
                double fBetaLimit = o.PlanGrade?.FBetaLimit(traverse.AngleCount)
                                 ?? FBetaFallback * Math.Sqrt(Math.Max(traverse.AngleCount, 1));
                var kindAlt = p.AngleKind == AngleKind.Right ? AngleKind.Left : AngleKind.Right;
                // The other convention is tried only when the chosen one exceeds the limit, and it
                // is suggested only when its own f_β stays within that same limit.
                if (Math.Abs(traverse.FBeta) > fBetaLimit)
                {
                    var altFb = TraverseApprox.TryRun(TraverseInput(kindAlt), out var altNote, cs, adjustedHeights);
                    if (altFb != null && !double.IsNaN(altFb.FBeta)
                        && Math.Abs(altFb.FBeta) <= fBetaLimit)
                    {
                        o.SuggestAngleKind = kindAlt;
                        o.Warnings.Add(
                            $"Có vẻ là {(kindAlt == AngleKind.Right ? "góc phải" : "góc trái")} — đổi? " +
                            $"Với kiểu góc đang chọn f_β = {traverse.FBeta:0.0}\" vượt hạn ±{fBetaLimit:0.0}\"; " +
                            $"nếu là {(kindAlt == AngleKind.Right ? "góc phải" : "góc trái")} thì " +
                            $"f_β = {altFb.FBeta:0.0}\" (đạt). Đổi ở thẻ Thiết lập → Kiểu góc rồi bấm Tính.");
                    }
                }
            }
            // Cạnh dùng kiểm sai số: cạnh rút gọn từ lưới chặt nếu có, cạnh gốc nếu không.
            var distsChk = o.Plan?.ReducedDistances
                             ?? p.Distances.Where(d => !d.Off).ToList();
            var dists = distsChk.Select(d => d.Dist).ToList();
            // Without a plan grade no plan or traverse checks are added, so AllPass then judges
            // only the height checks.
            if (o.PlanGrade != null)
            {
                if (o.Plan != null)
                    o.PlanChecks.AddRange(ToleranceEval.Plan(o.Plan, o.PlanGrade, dists));
                if (o.Traverse != null)
                    o.TraverseChecks.AddRange(ToleranceEval.Traverse(o.Traverse, o.PlanGrade));
            }
            // If the approximate run produced nothing, UseApprox is switched off, so NewPoints and
            // AllPass fall back to the grid result; trNote carries the reason into the warning.
            if (useApprox && o.Traverse == null)
            {
                o.UseApprox = false;
                o.Warnings.Add($"Không áp dụng được bình sai gần đúng ({trNote}) — dùng kết quả bình sai chặt.");
            }
            // This warning is added only for the listed grade codes, and only when the approximate
            // result is really used.
            if (o.UseApprox && p.PlanGrade is "hamlo1" or "hamlo2" or "khuvuc")
                o.Warnings.Add("TCVN 10673:2015 yêu cầu lưới khống chế cơ sở hầm lò và lưới khu vực " +
                               "bình sai chặt chẽ (6.2.4.3, 4.2.1.16) — kết quả gần đúng chỉ để đối chiếu.");
        }
        // A project with neither plan nor height data runs no adjustment, and the outcome holds
        // only this warning.
        if (!p.HasPlan && !p.HasHeight)
            o.Warnings.Add("Hồ sơ chưa có trị đo.");
        return o;

        // Input cho bình sai gần đúng đường chuyền: có kết quả lưới chặt thì dùng cạnh rút gọn và
        // phương vị lưới với hệ số chiếu 1; góc phải đổi sang góc trái; thêm góc suy từ hướng đo.
        // <kind> = kiểu góc dùng để tính thử.
        AdjProject TraverseInput(AngleKind kind)
        {
            // Each call starts from p.Clone() and overrides the fields below; it runs a second
            // time when the other angle kind is tried.
            var tp = p.Clone();
            tp.AngleKind = kind;
            if (o.Plan != null)
            {
                tp.Distances = o.Plan.ReducedDistances;
                tp.Azimuths = o.Plan.GridAzimuths;
                // Distances and azimuths are taken from the grid result as they are: a factor of
                // 1, zero prism and ppm terms and ReduceMode.Factor stop the traverse step from
                // changing them again.
                tp.GridFactor = 1.0;
                tp.PrismMm = 0;
                tp.AtmPpm = 0;
                tp.Reduce = ReduceMode.Factor;
            }
            if (tp.AngleKind == AngleKind.Right)
            {
                // Right angles are turned into left ones through LeftAngle, so the traverse step
                // always receives AngleKind.Left.
                tp.Angles = tp.Angles.Select(f => f with { Deg = tp.LeftAngle(f) }).ToList();
                tp.AngleKind = AngleKind.Left;
            }
            // Hướng đo cùng trạm, cùng lần đo → góc giữa hai hướng liền kề.
            foreach (var grp in p.Directions.Where(d => !d.Off)
                         .GroupBy(d => (At: d.At.Trim().ToUpperInvariant(), Set: d.Set.Trim())))
            {
                // Directions are grouped by station (trimmed, upper case) and by set. Within a
                // group, each pair of consecutive readings in input order gives one angle, later
                // minus earlier: 350° then 20° gives Norm360(20 − 350) = 30°. These angles are
                // added after the right-to-left conversion, so they enter as left angles.
                var dg = grp.ToList();
                for (int k = 0; k + 1 < dg.Count; k++)
                    tp.Angles.Add(new AngleObs
                    {
                        Back = dg[k].To, At = dg[k].At, Fore = dg[k + 1].To,
                        Deg = Logic.Angle.Norm360(dg[k + 1].Deg - dg[k].Deg),
                    });
            }
            return tp;
        }
    }
}
