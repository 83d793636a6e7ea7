/*
 * Checks a signed licence certificate in a fixed order: it decodes the base64 payload and
 * signature, verifies an ECDSA P-256/SHA-256 signature against the supplied public key, parses the
 * JSON payload, and then checks the machine, the clock and expiry. The result is a CertCheck. Its
 * Info is null when decoding, signature or parsing fails, and is filled in for the later failures
 * so callers can still show who the licence belongs to. HashMachine produces the machine
 * identifier form that Verify compares against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraneVik.Plugin.Core.Compat;
using Polyfills;

namespace DraneVik.Plugin.Core.Licensing;

public sealed record LicenseInfo(
    string Code,
    string Machine,
    string Holder,
    string Unit,
    DateTime? Expires,          // null = licence vĩnh viễn; nếu không, ngày cuối cùng còn sử dụng được
    DateTimeOffset Issued,      // thời điểm ký cert — để chống chỉnh ngày lùi
    DateTimeOffset ValidUntil,  // cert online: 30 ngày sau lần xác nhận cuối
    bool Trial = false,         // dùng thử
    DateTimeOffset? TrialEnds = null)  // dùng thử: hạn cuối
{
    /// <summary>
    /// Rounds up partial days. For example, a trial ending 36 hours from now gives 1.5 days, which
    /// becomes 2. The result is 0 when this is not a trial, when no end is set, or when the end has
    /// passed.
    /// </summary>
    public int TrialDaysLeft(DateTimeOffset now) =>
        Trial && TrialEnds is { } t && t > now ? (int)Math.Ceiling((t - now).TotalDays) : 0;
}

public sealed record CertCheck(CertStatus Status, LicenseInfo? Info)
{
    public bool IsValid => Status == CertStatus.Valid;
}

/// <summary>
/// Verify chữ ký ECDSA P-256 trên gói giấy phép.
/// </summary>
public static class LicenseCertificate
{
    /// <summary>Độ lệch giờ chấp nhận được khi so với thời điểm ký và lần dùng gần nhất.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromDays(1);

    /// <summary>
    /// Only ValidUntil decides expiry here. Neither Expires nor TrialEnds is consulted by this
    /// method.
    /// </summary>
    public static CertCheck Verify(SignedCertificate cert, byte[] publicKeySpki, string machineId, DateTimeOffset now, DateTimeOffset lastSeen)
    {
        if (cert == null || string.IsNullOrEmpty(cert.Payload) || string.IsNullOrEmpty(cert.Sig))
        {
            return new CertCheck(CertStatus.Missing, null);
        }

        byte[] payload, sig;
        try
        {
            payload = Convert.FromBase64String(cert.Payload);
            sig = Convert.FromBase64String(cert.Sig);
        }
        catch (FormatException)
        {
            // Malformed base64 is reported the same way as a forged signature.
            return new CertCheck(CertStatus.BadSignature, null);
        }

        try
        {
            // A key that cannot be imported also ends as BadSignature through the catch below.
            using var ecdsa = EcKeys.ImportP256Spki(publicKeySpki);
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256))
            {
                return new CertCheck(CertStatus.BadSignature, null);
            }
        }
        catch (CryptographicException)
        {
            return new CertCheck(CertStatus.BadSignature, null);
        }

        // Parsing happens only after the signature has passed. A correctly signed payload that
        // cannot be parsed is still reported as BadSignature.
        var info = Parse(payload);
        if (info == null)
        {
            return new CertCheck(CertStatus.BadSignature, null);
        }
        // The machine check comes before the clock and expiry checks, so a copied certificate is
        // reported as WrongMachine even if it has also expired.
        if (!string.Equals(info.Machine, machineId, StringComparison.OrdinalIgnoreCase))
        {
            return new CertCheck(CertStatus.WrongMachine, info);
        }
        // One day of tolerance applies to both the signing time and the last use. Example: if
        // Issued is day D at 10:00, a clock reading D-1 at 11:00 passes, because 11:00 on D is
        // later than Issued, but D-1 at 09:00 is reported as ClockRollback.
        if (now + ClockTolerance < info.Issued || now + ClockTolerance < lastSeen)
        {
            return new CertCheck(CertStatus.ClockRollback, info);
        }
        if (now > info.ValidUntil)
        {
            return new CertCheck(CertStatus.Expired, info);
        }
        return new CertCheck(CertStatus.Valid, info);
    }

    public static LicenseInfo? Parse(byte[] payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
            var root = doc.RootElement;
            // A missing "v" throws KeyNotFoundException and a non-numeric one throws
            // InvalidOperationException. Both are caught below and give null.
            if (root.GetProperty("v").GetInt32() != 1)
            {
                return null;  // phiên bản cert không hỗ trợ
            }

            // Only a string value counts. An absent "expires" and a JSON null both yield a
            // perpetual licence.
            string? expires = root.TryGetProperty("expires", out var ex) && ex.ValueKind == JsonValueKind.String
                ? ex.GetString()   // null trong JSON = vĩnh viễn; chữ ký vẫn che cả trường này
                : null;
            return new LicenseInfo(
                Code: root.GetProperty("code").GetString() ?? "",
                Machine: root.GetProperty("machine").GetString() ?? "",
                Holder: root.TryGetProperty("holder", out var h) ? h.GetString() ?? "" : "",
                Unit: root.TryGetProperty("unit", out var u) ? u.GetString() ?? "" : "",
                Expires: expires == null ? null : DateTime.ParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Issued: root.GetProperty("issued").GetDateTimeOffset(),
                ValidUntil: root.GetProperty("validUntil").GetDateTimeOffset(),
                Trial: root.TryGetProperty("trial", out var tr) && tr.ValueKind == JsonValueKind.True,
                TrialEnds: root.TryGetProperty("trialEnds", out var te) && te.ValueKind == JsonValueKind.String
                    ? te.GetDateTimeOffset()
                    : null);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;  // payload hỏng hoặc thiếu trường bắt buộc
        }
    }

    /// <summary>Băm SHA-256 định danh máy (không dùng GUID thô).</summary>
    public static string HashMachine(string machineGuid)
    {
        // Trimming and lowercasing make GUIDs that differ only in case or surrounding whitespace
        // hash to the same lowercase hex string.
        return Polyfill.ToHexString(SHA256Polyfill.HashData(Encoding.UTF8.GetBytes("ZALDELIA-CAD|" + machineGuid.Trim().ToLowerInvariant()))).ToLowerInvariant();
    }
}
