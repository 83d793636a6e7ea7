/*
 * Outcome of checking an activation certificate (LicenseCertificate.Verify), in the order the
 * checks run: none stored, signature wrong, another machine's, clock set back, past its offline
 * validity, or valid.
 */
namespace DraneVik.Plugin.Core.Licensing;

public enum CertStatus
{
    Missing,
    BadSignature,
    WrongMachine,
    ClockRollback,
    Expired,
    Valid
}
