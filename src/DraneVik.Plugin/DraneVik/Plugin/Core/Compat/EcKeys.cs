/*
 * Turns a DER-encoded P-256 SubjectPublicKeyInfo into an ECDsa public key. It compares the input
 * with a fixed 27-byte header and copies the 64 bytes that follow as the X and Y coordinates. Only
 * the uncompressed form, exactly 91 bytes long, is accepted. The public method simply forwards to
 * the internal one.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace DraneVik.Plugin.Core.Compat
{
    /// <summary>
    /// Nhập khóa công khai ECDSA P-256 dạng SubjectPublicKeyInfo (DER) bằng cách tách
    /// thủ công tọa độ X/Y của điểm Q sau phần đầu cố định.
    /// </summary>
    public static class EcKeys
    {
        private static readonly byte[] P256SpkiPrefix = new byte[]
        {
            0x30, 0x59, 0x30, 0x13, // SEQUENCE (89), SEQUENCE (19)
            0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01, // OID id-ecPublicKey
            0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, // OID prime256v1
            0x03, 0x42, 0x00, 0x04, // BIT STRING (66), uncompressed point
        };

        public static ECDsa ImportP256Spki(byte[] spki)
        {
            return ImportP256SpkiManual(spki);
        }

        internal static ECDsa ImportP256SpkiManual(byte[] spki)
        {
            // Any other length, curve or point encoding fails the prefix comparison and throws
            // instead of returning.
            if (spki.Length != P256SpkiPrefix.Length + 64 ||
                !spki.Take(P256SpkiPrefix.Length).SequenceEqual(P256SpkiPrefix))
            {
                throw new System.Security.Cryptography.CryptographicException(
                    "Khóa công khai không phải ECDSA P-256 (SubjectPublicKeyInfo).");
            }

            int off = P256SpkiPrefix.Length;
            // X is read from bytes 27..58 and Y from bytes 59..90, each 32 bytes in the same order
            // as in the encoded point.
            var ecParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = spki.Skip(off).Take(32).ToArray(),
                    Y = spki.Skip(off + 32).Take(32).ToArray(),
                }
            };

            // The returned ECDsa is disposable and is owned by the caller.
            return ECDsa.Create(ecParams);
        }
    }
}
