/*
 * Checks signed license keys against a fingerprint of the current machine and stores accepted keys
 * in app storage. GetHardwareId hashes several hardware and OS identifiers into a grouped code.
 * VerifyLicenseKeyAsync splits a key into prefix, payload and signature, checks the RSA signature,
 * then checks the payload fields, the machine code and the expiry. InstallLicenseAsync saves a key
 * only once it verifies, and VerifyInstalledLicenseAsync reads the saved key, first copying one
 * from the legacy location when the current file is absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TorreNex.Application.Licensing;
using TorreNex.Application.Storage;

namespace TorreNex.Desktop.Services.Licensing;

public sealed class LicenseVerificationService : ILicenseVerificationService
{
    /// <summary>
    /// Required first dot-separated segment of every key, compared ordinally, so case must match
    /// exactly.
    /// </summary>
    private const string LicensePrefix = "BDERP1";
    /// <summary>
    /// PEM-encoded RSA public key, used here only to check signatures.
    /// </summary>
    private const string VendorPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwsDeerzMzbKCqVHC1ju2
XKyj++8Nn14PiMq1m0Oo0kg68+5nB542/K4uu9jN1EMaHCddkDwS2xnKChQAcYIm
wN0TdGGhCFk0T+LOSNfsGhxgCH1+LqIYkjCz3vPTNj3qczMCFLki94PXLc5JnJk1
aCNh1tYGHME1wyG18mBpU3Y5RYFwr04h6cNiwy4Fexzq52CuMKhJq8Ou1NOYtidL
SMCd9M+B1/WYNWyPIdZF2CyFi0rITJAL+FGM2QUuQM18bBzN3JdjdUIqJR+zJZ0y
Pf29Lz8REtZx5JW5FBsYWns5qhmYV4zSDM7czJWvbNVP+fcuNmiWcUORL+WCTLyv
IQIDAQAB
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Payload JSON property names bind to record members regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Each identifier that is available is normalized, joined with '|' and hashed with SHA-256.
    /// The first 32 hex characters are then shown as eight groups of four after "BD-". A missing
    /// source is simply dropped, so the code changes if a source later appears or disappears.
    /// </summary>
    public string GetHardwareId()
    {
        var fingerprintParts = new[]
        {
            QueryWmiValue("Win32_BaseBoard", "SerialNumber"),
            QueryWmiValue("Win32_Processor", "ProcessorId"),
            GetPrimaryMacAddress(),
            GetMachineGuid(),
            Environment.MachineName
        }
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Select(x => NormalizeFingerprintPart(x!));

        var raw = string.Join("|", fingerprintParts);
        // Fallback for when the joined text is blank, as when no source returned a value; the
        // machine name is then hashed without normalizing.
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = Environment.MachineName;
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // SHA-256 yields 64 hex characters; only the first 32 (16 bytes) are kept, in the
        // uppercase that ToHexString produces.
        var compact = Convert.ToHexString(hash)[..32];
        return $"BD-{compact[..4]}-{compact.Substring(4, 4)}-{compact.Substring(8, 4)}-{compact.Substring(12, 4)}-{compact.Substring(16, 4)}-{compact.Substring(20, 4)}-{compact.Substring(24, 4)}-{compact.Substring(28, 4)}";
    }

    public async Task<LicenseVerificationResult> VerifyInstalledLicenseAsync(CancellationToken cancellationToken = default)
    {
        var path = GetLicensePath();
        // Migration runs before the existence check, so a key that exists only at the legacy path
        // is still found.
        MigrateLegacyLicenseIfNeeded(path);
        if (!File.Exists(path))
        {
            return LicenseVerificationResult.Invalid("No activated license was found.");
        }

        // The whole file is taken as the key; VerifyLicenseKeyAsync strips the whitespace and line
        // breaks itself.
        var licenseKey = await File.ReadAllTextAsync(path, cancellationToken);
        return await VerifyLicenseKeyAsync(licenseKey, cancellationToken);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Checks run in the order format, signature,
    /// payload fields, machine code, expiry, and the first failure sets the message.
    /// </summary>
    public Task<LicenseVerificationResult> VerifyLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Removes surrounding and embedded spaces, tabs and line breaks, so a key that was
            // wrapped or pasted with gaps still parses.
            var normalized = licenseKey.Trim().ReplaceLineEndings(string.Empty).Replace(" ", string.Empty).Replace("\t", string.Empty);
            // Because RemoveEmptyEntries is set, doubled dots such as "A..B.C" still yield three
            // parts.
            var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !string.Equals(parts[0], LicensePrefix, StringComparison.Ordinal))
            {
                return Task.FromResult(LicenseVerificationResult.Invalid("License key format is invalid."));
            }

            var payloadPart = parts[1];
            var signaturePart = parts[2];
            // Both segments are decoded before the signature check, so invalid Base64 in either
            // one ends in the FormatException catch.
            var payloadBytes = DecodeBase64Url(payloadPart);
            var signatureBytes = DecodeBase64Url(signaturePart);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(VendorPublicKeyPem.AsSpan());
            // The signature covers the UTF-8 bytes of the encoded payload segment as received, not
            // the decoded JSON bytes.
            var verified = rsa.VerifyData(
                Encoding.UTF8.GetBytes(payloadPart),
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            if (!verified)
            {
                return Task.FromResult(LicenseVerificationResult.Invalid("License signature is invalid."));
            }

            // The JSON is parsed only after the signature holds.
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions);
            if (payload == null)
            {
                return Task.FromResult(LicenseVerificationResult.Invalid("License payload is invalid."));
            }

            // IssuedUtc is not checked here, and ExpiresUtc may be absent.
            if (string.IsNullOrWhiteSpace(payload.LicenseId) ||
                string.IsNullOrWhiteSpace(payload.CustomerName) ||
                string.IsNullOrWhiteSpace(payload.Edition) ||
                string.IsNullOrWhiteSpace(payload.HardwareId))
            {
                return Task.FromResult(LicenseVerificationResult.Invalid("License payload is incomplete."));
            }

            var hardwareId = GetHardwareId();
            // Compared case-insensitively, so a lowercase code in the payload still matches the
            // uppercase code computed here.
            if (!string.Equals(payload.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(LicenseVerificationResult.Invalid("License is not valid for this computer."));
            }

            // A null expiry always passes this check; otherwise the expiry is compared with the
            // current UTC time.
            if (payload.ExpiresUtc.HasValue && payload.ExpiresUtc.Value < DateTime.UtcNow)
            {
                return Task.FromResult(LicenseVerificationResult.Invalid("License has expired."));
            }

            return Task.FromResult(LicenseVerificationResult.Valid(new LicenseInfo(
                payload.LicenseId!,
                payload.CustomerName!,
                payload.Edition!,
                payload.HardwareId!,
                payload.IssuedUtc,
                payload.ExpiresUtc), "License verified."));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            // Exceptions of other types, such as the one a null licenseKey raises at Trim, reach
            // the caller.
            return Task.FromResult(LicenseVerificationResult.Invalid("License key could not be verified."));
        }
    }

    /// <summary>
    /// Verifies first and writes nothing for an invalid key. The trimmed original text is saved,
    /// not the stripped form, and later verification tolerates that.
    /// </summary>
    public async Task<LicenseVerificationResult> InstallLicenseAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var verification = await VerifyLicenseKeyAsync(licenseKey, cancellationToken);
        if (!verification.IsValid)
        {
            return verification;
        }

        var path = GetLicensePath();
        AppStoragePaths.EnsureParentDirectory(path);
        await File.WriteAllTextAsync(path, licenseKey.Trim(), cancellationToken);
        // The legacy copy is removed only after the new file is written, so a failed write leaves
        // it in place.
        DeleteLegacyLicenseIfPresent();
        // Keeps the verified license data and replaces only the message.
        return verification with { Message = "License activated successfully." };
    }

    private static string GetLicensePath() => AppStoragePaths.GetPath("license.key");

    private static string GetLegacyLicensePath() => AppStoragePaths.GetLegacyPath("license.key");

    /// <summary>
    /// Copies rather than moves; the legacy file is deleted only by a later successful install.
    /// </summary>
    private static void MigrateLegacyLicenseIfNeeded(string licensePath)
    {
        if (File.Exists(licensePath))
        {
            return;
        }

        var legacyPath = GetLegacyLicensePath();
        if (!File.Exists(legacyPath))
        {
            return;
        }

        AppStoragePaths.EnsureParentDirectory(licensePath);
        File.Copy(legacyPath, licensePath, overwrite: false);
    }

    private static void DeleteLegacyLicenseIfPresent()
    {
        try
        {
            var legacyPath = GetLegacyLicensePath();
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
            }
        }
        catch
        {
            // Legacy cleanup is best effort only.
        }
    }

    /// <summary>
    /// Returns the first non-blank value of the property across the class's WMI instances and skips
    /// text containing "To be filled". Any failure yields null, so the fingerprint just leaves that
    /// part out.
    /// </summary>
    private static string? QueryWmiValue(string className, string propertyName)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            foreach (var item in searcher.Get())
            {
                var value = item[propertyName]?.ToString();
                if (!string.IsNullOrWhiteSpace(value) &&
                    !value.Contains("To be filled", StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Takes the first Ethernet or Wi-Fi adapter that is up and has a non-empty physical address,
    /// so the result can change as adapters go up or down.
    /// </summary>
    private static string? GetPrimaryMacAddress()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && x.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                .Select(x => x.GetPhysicalAddress().ToString())
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads MachineGuid from HKLM\SOFTWARE\Microsoft\Cryptography as read-only; a missing key or
    /// any error yields null.
    /// </summary>
    private static string? GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uppercases the value and keeps only letters and digits, so "00:1a-2B" becomes "001A2B".
    /// </summary>
    private static string NormalizeFingerprintPart(string value)
        => new string(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Converts Base64Url to standard Base64 and restores the padding: a length of 10 gets (4 - 2)
    /// % 4 = 2 '=' characters, and a length of 12 gets none.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        var padded = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Shape of the signed JSON. The nullable fields are checked after deserializing, and a missing
    /// IssuedUtc stays at the DateTime default.
    /// </summary>
    private sealed record LicensePayload(
        string? LicenseId,
        string? CustomerName,
        string? Edition,
        string? HardwareId,
        DateTime IssuedUtc,
        DateTime? ExpiresUtc);
}
