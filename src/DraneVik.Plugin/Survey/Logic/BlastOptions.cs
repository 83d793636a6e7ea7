/*
 * Immutable record of blast-hole grid settings with defaults; callers change single values through
 * an initializer or a with-expression. FloorZ and CollarZ start as null, MaxRows as zero and
 * Prefix as an empty string.
 */
namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>Thông số lưới lỗ khoan nổ mìn.</summary>
    public sealed record BlastOptions
    {
        public double Burden     { get; init; } = 6;
        public double Spacing    { get; init; } = 6;
        public double RowSpacing { get; init; } = 5;
        public bool   Staggered  { get; init; } = true; // hàng sau xen giữa hàng trước
        public double EdgeMin    { get; init; } = 1;
        public double? FloorZ    { get; init; }
        public double Subdrill   { get; init; } = 1;
        public double? CollarZ { get; init; }
        public double Inclination { get; init; } = 90;  // 90° = thẳng đứng
        public string Prefix       { get; init; } = "";
        public int    MaxRows     { get; init; }
    }
}
