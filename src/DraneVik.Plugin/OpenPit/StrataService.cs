/*
 * Computes cut, coal and fill volumes per elevation band for a section set and shapes them into
 * report tables. Each section line with both a before and an after profile gets its cut, coal and
 * fill areas split by band. Each interval's volume between neighbouring sections is computed from
 * total areas and then shared among the bands by their area fraction. Optional edge blocks are
 * shared the same way, using the first or last section. Compute yields a StrataReport, and
 * LevelNumbers, LevelRows and LevelFields turn it into rounded cells and field data with a closing
 * total row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Khối lượng THEO MỨC (độ cao) bằng phương pháp mặt cắt: diện tích đào /
    /// than / đắp giữa bề mặt TRƯỚC và SAU của từng mặt cắt chia theo các dải mức.
    /// </summary>
    public static class StrataService
    {
        /// <summary>
        /// Nhãn cột khối lượng thực bóc (m³).
        /// </summary>
        public const string ThucBocLabel = "Khối lượng thực bóc (m³)";

        /// <summary>
        /// Throws UserException when no section line has a before/after pair or when the custom
        /// level list fails validation; otherwise returns band rows from highest to lowest plus one
        /// summary row per section.
        /// </summary>
        public static StrataReport Compute(SectionSet set, IReadOnlyDictionary<string, TinModel> tins)
        {
            List<SectionResult> results = SectionService.Compute(set, tins);
            List<(SectionLine Line, Profile B, Profile A, (Profile B, Profile A)? Seam)> pairs
                = new List<(SectionLine, Profile, Profile, (Profile, Profile)?)>();
            foreach (SectionResult r in results)
            {
                (Profile B, Profile A)? ba = SectionService.BeforeAfter(set, r.Line, r.Profiles);
                // A section without a before/after pair is dropped completely, so it adds no areas
                // and does not bound any interval.
                if (!ba.HasValue)
                {
                    continue;
                }

                // Seam may be empty for this line, and its coal areas then stay zero in every
                // band.
                pairs.Add((r.Line, ba.Value.B, ba.Value.A, SectionService.Seam(set, r.Profiles)));
            }

            if (pairs.Count == 0)
            {
                throw new UserException(
                    "Hệ tuyến \"" + set.Name + "\" chưa chọn bề mặt TRƯỚC / SAU "
                    + "(hộp thoại Mặt cắt) hoặc các tuyến nằm ngoài bề mặt.");
            }

            // The report gets coal and rock columns as soon as any single section has a seam pair.
            bool seam = pairs.Any(p => p.Seam.HasValue);
            // These bounds span both profiles of every kept section and are used only to build
            // even bands.
            double minZ = pairs.Min(p => Math.Min(p.B.MinZ, p.A.MinZ));
            double maxZ = pairs.Max(p => Math.Max(p.B.MaxZ, p.A.MaxZ));

            List<LevelRange> levels;
            if (set.StrataCustom)
            {
                // The list is sorted by Lo before Validate, and the later row reversal relies on
                // this ascending order.
                levels = LevelList.FromArrays(set.StrataLevels)
                    .OrderBy(r => r.Lo).ToList();
                string err = LevelList.Validate(levels);
                if (err != null)
                {
                    throw new UserException("Danh sách mức: " + err);
                }
            }
            else
            {
                levels = LevelList.Even(set.StrataBase, set.StrataStep, minZ, maxZ);
            }

            int lc = levels.Count;
            double[][] aCut = new double[pairs.Count][];
            double[][] aCoal = new double[pairs.Count][];
            double[][] aFill = new double[pairs.Count][];
            // Base arrays hold the area lying outside every band; they are filled only for custom
            // levels and stay zero for even bands.
            double[] baseCut = new double[pairs.Count];
            double[] baseCoal = new double[pairs.Count];
            double[] baseFill = new double[pairs.Count];
            List<StrataSection> secRows = new List<StrataSection>();

            for (int p = 0; p < pairs.Count; p++)
            {
                (SectionLine ln, Profile bef, Profile aft, (Profile B, Profile A)? seamA)
                    = pairs[p];
                aCut[p] = new double[lc];
                aCoal[p] = new double[lc];
                aFill[p] = new double[lc];
                for (int j = 0; j < lc; j++)
                {
                    double? lo = levels[j].Lo;
                    double? hi = levels[j].Hi;
                    // Lo and Hi are passed as nullable values, so a band may be open on one side.
                    aCut[p][j] = SectionStrata.CutArea(bef, aft, lo, hi);
                    aFill[p][j] = SectionStrata.FillArea(bef, aft, lo, hi);
                    if (seamA.HasValue)
                    {
                        // Coal area is the cut area limited further by the seam's before and after
                        // profiles, so it never belongs to a band other than its cut.
                        aCoal[p][j] = SectionStrata.CutArea(
                            bef, aft, lo, hi, seamA.Value.B, seamA.Value.A);
                    }
                }

                if (set.StrataCustom)
                {
                    // Calling with null bounds gives the whole cut area, and subtracting the band
                    // sum leaves the part outside all bands: a total of 30 m² with bands summing
                    // to 28 m² gives 2 m². It is clamped at zero when the bands add up to more
                    // than the total.
                    double trB = SectionStrata.CutArea(bef, aft, null, null);
                    baseCut[p] = Math.Max(
                        0, trB - aCut[p].Sum());
                    baseFill[p] = Math.Max(
                        0, SectionStrata.FillArea(bef, aft, null, null)
                        - aFill[p].Sum());
                    if (seamA.HasValue)
                    {
                        // Phần than nằm ngoài mọi dải mức của mặt cắt.
                        baseCoal[p] = Math.Max(0, SectionStrata.CutArea(
                            bef, aft, null, null,
                            seamA.Value.B, seamA.Value.A) - aCoal[p].Sum());
                    }

                    // Phần dư dưới 1e-9 m² coi như 0.
                    if (baseCut[p] < 1e-9) baseCut[p] = 0;
                    if (baseFill[p] < 1e-9) baseFill[p] = 0;
                    if (baseCoal[p] < 1e-9) baseCoal[p] = 0;
                }

                // Section totals are the band sum plus the outside part, so with custom levels
                // they equal the full unbanded area.
                secRows.Add(new StrataSection(
                    ln.Name, ln.Station, aCut[p].Sum() + baseCut[p],
                    aCoal[p].Sum() + baseCoal[p],
                    aFill[p].Sum() + baseFill[p]));
            }

            SectionVolumeMethod method = SectionVolumeMethods.CalcMethod(set);
            double[] cutC = new double[lc];
            double[] coalC = new double[lc];
            double[] fillC = new double[lc];
            double baseCutC = 0;
            double baseCoalC = 0;
            double baseFillC = 0;
            // Only consecutive entries are paired, and the interval length is their station
            // difference, so the result follows the order SectionService.Compute returns.
            for (int i = 0; i + 1 < pairs.Count; i++)
            {
                double len = pairs[i + 1].Line.Station - pairs[i].Line.Station;
                double ac = aCut[i].Sum() + baseCut[i];
                double an = aCut[i + 1].Sum() + baseCut[i + 1];
                // ncoal and nn hold the fill areas at the start and end of the interval.
                double ncoal = aFill[i].Sum() + baseFill[i];
                double nn = aFill[i + 1].Sum() + baseFill[i + 1];
                // Volumes come from total areas rather than per band, so the band shares below add
                // back up to the interval volume.
                double vC = SectionVolume.Between(ac, an, len, method);
                double vN = SectionVolume.Between(ncoal, nn, len, method);
                for (int j = 0; j < lc; j++)
                {
                    // When both ends have no cut area the division is skipped, so no cut or coal
                    // is added to any band for this interval.
                    if (ac + an > 1e-9)
                    {
                        // Each band gets the volume times its share of both end areas: vC 100 m³,
                        // ac+an 50 m² and band areas 10 and 15 m² give 100·25/50 = 50 m³.
                        cutC[j] += vC * (aCut[i][j] + aCut[i + 1][j]) / (ac + an);
                        // Coal uses the cut volume and cut denominator because coal area is a part
                        // of the cut area.
                        coalC[j] += vC * (aCoal[i][j] + aCoal[i + 1][j])
                            / (ac + an);
                    }

                    if (ncoal + nn > 1e-9)
                    {
                        fillC[j] += vN * (aFill[i][j] + aFill[i + 1][j])
                            / (ncoal + nn);
                    }
                }

                // The outside part takes the remaining share with the same ratio, so bands plus
                // base equal vC.
                if (ac + an > 1e-9)
                {
                    baseCutC += vC * (baseCut[i] + baseCut[i + 1]) / (ac + an);
                    baseCoalC += vC * (baseCoal[i] + baseCoal[i + 1]) / (ac + an);
                }

                if (ncoal + nn > 1e-9)
                {
                    baseFillC += vN * (baseFill[i] + baseFill[i + 1])
                        / (ncoal + nn);
                }
            }

            // Khối ven rìa chia cho các dải mức theo tỷ lệ diện tích của mặt cắt đầu / cuối.
            if (SectionVolumeMethods.CalcEdgeBlocks(set) && pairs.Count >= 2)
            {
                // Volumes is recomputed for the whole set, and only the rows flagged Edge are
                // kept.
                foreach (SectionVolumeRow edge in SectionService.Volumes(
                    set, results, tins).Where(v => v.Edge))
                {
                    // An edge row whose From equals "Ven rìa" is shared by the first section's
                    // band fractions; any other edge row uses the last section.
                    int idx = edge.From == "Ven rìa" ? 0 : pairs.Count - 1;
                    double bac = aCut[idx].Sum() + baseCut[idx];
                    double bcn = aFill[idx].Sum() + baseFill[idx];
                    for (int j = 0; j < lc; j++)
                    {
                        if (bac > 1e-9)
                        {
                            // Edge cut of 40 m³ with a band area of 5 m² out of 20 m² adds 40·5/20
                            // = 10 m³ to that band.
                            cutC[j] += edge.Cut * aCut[idx][j] / bac;
                            coalC[j] += edge.Cut * aCoal[idx][j] / bac;
                        }

                        if (bcn > 1e-9)
                        {
                            fillC[j] += edge.Fill * aFill[idx][j] / bcn;
                        }
                    }

                    if (bac > 1e-9)
                    {
                        baseCutC += edge.Cut * baseCut[idx] / bac;
                        baseCoalC += edge.Cut * baseCoal[idx] / bac;
                    }

                    if (bcn > 1e-9)
                    {
                        baseFillC += edge.Fill * baseFill[idx] / bcn;
                    }
                }
            }

            List<StrataRow> rows = new List<StrataRow>();
            for (int j = 0; j < lc; j++)
            {
                // With even bands, empty bands are dropped; with custom levels every listed band
                // is kept even at zero.
                if (cutC[j] > 1e-6 || fillC[j] > 1e-6 || set.StrataCustom)
                {
                    rows.Add(new StrataRow(levels[j].Lo, levels[j].Hi, cutC[j],
                        coalC[j], fillC[j], false));
                }
            }

            // Reversing puts the highest band first, since custom levels were sorted ascending by
            // Lo.
            rows.Reverse();
            if (set.StrataCustom)
            {
                if (baseCutC > 1e-6 || baseFillC > 1e-6)
                {
                    // The outside row has NaN bounds and is added after the reversal so it stays
                    // last; it appears only when its cut or fill is not negligible.
                    rows.Add(new StrataRow(double.NaN, double.NaN,
                        baseCutC, baseCoalC, baseFillC, true));
                }
            }

            return new StrataReport(set.Name, seam, rows, secRows);
        }

        /// <summary>
        /// Column order matches the cells SectionRows builds for each section.
        /// </summary>
        public static readonly string[] SectionHeader = new[]
        {
            "Mặt cắt", "Lý trình (m)", "Diện tích đào (m²)",
            "Diện tích than (m²)", "Diện tích đất đá (m²)",
            "Diện tích đắp (m²)"
        };

        public static string[] LevelHeader(bool seam, double fillSwell = 0)
        {
            string[] head = seam
                ? new[] { "Mức", "Khối lượng đào (m³)", "Khối lượng than (m³)",
                    "Khối lượng đất đá (m³)", "Khối lượng đắp (m³)" }
                : new[] { "Mức", "Khối lượng đào (m³)", "Khối lượng đắp (m³)" };
            // The net-stripping column is appended only when fillSwell is positive, matching the
            // extra column LevelNumbers and LevelFields add.
            return head.Concat(
                fillSwell > 0 ? new[] { ThucBocLabel } : Array.Empty<string>()).ToArray();
        }

        /// <summary>
        /// Dữ liệu trường của bảng mức: cùng phép làm tròn với <see cref="LevelRows"/>;
        /// dòng cuối là dòng Tổng.
        /// </summary>
        public static FieldData LevelFields(StrataReport r, double fillSwell = 0)
        {
            FieldData fd = new FieldData()
                .Has("MUC", "MUC_DUOI", "MUC_TREN", "V_DAO", "V_DAP", "TY_LE");
            if (r.HasSeam)
            {
                fd.Has("V_THAN", "V_DATDA");
            }

            if (fillSwell > 0)
            {
                fd.Has("V_THUCBOC");
            }

            List<string[]> cells = LevelRows(r, fillSwell);
            // The fill cell comes after cut, coal and rock when there is a seam, and directly
            // after cut otherwise.
            int fillIdx = r.HasSeam ? 4 : 2;
            double cutTotal = r.Cut;
            // The extra pass with i equal to the level count reads the total row that LevelRows
            // appends.
            for (int i = 0; i <= r.Levels.Count; i++)
            {
                bool rest = i == r.Levels.Count;
                string[] cr = cells[i];
                Dictionary<string, FieldValue> row = fd.NewRow();
                row["MUC"] = FieldValue.Of(cr[0]);
                // Bounds are left out for the total row and for rows marked Outside.
                if (!rest && !r.Levels[i].Outside)
                {
                    row["MUC_DUOI"] = FieldValue.Of(
                        r.Levels[i].From, VolumeService.F(r.Levels[i].From));
                    row["MUC_TREN"] = FieldValue.Of(
                        r.Levels[i].To, VolumeService.F(r.Levels[i].To));
                }

                // Fields store the raw values together with the rounded text from the cells, so
                // the shown numbers match LevelRows.
                double lc = rest ? r.Cut : r.Levels[i].Cut;
                double ln = rest ? r.Coal : r.Levels[i].Coal;
                double lf = rest ? r.Fill : r.Levels[i].Fill;
                row["V_DAO"] = FieldValue.Of(lc, cr[1]);
                if (r.HasSeam)
                {
                    row["V_THAN"] = FieldValue.Of(ln, cr[2]);
                    // Rock is cut minus coal, the same split the rock column uses.
                    row["V_DATDA"] = FieldValue.Of(lc - ln, cr[3]);
                }

                row["V_DAP"] = FieldValue.Of(lf, cr[fillIdx]);
                if (fillSwell > 0)
                {
                    row["V_THUCBOC"] = FieldValue.Of(
                        VolumeRounding.Net(lc, lf, fillSwell), cr[fillIdx + 1]);
                }

                // Percent of the report's total cut; the total row gives 100 when cut is positive,
                // and zero total cut yields 0 instead of dividing by zero.
                double rt = cutTotal > 0 ? lc / cutTotal * 100 : 0;
                row["TY_LE"] = FieldValue.Of(rt, rt.ToString("0.0", VolumeService.Num));
            }

            return fd;
        }

        /// <summary>
        /// Dòng mức của bảng khối lượng theo mức, thêm dòng Tổng cuối = tổng các số đã làm tròn.
        /// </summary>
        public static List<string[]> LevelRows(
            StrataReport r, double fillSwell = 0)
        {
            List<long[]> cols = LevelNumbers(r, fillSwell);
            // Each level row is its label followed by column i of every rounded column.
            List<string[]> rows = r.Levels.Select((l, i) =>
                Enumerable.Concat(new[] { LevelLabel(l) },
                    cols.Select(c => VolumeService.N(c[i]))).ToArray()).ToList();
            // The total row sums the already-rounded integers, so it always equals the sum of the
            // numbers shown above it.
            rows.Add(Enumerable.Concat(new[] { "Tổng" },
                cols.Select(c => VolumeService.N(c.Sum()))).ToArray());
            return rows;
        }

        /// <summary>
        /// Số đã làm tròn theo cột: đào, (than, đất đá), đắp, (thực bóc).
        /// </summary>
        public static List<long[]> LevelNumbers(StrataReport r, double fillSwell = 0)
        {
            (long[] cutN, long[] coalN, long[] rockN) = VolumeRounding.RoundCutCoal(
                r.Levels.Select(l => l.Cut).ToList(),
                r.Levels.Select(l => l.Coal).ToList());
            // Column order here must match LevelHeader and the cell indices LevelFields reads.
            List<long[]> cols = new List<long[]> { cutN };
            if (r.HasSeam)
            {
                cols.Add(coalN);
                cols.Add(rockN);
            }

            // Fill is rounded to its own total, separately from the joint cut and coal rounding.
            cols.Add(VolumeService.RoundToTotal(r.Levels.Select(l => l.Fill).ToList()));
            if (fillSwell > 0)
            {
                cols.Add(VolumeRounding.RoundNet(
                    r.Levels.Select(l => l.Cut).ToList(),
                    r.Levels.Select(l => l.Fill).ToList(), fillSwell));
            }

            return cols;
        }

        public static string LevelNote(SectionSet set)
        {
            string note = VolumeService.SectionNote(
                SectionVolumeMethods.CalcMethod(set),
                SectionVolumeMethods.CalcEdgeBlocks(set),
                set.Sheet.FillSwell, null);
            // No strata note is produced when SectionNote gives none for this method and edge
            // setting.
            if (note == null)
            {
                return null;
            }

            return "Khối lượng từng khoảng mặt cắt tính trên tổng diện tích rồi chia cho các mức "
                + "theo tỷ lệ diện tích dải → tổng các mức = tổng theo mặt cắt. "
                + (set.StrataCustom
                    ? "Mức chia không đều theo danh sách người tính nhập; phần nằm ngoài mọi dải "
                        + "ghi dòng \"Ngoài các mức đã chia\". "
                    : "")
                + note;
        }

        public static List<string[]> SectionRows(StrataReport r)
        {
            // The label pairs the section name with its primed name, and the rock area is cut
            // minus coal, matching SectionHeader.
            return r.Sections.Select(s => new[]
            {
                s.Name + " - " + s.Name + "'", VolumeService.F(s.Station),
                VolumeService.F(s.Cut), VolumeService.F(s.Coal),
                VolumeService.F(s.Cut - s.Coal), VolumeService.F(s.Fill)
            }).ToList();
        }

        public static string Title(SectionSet set)
        {
            // The set name is upper-cased with invariant culture, so the title does not vary with
            // locale.
            return "KHỐI LƯỢNG THEO MỨC (PHƯƠNG PHÁP MẶT CẮT) - " + set.Name.ToUpperInvariant();
        }

        public static string SectionTitle(SectionSet set)
        {
            return "DIỆN TÍCH THAN / ĐẤT ĐÁ TRÊN MẶT CẮT - " + set.Name.ToUpperInvariant();
        }

        internal static string LevelLabel(StrataRow l)
        {
            return l.Label;
        }
    }
}
