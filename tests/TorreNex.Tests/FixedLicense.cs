/*
 * Answers every licence verification and install call with the same valid result for the edition
 * passed in, so tests can run a licensed edition without a real key or hardware check.
 */
using TorreNex.Application.Licensing;

namespace TorreNex.Tests;

/// <summary>A licence service in a fixed state, for tests that need a licensed edition.</summary>
internal sealed class FixedLicense(string edition) : ILicenseVerificationService
{
    /// <summary>
    /// The result is built once per instance, so verify, verify-key and install all return this one
    /// object whatever key they receive. Its hardware id matches GetHardwareId.
    /// </summary>
    private readonly LicenseVerificationResult _result =
        LicenseVerificationResult.Valid(new LicenseInfo("TEST-LICENSE", "Test Shop", edition, "TEST-HARDWARE", DateTime.UtcNow, null));

    public string GetHardwareId() => "TEST-HARDWARE";

    public Task<LicenseVerificationResult> VerifyInstalledLicenseAsync(CancellationToken cancellationToken = default) => Task.FromResult(_result);

    public Task<LicenseVerificationResult> VerifyLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken = default) => Task.FromResult(_result);

    public Task<LicenseVerificationResult> InstallLicenseAsync(string licenseKey, CancellationToken cancellationToken = default) => Task.FromResult(_result);
}
