/*
 * A plain settable row with no change notification, whose text fields all start as empty strings
 * rather than null.
 */
using System.Runtime.CompilerServices;

namespace DraneVik.Plugin.Features.Survey.UI
{
    public sealed class CommonRow
    {
        public string Name { get; set; } = "";
        public string Xs { get; set; } = "";
        public string Ys { get; set; } = "";
        public string Xt { get; set; } = "";
        public string Yt { get; set; } = "";
        /// <summary>
        /// Each new row is included by default until Use is cleared.
        /// </summary>
        public bool Use { get; set; } = true;

        public string VN { get; set; } = "";
        public string VE { get; set; } = "";
    }
}
