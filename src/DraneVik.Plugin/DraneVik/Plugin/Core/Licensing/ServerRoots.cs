/*
 * Picks which server roots a licence, trial or update call should try, and in what order, and
 * classifies failed results. Stored roots are compared case-insensitively after trimming spaces
 * and trailing slashes. An empty root or either built-in root expands to Primary followed by
 * Legacy, while any other root is tried alone. TryEach walks such a list and moves to the next
 * root only when the supplied call reports a network failure. ShouldFallBack and
 * IsDefinitiveDenial classify a result on their own, apart from TryEach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraneVik.Plugin.Core.Licensing;

/// <summary>
/// Licence / trial / update servers: the current built-in root and a previous
/// one. Installs can reference either, so a call that fails on one built-in
/// root falls back through the roots in order.
/// </summary>
public static class ServerRoots
{
    public const string Primary =
        "https://license.example/cad/active";

    /// <summary>Previous built-in root; installs can still hold it as their configured root.</summary>
    public const string Legacy =
        "https://license-legacy.example";

    /// <summary>
    /// Null becomes empty, so every comparison built on this accepts null. TrimEnd strips all
    /// trailing slashes, so a root ending in one or several slashes matches the same root without
    /// them.
    /// </summary>
    private static string Trim(string s) => (s ?? "").Trim().TrimEnd('/');

    private static bool Same(string a, string b) =>
        string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the stored root is empty or one of the two built-in
    /// hosts — i.e. the user never pointed at a custom (self-hosted) server.</summary>
    public static bool IsBuiltIn(string? stored)
        => Trim(stored).Length == 0 || Same(stored, Primary) || Same(stored, Legacy);

    /// <summary>Built-in roots map to <see cref="Primary"/>; custom roots are
    /// respected verbatim.</summary>
    public static string Normalize(string? stored)
        => IsBuiltIn(stored) ? Primary : Trim(stored);

    /// <summary>Roots to try, in order. A custom root is used alone; a built-in
    /// root tries <see cref="Primary"/> first, then <see cref="Legacy"/>.</summary>
    public static IReadOnlyList<string> For(string? stored)
        => IsBuiltIn(stored) ? new[] { Primary, Legacy } : new[] { Trim(stored) };

    /// <summary>
    /// Whether a failed call may move on to the next host: a network failure,
    /// a server error (5xx), a 404/405 without JSON (a host that does not serve
    /// the path), or the sentinel <c>"server"</c>.
    /// </summary>
    public static bool ShouldFallBack(bool network, int status, bool serverJson, string? error)
        => network || status >= 500
            || (status is 404 or 405 && !serverJson)  // old host: route not found
            || error == "server";                     // sentinel

    /// <summary>True when <paramref name="error"/> is one of <see cref="DenialCodes"/>,
    /// matched case-insensitively after trimming.</summary>
    public static bool IsDefinitiveDenial(string? error)
        => error != null && DenialCodes.Contains(error.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Error codes that are a definitive ruling by the server.
    /// </summary>
    public static readonly IReadOnlyCollection<string> DenialCodes =
        new[] { "revoked", "expired", "removed", "not_found", "trial_expired", "no_trial", "outdated" };

    /// <summary>
    /// Try every root in order. A network failure moves on to the next root;
    /// any other answer is returned. The final root's answer is returned as-is.
    /// </summary>
    public static async Task<T> TryEach<T>(
        IReadOnlyList<string> roots,
        string path,
        Func<string, Task<(T value, bool networkFail, string error)>> call)
    {
        // The loop has no bound and exits only through the return. Roots must therefore hold at
        // least one entry, which For always provides; with a single root, its first answer is
        // returned whatever it is.
        for (int i = 0; ; i++)
        {
            var (value, networkFail, error) = await call(roots[i]);
            bool last = i == roots.Count - 1;
            // Only networkFail decides fallback here. An error or denial from a reachable root is
            // returned at once, and later roots are not tried.
            if (!networkFail || last)
            {
                if (i > 0)
                    Log.Info($"[Máy chủ] {path}: dùng gốc dự phòng {roots[i]}"
                        + (networkFail ? $" (cũng lỗi: {error})" : ""));
                else
                    Log.Info(networkFail
                        ? $"[Máy chủ] {roots[i]}{path} lỗi: {error}"
                        : $"[Máy chủ] {path} qua {roots[i]}");
                return value;
            }
            // This line is reached only when i is not the last index, so roots[i + 1] exists.
            Log.Info($"[Máy chủ] {roots[i]}{path} lỗi ({error}) — thử {roots[i + 1]}");
        }
    }
}
