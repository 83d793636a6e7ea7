using System;

namespace DraneVik.Plugin.Features.Passport.UI;

internal static class WpfExt
{
    /// <summary>Gọi <paramref name="a"/> trên đối tượng rồi trả lại chính nó.</summary>
    public static T Also<T>(this T x, Action<T> a)
    {
        a(x);
        return x;
    }
}
