/*
 * Maps a print scale to a square sheet size and grid spacing, then tiles the plane into sheets
 * whose south-west corner lies row × size north and col × size east. Any row and column pair
 * therefore fixes one sheet and its name. Cover turns a selected rectangle into the sheets it
 * touches, Neighbors builds the 3×3 block around one sheet, and GridLines gives grid positions
 * along one axis. Sheets are always built through At, which names them with NameOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

// Khung trong hệ mét, mảnh định vị bằng lưới toạ độ có gốc là bội số cạnh mảnh.
// Danh pháp mảnh tự đặt Ở ĐÂY (1 chỗ): tên mảnh = [N0 km]-[E0 km] (vd "336-1802"),
// khoảng lưới = tỷ lệ / 10 (1:1000 → 100m).
public sealed record SheetSpec(int Scale, double Size)
{
    public static readonly int[] Scales = [500, 1000, 2000, 5000];
    public static SheetSpec Default(int scale) => new(scale, scale / 2.0); // 50cm/cạnh trên giấy

    public double Grid => Scale / 10.0;       // mét thực địa
    public double PaperCm => Size / Scale * 100.0;
}

public sealed record MapSheet(long Row, long Col, double N0, double E0, double Size, string Name)
{
    public double N1 => N0 + Size;
    public double E1 => E0 + Size;
}

public static class MapSheets
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Danh pháp "[N0 km]-[E0 km]" làm tròn tối thiểu: km nguyên (vd "336-1802") khi cạnh mảnh
    // bội 1000m, cạnh ≥ 1000m còn lại 1 chữ số thập phân.
    public static string NameOf(double n0, double e0, double size)
    {
        // Picks the fewest decimal places that keep corners distinct: size 500 gives 1 place, so
        // n0 336000 becomes "336.0"; size 250 gives 2 places, so 336250 becomes "336.25".
        int dp = size >= 1000
            ? (size % 1000 == 0 ? 0 : 1)
            // Cạnh < 1000m: bội 100m → km 1 chữ số; còn lại → km 2 chữ số
            : (size % 100 == 0 ? 1 : 2);
        string f = dp == 0 ? "0" : "0." + new string('0', dp);
        return $"{(n0 / 1000).ToString(f, Inv)}-{(e0 / 1000).ToString(f, Inv)}";
    }

    public static MapSheet At(long row, long col, double size)
        => new(row, col, row * size, col * size, size, NameOf(row * size, col * size, size));

    public static List<MapSheet> Cover(double nMin, double eMin, double nMax, double eMax, double size)
    {
        if (size <= 0) throw new ArgumentException("Kích thước mảnh phải dương.");
        // Corners may arrive in either order, and swapping makes min ≤ max before flooring.
        if (nMax < nMin) (nMax, nMin) = (nMin, nMax);
        if (eMax < eMin) (eMax, eMin) = (eMin, eMax);
        // Guard: bản vẽ TRỐNG → bounds ~±1e20 và floor/int64 cast tràn
        if (!(Math.Abs(nMin) < 1e9 && Math.Abs(nMax) < 1e9 && Math.Abs(eMin) < 1e9 && Math.Abs(eMax) < 1e9))
            throw new ArgumentException("Vùng chọn không hợp lệ (bản vẽ trống?) — chọn vùng bằng 2 góc.");
        // Ước tính TRƯỚC khi cấp phát (chặn 2000 mảnh)
        double approx = (Math.Floor((nMax - 1e-9) / size) - Math.Floor(nMin / size) + 1)
                      * (Math.Floor((eMax - 1e-9) / size) - Math.Floor(eMin / size) + 1);
        // The count is estimated in doubles before any cast to long or list allocation, so a huge
        // selection fails fast.
        if (approx > 2000) throw new ArgumentException($"Vùng chọn cần {approx:0} mảnh — quá nhiều, chọn vùng nhỏ hơn hoặc tỷ lệ nhỏ hơn.");
        // Upper edges subtract 1e-9 so that a max lying exactly on a sheet boundary adds no extra
        // row or column: with size 500, nMin 0 and nMax 1000, rows run 0 to 1, not 0 to 2.
        long r0 = (long)Math.Floor(nMin / size), r1 = (long)Math.Floor((nMax - 1e-9) / size);
        long c0 = (long)Math.Floor(eMin / size), c1 = (long)Math.Floor((eMax - 1e-9) / size);
        var list = new List<MapSheet>();
        // Hàng trên = N lớn = row lớn
        for (long row = r1; row >= r0; row--)
            for (long col = c0; col <= c1; col++)
                list.Add(At(row, col, size));
        return list;
    }

    public static MapSheet[,] Neighbors(MapSheet s)
    {
        // Index [0,0] is the north-west sheet (row+1, col−1) and [1,1] is s rebuilt from its own
        // row and column, so the array reads like the map with north at the top.
        var g = new MapSheet[3, 3];
        for (int dr = 0; dr < 3; dr++)
            for (int dc = 0; dc < 3; dc++)
                g[dr, dc] = At(s.Row + 1 - dr, s.Col - 1 + dc, s.Size);
        return g;
    }

    // Các vạch lưới trong khoảng (bội số step, m thực địa).
    public static List<double> GridLines(double from, double to, double step)
    {
        var list = new List<double>();
        // Starts at the first multiple of step at or above from. The −1e-9 keeps a from that
        // already sits on a multiple, and the +1e-6 keeps to: from 150, to 400, step 100 gives
        // 200, 300, 400. Rounding trims drift from repeated addition.
        for (double v = Math.Ceiling(from / step - 1e-9) * step; v <= to + 1e-6; v += step)
            list.Add(Math.Round(v, 6));
        return list;
    }
}
