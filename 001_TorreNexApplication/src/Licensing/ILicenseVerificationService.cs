/*
 * Reads this machine's hardware id and verifies either the installed license or a given key;
 * installing a key also returns a verification result.
 */
namespace TorreNex.Application.Licensing;

public interface ILicenseVerificationService
{
    string GetHardwareId();
    Task<LicenseVerificationResult> VerifyInstalledLicenseAsync(CancellationToken cancellationToken = default);
    Task<LicenseVerificationResult> VerifyLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<LicenseVerificationResult> InstallLicenseAsync(string licenseKey, CancellationToken cancellationToken = default);
}
