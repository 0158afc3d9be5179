/*
 * Records that carry license details and the outcome of checking a license, with two factories
 * that keep IsValid and License consistent.
 */
namespace TorreNex.Application.Licensing;

public sealed record LicenseInfo(
    string LicenseId,
    string CustomerName,
    string Edition,
    string HardwareId,
    DateTime IssuedUtc,
    DateTime? ExpiresUtc);

public sealed record LicenseVerificationResult(
    bool IsValid,
    string Message,
    LicenseInfo? License)
{
    /// <summary>
    /// Sets IsValid to true with the given license, and uses the default message when the caller
    /// passes none.
    /// </summary>
    public static LicenseVerificationResult Valid(LicenseInfo license, string message = "License verified.")
        => new(true, message, license);

    /// <summary>
    /// Sets License to null, so a failed result never carries license details.
    /// </summary>
    public static LicenseVerificationResult Invalid(string message)
        => new(false, message, null);
}
