/*
 * Holds a signed certificate as two strings, a payload and its signature, both defaulting to
 * empty.
 */
namespace DraneVik.Plugin.Core.Licensing
{
    /// <summary>
    /// Chứng chỉ có chữ ký: nội dung (Payload) và chữ ký (Sig).
    /// </summary>
    public sealed class SignedCertificate
    {
        public string Payload { get; set; } = "";
        public string Sig { get; set; } = "";
    }
}
