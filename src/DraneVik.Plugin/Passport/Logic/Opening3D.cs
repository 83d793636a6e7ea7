/*
 * Holds the default beam, hook, holder and board dimensions for lifting gear at a tunnel opening.
 * It also defines a record for one placed beam: its Y, its span from X0 to X1, and the hooks on
 * it, each given as a center and a hole number.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Passport.Logic
{
    /// <summary>Cấu hình móc nâng khởi đầu.</summary>
    public sealed record OpeningOptions
    {
        /// <summary>
        /// Shared default instance. The properties are init-only, so variants made with a
        /// with-expression leave it unchanged.
        /// </summary>
        public static readonly OpeningOptions Default = new();

        /// <summary>Số dầm (mặc định = 2).</summary>
        public int BeamCount { get; init; } = 2;

        /// <summary>Chiều dài dầm (mặc định = 5000).</summary>
        public double BeamLength { get; init; } = 5000;

        public double BeamOffsetRatio { get; init; } = 0.45;

        public string BeamSteel { get; init; } = "CBII-22";

        /// <summary>Khoảng đệm mép tim lò tới điểm treo móc (mặc định = 100).</summary>
        public double HookEndMargin { get; init; } = 100;

        /// <summary>Lỗ định vị giá giằng từ mép trong móc (mặc định = 175).</summary>
        public double HolderInset { get; init; } = 175;

        public double HolderEndGap { get; init; } = 155;

        public double BoardLength { get; init; } = 455;

        public double BoardWidth { get; init; } = 130;

        public double BoardStep { get; init; } = 300;

        public double BoardInside { get; init; } = 111;
    }

    /// <summary>Một dầm nâng + mảng móc trên dầm.</summary>
    public sealed record OpeningBeam(double Y, double X0, double X1,
        IReadOnlyList<(double Center, int Hole)> Hooks);
}
